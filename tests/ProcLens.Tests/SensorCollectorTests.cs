/*
 * Checks that Fill removes the stale reading and adds NVML readings for each GPU, named after it:
 * core temperature, fan, power and clock, in that order and with their units.
 */
using ProcLens.Collectors;
using ProcLens.Core;
using Xunit;

namespace ProcLens.Tests;

public class SensorCollectorTests
{
    [Fact]
    public void Fill_TurnsGpuFiguresIntoReadings_EvenWithoutWmi()
    {
        using var collector = new SensorCollector();
        var gpu = new GpuStats { Name = "GPU0", TemperatureC = 61, FanPercent = 40, PowerWatts = 95.5, CoreClockMhz = 1800 };
        // An earlier reading that Fill must drop.
        var sensors = new List<SensorReading> { new() { Name = "stale", Kind = SensorKind.Load, Unit = "%", Source = "old" } };

        collector.Fill(sensors, new List<GpuStats> { gpu });

        var gpuReadings = sensors.Where(s => s.Source == "NVML").Select(s => (s.Name, s.Kind, s.Value, s.Unit));
        Assert.Equal(new[]
        {
            ("GPU0 core", SensorKind.Temperature, 61.0, "°C"),
            ("GPU0 fan", SensorKind.Fan, 40.0, "%"),
            ("GPU0 power", SensorKind.Power, 95.5, "W"),
            ("GPU0 clock", SensorKind.Clock, 1800.0, "MHz"),
        }, gpuReadings);
        Assert.DoesNotContain(sensors, s => s.Name == "stale");
    }
}
