/*
 * Runs ProcessCollector twice around known work by this test process, then checks the second
 * pass's per-process rates and the system totals it fills in. TwoPasses makes its first pass with
 * an interval argument of 1. It then spins the CPU for 300 ms, writes and deletes a 1 MiB temp
 * file, and hands the real elapsed time to the second pass. The service tests write services.tsv
 * and call Refresh first, so that the catalog names this process as the services' host. The last
 * test checks that Sampler.Sample fills a whole snapshot.
 */
using System.Diagnostics;
using ProcLens.Collectors;
using ProcLens.Core;
using Xunit;

namespace ProcLens.Tests;

public class ProcessCollectorTests
{
    /// <summary>
    /// Assert.Single fails unless exactly one entry carries this process's id, so a missing or
    /// duplicated self entry fails every test that uses it.
    /// </summary>
    private static ProcessEntry Self(List<ProcessEntry> list) => Assert.Single(list, e => e.Pid == Environment.ProcessId);

    /// <summary>Two passes around some CPU and file work of this process.</summary>
    private static (ProcessEntry Before, ProcessEntry After, List<ProcessEntry> List, SystemStats System) TwoPasses(
        ServiceCatalog catalog)
    {
        using var collector = new ProcessCollector(catalog);
        var interval = Stopwatch.StartNew();
        // The first pass has no earlier sample to diff against, and the test asserts that its
        // CpuPercent is 0.
        var before = Self(collector.Collect(new SystemStats(), 1));

        var spin = Stopwatch.StartNew();
        // A busy-wait for 300 ms, so that the second pass sees clearly nonzero CPU for this
        // process.
        while (spin.ElapsedMilliseconds < 300) { }
        var file = Path.GetTempFileName();
        // Writes 1 << 20 = 1,048,576 bytes. Over an interval of about 0.3 s, that comes to well
        // above the 1 << 20 bytes per second the assertion asks for.
        File.WriteAllBytes(file, new byte[1 << 20]);
        File.Delete(file);

        var system = new SystemStats();
        // The interval runs from before the first pass, so the rates are per real second rather
        // than per nominal one.
        var list = collector.Collect(system, interval.Elapsed.TotalSeconds);
        return (before, Self(list), list, system);
    }

    [Fact]
    public void Collect_MeasuresEachProcessSinceThePreviousPass()
    {
        using var catalog = new ServiceCatalog();
        var (before, after, list, system) = TwoPasses(catalog);
        using var self = Process.GetCurrentProcess();

        Assert.Equal(0, before.CpuPercent);
        Assert.InRange(after.CpuPercent, 1, 100);
        Assert.True(after.WriteBytesPerSec >= 1 << 20);
        Assert.Equal(self.ProcessName, Path.GetFileNameWithoutExtension(after.ImageName));
        // Allows ±5 threads, because the runtime can start or end threads between the collector's
        // pass and this read.
        Assert.InRange((int)after.ThreadCount, self.Threads.Count - 5, self.Threads.Count + 5);
        Assert.True(after.WorkingSet > 0);
        Assert.InRange(DateTime.FromFileTime(after.StartTime), self.StartTime.AddSeconds(-1), self.StartTime.AddSeconds(1));
        Assert.Equal((uint)list.Count, system.ProcessCount);
        Assert.Equal(list.Sum(e => (long)e.ThreadCount), system.ThreadCount);
        Assert.Equal(list.Sum(e => (long)e.HandleCount), system.HandleCount);
        // System CPU must equal the sum over every process except PID 0, capped at 100, to 6
        // decimal places.
        Assert.Equal(Math.Min(list.Where(e => e.Pid != 0).Sum(e => e.CpuPercent), 100), system.CpuPercent, 6);
    }

    [Fact]
    public void Collect_GivesALoneServiceItsHostsCpu()
    {
        // A single service line naming this process's id, so this process hosts exactly one
        // service.
        using var file = new ServicesFile($"Solo\tSolo Service\t{Environment.ProcessId}\t");
        using var catalog = new ServiceCatalog();
        catalog.Refresh();

        var (_, after, _, _) = TwoPasses(catalog);

        var service = Assert.Single(after.Services);
        Assert.Equal(AttributionQuality.Exact, service.Quality);
        Assert.True(service.CpuPercent > 0);
        // With one hosted service, all of the process's CPU goes to it as Exact, and none is left
        // unattributed.
        Assert.Equal(0, after.UnattributedCpuPercent);
    }

    [Fact]
    public void Collect_LeavesASharedHostsCpuUnattributed_WhenNoThreadMatchesAServiceDll()
    {
        // Two services share this process. Since no thread of the test process starts in a service
        // DLL, neither gets CPU, and all of it stays unattributed.
        using var file = new ServicesFile(
            $"One\tOne Service\t{Environment.ProcessId}\t",
            $"Two\tTwo Service\t{Environment.ProcessId}\t");
        using var catalog = new ServiceCatalog();
        catalog.Refresh();

        var (_, after, _, _) = TwoPasses(catalog);

        Assert.Equal(2, after.Services.Count);
        Assert.All(after.Services, s => Assert.Equal((AttributionQuality.Unattributed, 0.0), (s.Quality, s.CpuPercent)));
        Assert.True(after.UnattributedCpuPercent > 0);
    }

    [Fact]
    public void Sample_AssemblesTheSnapshot()
    {
        using var sampler = new Sampler();

        var snapshot = sampler.Sample();

        Assert.True(snapshot.IntervalSeconds > 0);
        Assert.True(snapshot.System.PhysicalTotal > 0);
        // Available memory must be at least 1 byte and less than the total, so a zero value or one
        // equal to the total fails.
        Assert.InRange(snapshot.System.PhysicalAvailable, 1UL, snapshot.System.PhysicalTotal - 1);
        Assert.Contains(snapshot.Processes, e => e.Pid == Environment.ProcessId);
    }
}
