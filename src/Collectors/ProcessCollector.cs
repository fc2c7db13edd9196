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

    private readonly Dictionary<(uint Pid, long Created), ProcTimes> _prevProcess = new();
    private readonly Dictionary<ulong, ThreadTime> _prevThread = new();
    private readonly int _cores = Environment.ProcessorCount;

    public ProcessCollector(ServiceCatalog services) => _services = services;

    private readonly record struct ProcTimes(long Cpu, long Read, long Write);

    private readonly record struct ThreadTime(long Ticks, int Generation);

    /// <summary>Keeps the previous-sample dictionaries bounded: once they are much larger than the
    /// live process set, drop any key whose process is gone (pid reuse and exited processes otherwise
    /// leave dead entries forever).</summary>
    private void Prune(List<ProcessEntry> live)
    {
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
            _bufferSize = 512 * 1024;
            _buffer = Marshal.AllocHGlobal((int)_bufferSize);
        }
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
                _bufferSize = Math.Max(needed + 0x10000, _bufferSize * 2);
                Marshal.FreeHGlobal(_buffer);
                _buffer = Marshal.AllocHGlobal((int)_bufferSize);
                continue;
            }
            return false;
        }
        return false;
    }

    public void Dispose()
    {
        if (_buffer != IntPtr.Zero)
        {
            Marshal.FreeHGlobal(_buffer);
            _buffer = IntPtr.Zero;
        }
    }
}
