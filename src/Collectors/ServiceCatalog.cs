/*
 * Maps running Win32 services to the process IDs that host them, and splits a shared host
 * process's CPU time among its services. Refresh enumerates services through the service control
 * manager handle opened in the constructor. It builds a pid-to-services dictionary and fills each
 * entry with a description, host group and service DLL file name, each cached per service name
 * under its own lock. Attribute takes per-thread CPU deltas for one process and resolves each
 * thread's start address to a loaded module through a per-pid ModuleTable snapshot. It credits the
 * service whose ServiceDll has that file name. Dispose closes the manager handle, after which
 * Refresh returns without doing anything.
 */
using Microsoft.Win32;
using ProcLens.Core;
using ProcLens.Native;
using System.Runtime.InteropServices;

namespace ProcLens.Collectors;

public sealed class ServiceCatalog : IDisposable
{
    private const string ServicesKey = @"SYSTEM\CurrentControlSet\Services";

    // SC_MANAGER_CONNECT | SC_MANAGER_ENUMERATE_SERVICE
    private const uint ScManagerAccess = 0x0005;

    /// <summary>
    /// Refresh builds a new dictionary and swaps it in, so a caller holding the previous one keeps
    /// a consistent snapshot; a failed Refresh leaves the last value in place.
    /// </summary>
    public Dictionary<uint, List<ServiceEntry>> ByProcess { get; private set; } = new();
    /// <summary>
    /// Set on the first successful Refresh so the background description pass is queued only once
    /// per instance.
    /// </summary>
    private bool _warmed;
    /// <summary>
    /// The three caches compare names case-insensitively and also store null results, so a lookup
    /// that found nothing is not repeated.
    /// </summary>
    private readonly Dictionary<string, string?> _descriptions = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string?> _hostGroups = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string?> _serviceDlls = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Not locked, unlike the name caches; it is touched only by Attribute and GetModuleTable.
    /// </summary>
    private readonly Dictionary<uint, ModuleTable?> _moduleTables = new();
    private IntPtr _scManager = IntPtr.Zero;

    public ServiceCatalog()
    {
        // If this fails the handle stays IntPtr.Zero and every Refresh returns immediately.
        _scManager = NativeMethods.OpenSCManagerW(null, null, ScManagerAccess);
    }

    public void Refresh()
    {
        if (_scManager == IntPtr.Zero)
        {
            return;
        }

        var next = new Dictionary<uint, List<ServiceEntry>>();
        uint bytesNeeded = 0;
        uint returned = 0;
        uint resume = 0;

        // Size probe with no buffer: its boolean result is ignored and only bytesNeeded is used.
        NativeMethods.EnumServicesStatusExW(
            _scManager,
            0,
            NativeMethods.SERVICE_WIN32,
            NativeMethods.SERVICE_STATE_ALL,
            IntPtr.Zero,
            0,
            out bytesNeeded,
            out returned,
            ref resume,
            null);

        // Zero means there is nothing to list or the probe failed; ByProcess keeps its previous
        // contents.
        if (bytesNeeded == 0)
        {
            return;
        }

        IntPtr buffer = Marshal.AllocHGlobal((int)bytesNeeded);
        try
        {
            // Reset so the second call enumerates from the first service rather than continuing a
            // previous position.
            resume = 0;
            if (!NativeMethods.EnumServicesStatusExW(
                    _scManager,
                    0,
                    NativeMethods.SERVICE_WIN32,
                    NativeMethods.SERVICE_STATE_ALL,
                    buffer,
                    bytesNeeded,
                    out _,
                    out returned,
                    ref resume,
                    null))
            {
                // If services were added between the two calls the buffer can be too small;
                // returning here skips the ByProcess swap, and the finally still frees the buffer.
                return;
            }

            // Records sit back to back as an array of structs, while their name pointers point
            // into the same buffer, so strings must be copied out before the buffer is freed.
            int itemSize = Marshal.SizeOf<NativeMethods.EnumServiceStatusProcess>();
            for (int i = 0; i < returned; i++)
            {
                var item = Marshal.PtrToStructure<NativeMethods.EnumServiceStatusProcess>(buffer + (i * itemSize));
                // A process ID of 0 means the service is not running, so it has no process to
                // attach to.
                if (item.dwProcessId == 0)
                {
                    continue;
                }

                string? name = Marshal.PtrToStringUni(item.lpServiceName);
                if (string.IsNullOrEmpty(name))
                {
                    continue;
                }

                var displayName = Marshal.PtrToStringUni(item.lpDisplayName) ?? name;
                var service = new ServiceEntry
                {
                    Name = name,
                    DisplayName = string.IsNullOrWhiteSpace(displayName) ? name : displayName,
                    ProcessId = item.dwProcessId,
                    State = item.dwCurrentState,
                    Description = GetDescription(name),
                    HostGroup = GetHostGroup(name),
                    ServiceDllName = GetServiceDll(name)
                };
                // Several services can report the same pid, giving that pid a list with more than
                // one entry.
                if (!next.TryGetValue(item.dwProcessId, out var list))
                {
                    next[item.dwProcessId] = list = new List<ServiceEntry>();
                }

                list.Add(service);
            }
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }

        ByProcess = next;
        if (!_warmed)
        {
            _warmed = true;
            // Names are copied into an array so the work item does not read the dictionary that
            // callers now see as ByProcess.
            var names = next.Values.SelectMany(v => v).Select(s => s.Name).ToArray();
            ThreadPool.UnsafeQueueUserWorkItem(_ =>
            {
                foreach (var name in names)
                {
                    GetDescription(name);
                }
            }, null);
        }
    }

    private string? GetDescription(string serviceName)
    {
        if (string.IsNullOrEmpty(serviceName))
        {
            return null;
        }

        // The lock covers only dictionary access, not the native query, so two threads may query
        // the same service at once; both store the same key and the last write wins.
        lock (_descriptions)
        {
            if (_descriptions.TryGetValue(serviceName, out var cached))
            {
                return cached;
            }
        }

        string? result = null;
        var handle = NativeMethods.OpenServiceW(_scManager, serviceName, NativeMethods.SERVICE_QUERY_CONFIG);
        if (handle != IntPtr.Zero)
        {
            try
            {
                // Size probe; the buffer then holds a description record whose first field is a
                // pointer to the text stored later in the same buffer.
                NativeMethods.QueryServiceConfig2W(handle, NativeMethods.SERVICE_CONFIG_DESCRIPTION,
                    IntPtr.Zero, 0, out uint needed);
                if (needed > 0)
                {
                    IntPtr buffer = Marshal.AllocHGlobal((int)needed);
                    try
                    {
                        if (NativeMethods.QueryServiceConfig2W(handle, NativeMethods.SERVICE_CONFIG_DESCRIPTION,
                                buffer, needed, out _))
                        {
                            IntPtr strPtr = Marshal.ReadIntPtr(buffer);
                            if (strPtr != IntPtr.Zero)
                            {
                                result = Marshal.PtrToStringUni(strPtr);
                            }
                        }
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(buffer);
                    }
                }
            }
            finally
            {
                NativeMethods.CloseServiceHandle(handle);
            }
        }

        // An empty or blank description is stored as null.
        if (string.IsNullOrWhiteSpace(result))
        {
            result = null;
        }

        lock (_descriptions)
        {
            _descriptions[serviceName] = result;
        }

        return result;
    }

    // Hosting group from the image path (svchost -k <group>).
    private string? GetHostGroup(string serviceName)
    {
        lock (_hostGroups)
        {
            if (_hostGroups.TryGetValue(serviceName, out var cached))
            {
                return cached;
            }
        }

        string? group = null;
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(ServicesKey + "\\" + serviceName);
            if (key?.GetValue("ImagePath") is string imagePath)
            {
                // Example: ImagePath "C:\Windows\system32\svchost.exe -k netsvcs -p" gives rest
                // "netsvcs -p", space at 7, group "netsvcs"; an image path without " -k " gives
                // null.
                int k = imagePath.IndexOf(" -k ", StringComparison.OrdinalIgnoreCase);
                if (k >= 0)
                {
                    var rest = imagePath[(k + 4)..].TrimStart();
                    var space = rest.IndexOf(' ');
                    group = (space < 0 ? rest : rest[..space]).Trim('"');
                }
            }
        }
        catch
        {
        }

        lock (_hostGroups)
        {
            _hostGroups[serviceName] = group;
        }

        return group;
    }

    private string? GetServiceDll(string serviceName)
    {
        lock (_serviceDlls)
        {
            if (_serviceDlls.TryGetValue(serviceName, out var cached))
            {
                return cached;
            }
        }

        string? dll = null;
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(
                ServicesKey + "\\" + serviceName + "\\Parameters");
            // The raw value is read unexpanded and then expanded against this process's
            // environment; only the lowercase file name is kept, e.g.
            // "%SystemRoot%\System32\example.dll" becomes "example.dll", matching the lowercase
            // names in ModuleTable.
            if (key?.GetValue("ServiceDll", null,
                    RegistryValueOptions.DoNotExpandEnvironmentNames) is string raw && raw.Length > 0)
            {
                dll = Path.GetFileName(Environment.ExpandEnvironmentVariables(raw)).ToLowerInvariant();
            }
        }
        catch
        {
        }

        lock (_serviceDlls)
        {
            _serviceDlls[serviceName] = dll;
        }

        return dll;
    }

    // Splits a shared svchost's CPU among its services. Returns the unattributed remainder.
    public double Attribute(uint pid, List<ServiceEntry> services,
        IReadOnlyList<ThreadSample> threads, double intervalSeconds, int coreCount)
    {
        // Every service is reset first, so any service that matches no thread reports 0 and
        // Unattributed.
        foreach (var s in services)
        {
            s.CpuPercent = 0;
            s.Quality = AttributionQuality.Unattributed;
        }

        // Capacity is in 100 ns ticks: for 2 s on 4 cores it is 2 × 10,000,000 × 4 = 80,000,000,
        // so a thread delta of 8,000,000 counts as 10%.
        var capacity = intervalSeconds * TimeSpan.TicksPerSecond * coreCount;
        if (capacity <= 0)
        {
            return 0;
        }

        // With one service there is nothing to split, so the whole process's thread time is
        // credited to it as Exact and the remainder is 0.
        if (services.Count == 1)
        {
            long total = 0;
            foreach (var t in threads)
            {
                total += t.DeltaTicks;
            }

            services[0].CpuPercent = total * 100.0 / capacity;
            services[0].Quality = AttributionQuality.Exact;
            return 0;
        }

        var table = GetModuleTable(pid);
        // If two services name the same DLL, the later one in the list overwrites the earlier and
        // receives all matching time.
        var byModule = new Dictionary<string, ServiceEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var s in services)
        {
            if (!string.IsNullOrEmpty(s.ServiceDllName))
            {
                byModule[s.ServiceDllName] = s;
            }
        }

        long unattributed = 0;
        bool sawStale = false;
        foreach (var t in threads)
        {
            if (t.DeltaTicks <= 0)
            {
                continue;
            }

            // Null either when no table could be built or when the address lies outside every
            // module range; both count as stale.
            string? dll = table?.Resolve(t.StartAddress);
            if (dll == null)
            {
                sawStale = true;
            }

            // A thread in a module that no service claims, such as the host executable, adds to
            // the returned remainder.
            if (dll != null && byModule.TryGetValue(dll, out var owner))
            {
                owner.CpuPercent += t.DeltaTicks * 100.0 / capacity;
                owner.Quality = AttributionQuality.ModuleMatched;
            }
            else
            {
                unattributed += t.DeltaTicks;
            }
        }

        // A thread can start in a module loaded after the snapshot was built; re-snapshot next pass.
        if (sawStale)
        {
            // This forces a rebuild on the next call even before the 60-second age limit.
            _moduleTables.Remove(pid);
        }

        return unattributed * 100.0 / capacity;
    }

    private ModuleTable? GetModuleTable(uint pid)
    {
        // Failed builds are never stored, so a process that cannot be opened is retried on each
        // call.
        if (_moduleTables.TryGetValue(pid, out var existing) && !existing!.IsStale)
        {
            return existing;
        }

        var built = ModuleTable.Build(pid);
        if (built != null)
        {
            _moduleTables[pid] = built;
        }

        return built;
    }

    /// <summary>
    /// DeltaTicks is divided by a capacity built from TimeSpan ticks, so it must be in 100 ns
    /// units.
    /// </summary>
    public readonly record struct ThreadSample(IntPtr StartAddress, long DeltaTicks);

    // Sorted module ranges by load address, for binary-searching a thread's start address
    // to the module that contains it. Snapshot at build time; DLLs loaded later can shift
    // start addresses outside every range until the snapshot refreshes (~60s).
    private sealed class ModuleTable
    {
        // PROCESS_QUERY_LIMITED_INFORMATION | PROCESS_VM_READ
        private const uint ProcessAccess = 0x1010;

        private readonly DateTime _built = DateTime.UtcNow;
        private readonly ulong[] _starts;
        private readonly ulong[] _ends;
        private readonly string[] _names;

        /// <summary>
        /// The age limit is 60 seconds from construction.
        /// </summary>
        public bool IsStale => (DateTime.UtcNow - _built).TotalSeconds > 60;

        private ModuleTable(ulong[] starts, ulong[] ends, string[] names)
        {
            _starts = starts;
            _ends = ends;
            _names = names;
        }

        public string? Resolve(IntPtr address)
        {
            // Ranges are half-open [start, end), sorted by start and searched as non-overlapping.
            ulong value = (ulong)address.ToInt64();
            int lo = 0;
            int hi = _starts.Length - 1;
            while (lo <= hi)
            {
                // Example: starts [0x1000, 0x5000], ends [0x2000, 0x6000], address 0x5100: mid 0
                // gives value >= 0x2000 so lo = 1; mid 1 contains it and returns names[1].
                int mid = (lo + hi) >> 1;
                if (value < _starts[mid])
                {
                    hi = mid - 1;
                }
                else if (value >= _ends[mid])
                {
                    lo = mid + 1;
                }
                else
                {
                    return _names[mid];
                }
            }

            return null;
        }

        public static ModuleTable? Build(uint pid)
        {
            IntPtr process = NativeMethods.OpenProcess(ProcessAccess, false, pid);
            if (process == IntPtr.Zero)
            {
                return null;
            }

            try
            {
                // At most 1024 modules are read; when the process has more, resultBytes exceeds
                // the array and count is clamped, so the extra modules are left out.
                var handles = new IntPtr[1024];
                uint bytesNeeded = (uint)(handles.Length * IntPtr.Size);
                if (!NativeMethods.EnumProcessModulesEx(process, handles, bytesNeeded, out uint resultBytes,
                        NativeMethods.LIST_MODULES_ALL))
                {
                    return null;
                }

                int count = (int)Math.Min(resultBytes / (uint)IntPtr.Size, (uint)handles.Length);
                if (count == 0)
                {
                    return null;
                }

                var ranges = new List<(ulong Start, ulong End, string Name)>(count);
                // 260 characters is MAX_PATH; len is the number of characters copied, so the
                // string is cut to that length.
                var nameBuffer = new char[260];
                for (int i = 0; i < count; i++)
                {
                    if (!NativeMethods.GetModuleInformation(process, handles[i], out var info,
                            (uint)Marshal.SizeOf<NativeMethods.ModuleInfo>()))
                    {
                        continue;
                    }

                    uint len = NativeMethods.GetModuleFileNameExW(process, handles[i], nameBuffer,
                        (uint)nameBuffer.Length);
                    if (len == 0)
                    {
                        continue;
                    }

                    string path = new(nameBuffer, 0, (int)len);
                    ulong start = (ulong)info.lpBaseOfDll.ToInt64();
                    // End is base plus SizeOfImage, exclusive, which is what Resolve compares
                    // against.
                    ranges.Add((start, start + info.SizeOfImage, Path.GetFileName(path).ToLowerInvariant()));
                }

                if (ranges.Count == 0)
                {
                    return null;
                }

                // Resolve's binary search depends on this ordering by start address.
                ranges.Sort((a, b) => a.Start.CompareTo(b.Start));
                var starts = new ulong[ranges.Count];
                var ends = new ulong[ranges.Count];
                var names = new string[ranges.Count];
                for (int i = 0; i < ranges.Count; i++)
                {
                    (starts[i], ends[i], names[i]) = ranges[i];
                }

                return new ModuleTable(starts, ends, names);
            }
            catch
            {
                // Any exception yields null, which Attribute treats the same as having no table.
                return null;
            }
            finally
            {
                // Runs on every path, including the early null returns inside the try.
                NativeMethods.CloseHandle(process);
            }
        }
    }

    public void Dispose()
    {
        // Zeroing the handle makes a second Dispose a no-op.
        if (_scManager != IntPtr.Zero)
        {
            NativeMethods.CloseServiceHandle(_scManager);
            _scManager = IntPtr.Zero;
        }
    }
}
