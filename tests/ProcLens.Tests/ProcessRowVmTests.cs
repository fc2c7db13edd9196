/*
 * Checks how ProcessRowVm.Update turns an entry's hosted services into the row name, the child
 * service rows and expandability, and how ImagePath reads a process's executable. Host builds an
 * svchost.exe entry with pid 900, whose display names are the service name plus " Service".
 */
using ProcLens.Core;
using ProcLens.Ui;
using Xunit;

namespace ProcLens.Tests;

public class ProcessRowVmTests
{
    private static ProcessEntry Host(params (string Name, string? Group)[] services)
    {
        var entry = new ProcessEntry { Pid = 900, ImageName = "svchost.exe" };
        foreach (var (name, group) in services)
            entry.Services.Add(new ServiceEntry { Name = name, DisplayName = name + " Service", HostGroup = group });
        return entry;
    }

    /// <summary>
    /// The cases trace the naming rules: no services keeps the image name, one adds its display
    /// name, and several show the group and a count, or only the count without a group. Only more
    /// than one service makes the row expandable.
    /// </summary>
    [Theory]
    [InlineData(0, null, "svchost.exe")]
    [InlineData(1, "netsvcs", "svchost.exe  →  A Service")]
    [InlineData(3, "netsvcs", "svchost.exe  →  netsvcs  (3 services)")]
    [InlineData(3, null, "svchost.exe  →  3 services")]
    public void Update_NamesTheProcessByItsServices(int count, string? group, string expected)
    {
        var row = new ProcessRowVm { Pid = 900, ImageName = "svchost.exe" };

        // Service names are consecutive letters from 'A', all sharing the same group.
        row.Update(Host(Enumerable.Range(0, count).Select(i => (((char)('A' + i)).ToString(), group)).ToArray()));

        Assert.Equal(expected, row.Name);
        Assert.Equal(count, row.ServiceRows.Count);
        Assert.Equal(count > 1, row.IsExpandable);
    }

    [Fact]
    public void Update_KeepsTheServiceRowsWhenTheSameServicesComeAgain()
    {
        var row = new ProcessRowVm { Pid = 900, ImageName = "svchost.exe" };
        row.Update(Host(("A", "g"), ("B", "g")));
        var first = row.ServiceRows.ToList();

        var again = Host(("A", "g"), ("B", "g"));
        again.Services[1].CpuPercent = 12.5;
        again.Services[1].Quality = AttributionQuality.ModuleMatched;
        row.Update(again);

        // The same names in the same order keep the same row objects, updated in place with new
        // CPU text and quality.
        Assert.Equal(first, row.ServiceRows);
        Assert.Same(row, row.ServiceRows[1].Owner);
        Assert.Equal("12.5", row.ServiceRows[1].CpuText);
        Assert.Equal(AttributionQuality.ModuleMatched, row.ServiceRows[1].Quality);

        // Replacing B by C builds a new row at that position instead of reusing the old one.
        row.Update(Host(("A", "g"), ("C", "g")));
        Assert.NotSame(first[1], row.ServiceRows[1]);
        Assert.Equal("C", row.ServiceRows[1].ServiceName);
    }

    [Fact]
    public void ImagePath_IsTheExecutable_OrAccessDeniedForAMissingProcess()
    {
        var self = new ProcessRowVm { Pid = (uint)Environment.ProcessId, ImageName = "dotnet" };
        // 0x7FFFFFF0 is taken as a pid no process has, so ImagePath gives the access-denied text.
        var missing = new ProcessRowVm { Pid = 0x7FFFFFF0, ImageName = "gone" };

        Assert.Equal(Environment.ProcessPath, self.ImagePath);
        Assert.Equal("(access denied)", missing.ImagePath);
    }
}
