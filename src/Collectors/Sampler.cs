/*
 * Builds one Snapshot per call from several sources. The service catalog is refreshed first, then
 * the process collector gets the fresh SystemStats and the interval, and memory, network rates and
 * sensors are filled in after it. Rates rest on state kept between calls: the stopwatch gives the
 * interval and the stored network byte totals give the deltas. Each call therefore measures from
 * the previous call, or from construction for the first one. Dispose releases the three
 * collectors.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using ProcLens.Core;
using ProcLens.Native;

namespace ProcLens.Collectors;

/// <summary>Owns the collectors and assembles one Snapshot per call; the window calls it once a second.</summary>
public sealed class Sampler : IDisposable
{
    private readonly ServiceCatalog _services = new();
    private readonly ProcessCollector _processes;
    private readonly SensorCollector _sensors = new();
    private readonly Stopwatch _sinceLast = Stopwatch.StartNew();
    /// <summary>
    /// Seeded at construction, so the first Sample already has a baseline to subtract.
    /// </summary>
    private (long Sent, long Received) _network = NetworkBytes();

    public Sampler() => _processes = new ProcessCollector(_services);

    public Snapshot Sample()
    {
        var interval = _sinceLast.Elapsed.TotalSeconds;
        _sinceLast.Restart();

        // Refreshed before the processes are collected; the process collector was given this same
        // catalog at construction.
        _services.Refresh();
        var system = new SystemStats();
        var snapshot = new Snapshot
        {
            IntervalSeconds = interval,
            System = system,
            Processes = _processes.Collect(system, interval),
        };

        // GlobalMemoryStatusEx requires dwLength to hold the structure size before the call. If
        // the call fails, the two physical figures are left unset.
        var memory = new NativeMethods.MemoryStatusEx { dwLength = (uint)Marshal.SizeOf<NativeMethods.MemoryStatusEx>() };
        if (NativeMethods.GlobalMemoryStatusEx(ref memory))
        {
            system.PhysicalTotal = memory.ullTotalPhys;
            system.PhysicalAvailable = memory.ullAvailPhys;
        }

        var network = NetworkBytes();
        // This is the delta divided by elapsed seconds. For example, 3,000,000 more bytes sent
        // over 1.5 s gives 2,000,000 B/s.
        snapshot.Network.TotalSendBytesPerSec = (network.Sent - _network.Sent) / interval;
        snapshot.Network.TotalRecvBytesPerSec = (network.Received - _network.Received) / interval;
        _network = network;

        _sensors.Fill(snapshot.Sensors, snapshot.Gpus);
        return snapshot;
    }

    private static (long Sent, long Received) NetworkBytes()
    {
        long sent = 0, received = 0;
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            var stats = nic.GetIPStatistics();
            sent += stats.BytesSent;
            received += stats.BytesReceived;
        }
        return (sent, received);
    }

    public void Dispose()
    {
        _processes.Dispose();
        _services.Dispose();
        _sensors.Dispose();
    }
}
