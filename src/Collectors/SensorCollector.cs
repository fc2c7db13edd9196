using System.Management;
using ProcLens.Core;

namespace ProcLens.Collectors;

/// <summary>Reads hardware sensors: temperatures/fans/power/clocks from NVIDIA GPUs, plus CPU/board
/// temperatures from the ACPI thermal zone exposed in WMI. The WMI queries are slow (sometimes
/// seconds), so they are refreshed only on some calls and the latest reading is replayed otherwise.</summary>
public sealed class SensorCollector : IDisposable
{
    private ManagementObjectSearcher? _thermalZone;
    private int _wmiSkip;
    private SensorReading? _lastWmi;

    // OEM WMI providers (Win32_Fan / Win32_TemperatureProbe): not every laptop exposes these, and a
    // missing WMI class can take seconds to fail — so they are polled rarely and disabled on failure.
    private int _oemPass;
    private bool _oemUsable = true;
    private readonly List<SensorReading> _oemCache = new();

    public SensorCollector()
    {
        try
        {
            _thermalZone = new ManagementObjectSearcher(
                @"root\WMI", "SELECT InstanceName, CurrentTemperature FROM MSAcpi_ThermalZoneTemperature");
        }
        catch
        {
            // Access denied / provider missing: fall back to GPU sensors only.
            _wmiUsable = false;
        }
    }

    /// <summary>
    /// Field initializers run before the constructor body, so a false set in the catch is kept.
    /// </summary>
    private bool _wmiUsable = true;

    public void Fill(List<SensorReading> sensors, List<GpuStats> gpus)
    {
        // The caller's list is rebuilt from scratch on every call.
        sensors.Clear();
        foreach (var gpu in gpus)
        {
            if (gpu.TemperatureC is { } tempC)
                sensors.Add(new SensorReading { Name = gpu.Name + " core", Kind = SensorKind.Temperature, Value = tempC, Unit = "°C", Source = "NVML" });
            if (gpu.FanPercent is { } fan)
                sensors.Add(new SensorReading { Name = gpu.Name + " fan", Kind = SensorKind.Fan, Value = fan, Unit = "%", Source = "NVML" });
            if (gpu.PowerWatts is { } power)
                sensors.Add(new SensorReading { Name = gpu.Name + " power", Kind = SensorKind.Power, Value = power, Unit = "W", Source = "NVML" });
            if (gpu.CoreClockMhz is { } clock)
                sensors.Add(new SensorReading { Name = gpu.Name + " clock", Kind = SensorKind.Clock, Value = clock, Unit = "MHz", Source = "NVML" });
        }

        // WMI thermal zone: refresh every 5th read, otherwise replay the last reading.
        if (_wmiUsable && _thermalZone is not null)
        {
            // Post-increment: the first call queries, and after that every 5th call (5, 10, …).
            if (_wmiSkip++ % 5 == 0)
            {
                try
                {
                    foreach (ManagementObject zone in _thermalZone.Get())
                    {
                        if (zone["CurrentTemperature"] is null) continue;
                        // The value is tenths of a kelvin. For example, 3032 → 303.2 K → 30.05 °C.
                        var celsius = Convert.ToDouble(zone["CurrentTemperature"]) / 10.0 - 273.15;
                        // Readings outside 0–150 °C are skipped. Only the first plausible zone is
                        // kept.
                        if (celsius is >= 0 and <= 150)
                        {
                            var name = zone["InstanceName"]?.ToString() ?? "Thermal zone";
                            _lastWmi = new SensorReading { Name = ShortenZone(name), Kind = SensorKind.Temperature, Value = Math.Round(celsius, 1), Unit = "°C", Source = "WMI" };
                            break;
                        }
                    }
                }
                catch
                {
                    // Once disabled, the block is skipped and the last reading is no longer
                    // replayed.
                    _wmiUsable = false; // provider vanished: stop trying
                }
            }
            if (_lastWmi is not null) sensors.Add(_lastWmi);
        }

        TryOemWmi(sensors);
    }

    /// <summary>Queries the OEM sensor providers every 30th pass and replays the cached readings in
    /// between. Any failure disables the OEM providers for good.</summary>
    private void TryOemWmi(List<SensorReading> sensors)
    {
        if (!_oemUsable) return;
        // Post-increment: the first call queries, then every 30th call.
        if (_oemPass++ % 30 == 0)
        {
            // Cleared first, so readings from an earlier query are not carried over.
            _oemCache.Clear();
            try
            {
                using var fanSearch = new ManagementObjectSearcher("SELECT Name, DesiredSpeed FROM Win32_Fan");
                var fanIndex = 0;
                foreach (ManagementObject fan in fanSearch.Get())
                {
                    if (fan["DesiredSpeed"] is null) continue;
                    var speed = Convert.ToDouble(fan["DesiredSpeed"]);
                    // Speeds outside (0, 20000] are dropped.
                    if (speed is <= 0 or > 20000) continue;
                    // Fans are numbered only among the readings that were accepted.
                    _oemCache.Add(new SensorReading { Name = $"Fan {++fanIndex}", Kind = SensorKind.Fan, Value = speed, Unit = "RPM", Source = "WMI" });
                }

                using var probeSearch = new ManagementObjectSearcher("SELECT Name, CurrentReading FROM Win32_TemperatureProbe");
                foreach (ManagementObject probe in probeSearch.Get())
                {
                    if (probe["CurrentReading"] is null) continue;
                    var raw = Convert.ToDouble(probe["CurrentReading"]) / 10.0;
                    var celsius = raw - 273.15; // tenths of Kelvin
                    if (celsius is < 0 or > 150)
                    {
                        // This falls back to reading the value as tenths of °C. For example, 450 →
                        // 45.0 °C, where the kelvin reading would give −228.
                        if (raw is > 0 and < 150) celsius = raw; // tenths of a degree Celsius
                        else continue;
                    }
                    _oemCache.Add(new SensorReading { Name = probe["Name"]?.ToString() ?? "Temperature probe", Kind = SensorKind.Temperature, Value = Math.Round(celsius, 1), Unit = "°C", Source = "WMI" });
                }
            }
            catch
            {
                _oemUsable = false;
            }
        }
        sensors.AddRange(_oemCache);
    }

    private static string ShortenZone(string instanceName)
    {
        // e.g. "ACPI\ThermalZone\TZ00_0" -> "Thermal zone TZ00_0"
        var idx = instanceName.LastIndexOf('\\');
        // A name with no backslash is used whole.
        var tail = idx >= 0 ? instanceName[(idx + 1)..] : instanceName;
        return "Thermal zone " + tail;
    }

    public void Dispose()
    {
        _thermalZone?.Dispose();
    }
}
