/*
 * Declares the Windows API entry points and layouts used to walk processes and their threads, list
 * services with their host process ids, read a process's image path and modules, and read physical
 * memory totals. The structures are sequential, so field order and sizes must match the native
 * definitions exactly. A reordered or resized field shifts every later field. OpenSCManagerW,
 * OpenServiceW and OpenProcess return raw IntPtr handles, which are closed with CloseServiceHandle
 * or CloseHandle.
 */
using System.Runtime.InteropServices;

namespace ProcLens.Native;

/// <summary>The Windows API functions and layouts that the collectors and rows call, as Windows defines them.</summary>
public static class NativeMethods
{
    /// <summary>
    /// SERVICE_WIN32 covers own-process and shared-process services. SERVICE_STATE_ALL asks for
    /// both active and inactive services.
    /// </summary>
    public const uint SERVICE_WIN32 = 0x30;
    public const uint SERVICE_STATE_ALL = 3;
    public const uint SERVICE_QUERY_CONFIG = 1;
    public const uint SERVICE_CONFIG_DESCRIPTION = 1;
    /// <summary>
    /// LIST_MODULES_ALL lists both 32-bit and 64-bit modules.
    /// </summary>
    public const uint LIST_MODULES_ALL = 3;
    public const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

    // ---- ntdll ----

    [StructLayout(LayoutKind.Sequential)]
    public struct UnicodeString
    {
        /// <summary>
        /// Length and MaximumLength count bytes, not characters, and Buffer need not end in a null.
        /// </summary>
        public ushort Length;
        public ushort MaximumLength;
        public IntPtr Buffer;
    }

    /// <summary>SYSTEM_PROCESS_INFORMATION (0x100 bytes on 64-bit); its threads follow it.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SystemProcessInformation
    {
        /// <summary>
        /// This is the byte offset from this entry to the next; zero marks the last entry.
        /// </summary>
        public uint NextEntryOffset;
        public uint NumberOfThreads;
        public long WorkingSetPrivateSize;
        public uint HardFaultCount;
        public uint NumberOfThreadsHighWatermark;
        public ulong CycleTime;
        /// <summary>
        /// These three times are 100-nanosecond counts.
        /// </summary>
        public long CreateTime;
        public long UserTime;
        public long KernelTime;
        /// <summary>
        /// Buffer points into the query buffer, so it can be read only while that buffer is alive.
        /// </summary>
        public UnicodeString ImageName;
        public int BasePriority;
        /// <summary>
        /// Process ids are held as pointer-sized values.
        /// </summary>
        public IntPtr UniqueProcessId;
        public IntPtr InheritedFromUniqueProcessId;
        public uint HandleCount;
        public uint SessionId;
        public UIntPtr UniqueProcessKey;
        public UIntPtr PeakVirtualSize;
        public UIntPtr VirtualSize;
        public uint PageFaultCount;
        public UIntPtr PeakWorkingSetSize;
        public UIntPtr WorkingSetSize;
        public UIntPtr QuotaPeakPagedPoolUsage;
        public UIntPtr QuotaPagedPoolUsage;
        public UIntPtr QuotaPeakNonPagedPoolUsage;
        public UIntPtr QuotaNonPagedPoolUsage;
        public UIntPtr PagefileUsage;
        public UIntPtr PeakPagefileUsage;
        public UIntPtr PrivatePageCount;
        public long ReadOperationCount;
        public long WriteOperationCount;
        public long OtherOperationCount;
        public long ReadTransferCount;
        public long WriteTransferCount;
        public long OtherTransferCount;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct ClientId
    {
        public IntPtr UniqueProcess;
        public IntPtr UniqueThread;
    }

    /// <summary>SYSTEM_THREAD_INFORMATION (0x50 bytes on 64-bit).</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SystemThreadInformation
    {
        /// <summary>
        /// These are per-thread times in 100-nanosecond units. NumberOfThreads of these entries sit
        /// directly after their process entry.
        /// </summary>
        public long KernelTime;
        public long UserTime;
        public long CreateTime;
        public uint WaitTime;
        public IntPtr StartAddress;
        /// <summary>
        /// UniqueThread is the thread id, and UniqueProcess is its owning process.
        /// </summary>
        public ClientId ClientId;
        public int Priority;
        public int BasePriority;
        public uint ContextSwitches;
        public uint ThreadState;
        public uint WaitReason;
    }

    /// <summary>
    /// Returns an NTSTATUS, zero on success. When the buffer is too small, returnLength reports the
    /// size needed, so a caller grows the buffer and calls again.
    /// </summary>
    [DllImport("ntdll.dll")]
    public static extern int NtQuerySystemInformation(int infoClass, IntPtr buffer, uint length, out uint returnLength);

    // ---- advapi32: service control manager ----

    /// <summary>ENUM_SERVICE_STATUS_PROCESSW with its SERVICE_STATUS_PROCESS flattened.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct EnumServiceStatusProcess
    {
        /// <summary>
        /// Both names point into the buffer given to EnumServicesStatusExW and must be read before
        /// that buffer is freed.
        /// </summary>
        public IntPtr lpServiceName;
        public IntPtr lpDisplayName;
        public uint dwServiceType;
        public uint dwCurrentState;
        public uint dwControlsAccepted;
        public uint dwWin32ExitCode;
        public uint dwServiceSpecificExitCode;
        public uint dwCheckPoint;
        public uint dwWaitHint;
        /// <summary>
        /// Zero when the service is not running.
        /// </summary>
        public uint dwProcessId;
        public uint dwServiceFlags;
    }

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    public static extern IntPtr OpenSCManagerW(string? machine, string? database, uint access);

    /// <summary>
    /// Returns false with ERROR_MORE_DATA while entries remain. resume carries the position between
    /// calls and starts at zero.
    /// </summary>
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    public static extern bool EnumServicesStatusExW(IntPtr scm, int infoLevel, uint serviceType, uint serviceState,
        IntPtr buffer, uint bufSize, out uint bytesNeeded, out uint returned, ref uint resume, string? group);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    public static extern IntPtr OpenServiceW(IntPtr scm, string name, uint access);

    /// <summary>
    /// With SERVICE_CONFIG_DESCRIPTION, the buffer receives a SERVICE_DESCRIPTIONW whose string
    /// pointer lies inside that same buffer.
    /// </summary>
    [DllImport("advapi32.dll")]
    public static extern bool QueryServiceConfig2W(IntPtr service, uint infoLevel, IntPtr buffer, uint bufSize,
        out uint bytesNeeded);

    [DllImport("advapi32.dll")]
    public static extern bool CloseServiceHandle(IntPtr handle);

    // ---- kernel32 ----

    [DllImport("kernel32.dll")]
    public static extern IntPtr OpenProcess(uint access, bool inherit, uint pid);

    [DllImport("kernel32.dll")]
    public static extern bool CloseHandle(IntPtr handle);

    /// <summary>
    /// size is in characters: pass in the array length, and get back the number written, without
    /// the terminator.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    public static extern bool QueryFullProcessImageNameW(IntPtr process, uint flags, char[] name, ref uint size);

    [StructLayout(LayoutKind.Sequential)]
    public struct MemoryStatusEx
    {
        /// <summary>
        /// Must hold the structure size before the call, or GlobalMemoryStatusEx fails.
        /// </summary>
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;
    }

    [DllImport("kernel32.dll")]
    public static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx status);

    // ---- psapi ----

    [StructLayout(LayoutKind.Sequential)]
    public struct ModuleInfo
    {
        /// <summary>
        /// lpBaseOfDll and SizeOfImage bound the module's image in the target process's address
        /// space.
        /// </summary>
        public IntPtr lpBaseOfDll;
        public uint SizeOfImage;
        public IntPtr EntryPoint;
    }

    /// <summary>
    /// cb and needed are in bytes, so divide by IntPtr.Size to get a handle count. If needed
    /// exceeds cb, the array was too small.
    /// </summary>
    [DllImport("psapi.dll")]
    public static extern bool EnumProcessModulesEx(IntPtr process, IntPtr[] modules, uint cb, out uint needed,
        uint filter);

    [DllImport("psapi.dll")]
    public static extern bool GetModuleInformation(IntPtr process, IntPtr module, out ModuleInfo info, uint cb);

    /// <summary>
    /// Returns the number of characters copied, or zero on failure.
    /// </summary>
    [DllImport("psapi.dll", CharSet = CharSet.Unicode)]
    public static extern uint GetModuleFileNameExW(IntPtr process, IntPtr module, char[] name, uint size);
}
