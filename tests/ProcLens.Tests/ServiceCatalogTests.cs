/*
 * Writes three services and checks that Refresh groups the running ones under pid 4242 in file
 * order, keeps their display names, and gives null for an empty description, while leaving out the
 * one with pid 0.
 */
using ProcLens.Collectors;
using Xunit;

namespace ProcLens.Tests;

public class ServiceCatalogTests
{
    [Fact]
    public void Refresh_MapsRunningServicesToTheirProcesses()
    {
        using var file = new ServicesFile(
            "Alpha\tAlpha Service\t4242\tDoes alpha things.",
            "Beta\tBeta Service\t4242\t",
            "Gamma\tGamma Service\t0\tStopped, so not hosted.");
        using var catalog = new ServiceCatalog();

        catalog.Refresh();

        var (pid, services) = Assert.Single(catalog.ByProcess);
        Assert.Equal(4242u, pid);
        Assert.Equal(new[] { "Alpha", "Beta" }, services.Select(s => s.Name));
        Assert.Equal(new[] { "Alpha Service", "Beta Service" }, services.Select(s => s.DisplayName));
        Assert.Equal(new[] { "Does alpha things.", null }, services.Select(s => s.Description));
        Assert.All(services, s => Assert.True(s.IsRunning));
    }
}
