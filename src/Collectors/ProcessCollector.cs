/*
 * Takes a snapshot of every process through NtQuerySystemInformation and walks the chained records
 * in one unmanaged buffer. Cumulative CPU and I/O counters become per-interval rates by comparing
 * them with the values saved on the previous call, so the first call yields no rates. For
 * processes listed in the service catalog, per-thread CPU deltas go to the catalog for
 * attribution. Each entry is also added into the caller's SystemStats. The buffer is reused across
 * calls until Dispose frees it.
 */
using System.Runtime.InteropServices;
using ProcLens.Core;
using ProcLens.Native;

namespace ProcLens.Collectors;

/// <summary>Enumerates processes via NtQuerySystemInformation and turns the ticks into percents.</summary>
public sealed class ProcessCollector : IDisposable
{
    private nint _buffer;
    private uint _bufferSize;
    private readonly ServiceCatalog _services;
    private int _generation;

    /// <summary>
    /// Keyed by pid and creation time, so a reused pid is never diffed against counters from the
    /// process that held it earlier.
    /// </summary>
    private readonly Dictionary<(uint Pid, long Created), ProcTimes> _prevProcess = new();
    /// <summary>
    /// Each thread's last tick count, stamped with the generation it was last seen in; Prune relies
    /// on that stamp.
    /// </summary>
    private readonly Dictionary<ulong, ThreadTime> _prevThread = new();
    private readonly int _cores = Environment.ProcessorCount;

    public ProcessCollector(ServiceCatalog services) => _services = services;

    private readonly record struct ProcTimes(long Cpu, long Read, long Write);

    private readonly record struct ThreadTime(long Ticks, int Generation);

    /// <summary>One pass over every process: figures since the previous pass, services attributed,
    /// and the system's process, thread and handle counts and CPU.</summary>
    public List<ProcessEntry> Collect(SystemStats system, double intervalSeconds)
    {
        var list = new List<ProcessEntry>();
        if (!Query())
        {
            return list;
        }

        // Every thread read in this pass is stamped with this value.
        _generation++;
        // Ticks of CPU available across all cores in the interval. For example, 1 second on 8
        // cores gives 10,000,000 × 8 = 80,000,000 ticks, so a process that used 40,000,000 ticks
        // reads 50%.
        var capacity = intervalSeconds * TimeSpan.TicksPerSecond * _cores;
        var processSize = Marshal.SizeOf<NativeMethods.SystemProcessInformation>();
        var threadSize = Marshal.SizeOf<NativeMethods.SystemThreadInformation>();
        // Byte offset of the current record; records chain through NextEntryOffset, and each is
        // followed by its thread array.
        var offset = 0;
        while (true)
        {
            var record = _buffer + offset;
            var info = Marshal.PtrToStructure<NativeMethods.SystemProcessInformation>(record);
            var pid = (uint)info.UniqueProcessId;
            var entry = new ProcessEntry
            {
                Pid = pid,
                ParentPid = (uint)info.InheritedFromUniqueProcessId,
                StartTime = info.CreateTime,
                // Windows gives the idle process no name.
                ImageName = pid == 0 ? "System Idle Process"
                    : Marshal.PtrToStringUni(info.ImageName.Buffer, info.ImageName.Length / 2),
                WorkingSet = info.WorkingSetSize,
                PrivateBytes = info.PrivatePageCount,
                ThreadCount = info.NumberOfThreads,
                HandleCount = info.HandleCount,
                SessionId = info.SessionId,
            };

            var times = new ProcTimes(info.KernelTime + info.UserTime, info.ReadTransferCount, info.WriteTransferCount);
            // A process seen for the first time keeps zero rates. The capacity check also avoids
            // dividing by a zero interval.
            if (_prevProcess.TryGetValue(entry.Key, out var prev) && capacity > 0)
            {
                entry.CpuPercent = (times.Cpu - prev.Cpu) * 100.0 / capacity;
                entry.ReadBytesPerSec = (times.Read - prev.Read) / intervalSeconds;
                entry.WriteBytesPerSec = (times.Write - prev.Write) / intervalSeconds;
            }
            // Stored even on the first sighting so the next pass has a baseline.
            _prevProcess[entry.Key] = times;

            if (_services.ByProcess.TryGetValue(pid, out var services))
            {
                entry.Services.AddRange(services);
                var samples = new List<ServiceCatalog.ThreadSample>((int)info.NumberOfThreads);
                for (var i = 0; i < info.NumberOfThreads; i++)
                {
                    // The thread array starts right after the fixed-size process structure.
                    var thread = Marshal.PtrToStructure<NativeMethods.SystemThreadInformation>(
                        record + processSize + i * threadSize);
                    var tid = (ulong)thread.ClientId.UniqueThread;
                    var ticks = thread.KernelTime + thread.UserTime;
                    // A thread seen for the first time contributes a zero delta.
                    var delta = _prevThread.TryGetValue(tid, out var was) ? ticks - was.Ticks : 0;
                    _prevThread[tid] = new ThreadTime(ticks, _generation);
                    samples.Add(new ServiceCatalog.ThreadSample(thread.StartAddress, delta));
                }
                entry.UnattributedCpuPercent = _services.Attribute(pid, entry.Services, samples, intervalSeconds, _cores);
            }

            list.Add(entry);
            system.ThreadCount += entry.ThreadCount;
            system.HandleCount += entry.HandleCount;
            // The idle process is left out so the system total counts only busy time.
            if (pid != 0)
            {
                system.CpuPercent += entry.CpuPercent;
            }

            if (info.NextEntryOffset == 0)
            {
                break;
            }
            offset += (int)info.NextEntryOffset;
        }

        system.ProcessCount = (uint)list.Count;
        // Per-process deltas can add up to slightly more than the whole interval, so the total is
        // capped at 100.
        system.CpuPercent = Math.Min(system.CpuPercent, 100);
        Prune(list);
        return list;
    }

    /// <summary>Keeps the previous-sample dictionaries bounded: once they are much larger than the
    /// live process set, drop any key whose process is gone (pid reuse and exited processes otherwise
    /// leave dead entries forever).</summary>
    private void Prune(List<ProcessEntry> live)
    {
        // Pruning runs only after the dictionary reaches more than twice the live count. For
        // example, with 300 live processes it runs once there are 601 keys.
        if (_prevProcess.Count > live.Count * 2)
        {
            var alive = new HashSet<(uint, long)>(live.Select(e => e.Key));
            foreach (var dead in _prevProcess.Keys.Where(k => !alive.Contains(k)).ToList())
            {
                _prevProcess.Remove(dead);
            }
        }

        // Every 30th generation, drop any thread that was not enumerated in the current one.
        if (_generation % 30 == 0)
        {
            // Removes threads whose stamp is older than this pass, meaning they were not
            // enumerated now.
            foreach (var dead in _prevThread.Where(kv => kv.Value.Generation != _generation).Select(kv => kv.Key).ToList())
            {
                _prevThread.Remove(dead);
            }
        }
    }

    private bool Query()
    {
        if (_buffer == IntPtr.Zero)
        {
            // The first call allocates 512 KiB; later calls reuse whatever size the retries
            // reached.
            _bufferSize = 512 * 1024;
            _buffer = Marshal.AllocHGlobal((int)_bufferSize);
        }
        // The process list can grow between a failed call and the retry, so resizing is attempted
        // up to 8 times.
        for (var attempt = 0; attempt < 8; attempt++)
        {
            // 5 = SystemProcessInformation
            var status = NativeMethods.NtQuerySystemInformation(
                5, _buffer, _bufferSize, out var needed);
            if (status == 0)
            {
                return true;
            }
            // STATUS_INFO_LENGTH_MISMATCH
            if (status == unchecked((int)0xC0000004))
            {
                // Grows to the reported need plus 64 KiB of slack, or doubles, whichever is
                // larger.
                _bufferSize = Math.Max(needed + 0x10000, _bufferSize * 2);
                Marshal.FreeHGlobal(_buffer);
                _buffer = Marshal.AllocHGlobal((int)_bufferSize);
                continue;
            }
            // Any other status stops the loop, and Collect then returns an empty list.
            return false;
        }
        return false;
    }

    public void Dispose()
    {
        if (_buffer != IntPtr.Zero)
        {
            Marshal.FreeHGlobal(_buffer);
            // Resetting the pointer makes a second Dispose harmless and lets Query allocate again.
            _buffer = IntPtr.Zero;
        }
    }
}
