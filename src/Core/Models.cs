/*
 * Plain data carriers for one sampling pass: a Snapshot bundles system-wide, network, GPU and
 * sensor figures with the list of processes, and each process owns the services it hosts. Most
 * counters are settable so they can be filled in place, while identity fields are init-only.
 * Derived properties compute running state, a composite identity key, a display name and memory
 * load from the stored fields.
 */
using System;
using System.Collections.Generic;

namespace ProcLens.Core
{
    public sealed class ServiceEntry
    {
        public required string Name { get; init; }
        public required string DisplayName { get; init; }
        public uint ProcessId { get; set; }
        public uint State { get; set; }
        public bool IsRunning => State == 4; // SERVICE_RUNNING

        // Reference data.
        public string? Description { get; set; }
        public string? HostGroup { get; set; }
        public string? ServiceDllName { get; set; }

        // Per-snapshot attribution.
        public double CpuPercent { get; set; }
        public AttributionQuality Quality { get; set; }
    }

    public sealed class ProcessEntry
    {
        public uint Pid { get; init; }
        public uint ParentPid { get; init; }
        public long StartTime { get; init; }       // FILETIME
        public required string ImageName { get; init; }

        /// <summary>
        /// PID plus start time identifies a process across snapshots; a PID reused by a later
        /// process gets a different start time and so a different key, which the view model's row
        /// index relies on.
        /// </summary>
        public (uint Pid, long StartTime) Key => (Pid, StartTime);

        public double CpuPercent { get; set; }
        public ulong WorkingSet { get; set; }
        public ulong PrivateBytes { get; set; }
        public uint ThreadCount { get; set; }
        public uint HandleCount { get; set; }
        public uint SessionId { get; set; }

        public double GpuPercent { get; set; }
        public ulong GpuDedicatedBytes { get; set; }

        public double NetSendBytesPerSec { get; set; }
        public double NetRecvBytesPerSec { get; set; }

        public double ReadBytesPerSec { get; set; }
        public double WriteBytesPerSec { get; set; }

        /// <summary>
        /// CPU of a shared service host that could not be attributed to any one service.
        /// </summary>
        public double UnattributedCpuPercent { get; set; }

        public List<ServiceEntry> Services { get; } = new();
        public bool IsServiceHost => Services.Count > 0;
        /// <summary>
        /// Example: with no services this gives the bare image name; with one service, image —
        /// display name; with three services whose first has HostGroup set, image (group) — 3
        /// services. Only the first service's host group is consulted.
        /// </summary>
        public string FriendlyName => Services.Count == 0 ? ImageName
            : Services.Count == 1 ? $"{ImageName} — {Services[0].DisplayName}"
            : Services[0].HostGroup is { } g ? $"{ImageName} ({g}) — {Services.Count} services"
                                             : $"{ImageName} — {Services.Count} services";
    }

    public sealed class CoreLoad
    {
        public int Index { get; init; }
        public double Percent { get; set; }
    }

    public sealed class SystemStats
    {
        public double CpuPercent { get; set; }
        public ulong PhysicalTotal { get; set; }
        public ulong PhysicalAvailable { get; set; }
        public ulong CommitTotal { get; set; }
        public ulong CommitLimit { get; set; }
        public uint ProcessCount { get; set; }
        public uint ThreadCount { get; set; }
        public uint HandleCount { get; set; }
        public List<CoreLoad> Cores { get; } = new();

        /// <summary>
        /// Used share of physical memory; a zero total yields 0 instead of dividing by zero.
        /// Example: 16 GiB total and 4 GiB available gives 100 × 12 / 16 = 75.
        /// </summary>
        public double MemoryPercent => PhysicalTotal == 0 ? 0
            : 100.0 * (PhysicalTotal - PhysicalAvailable) / PhysicalTotal;
    }

    public sealed class GpuStats
    {
        public required string Name { get; init; }
        public string Vendor { get; init; } = "Unknown";
        public double UtilizationPercent { get; set; }
        public ulong DedicatedUsedBytes { get; set; }
        public ulong DedicatedTotalBytes { get; set; }

        /// <summary>
        /// These stay null when a source does not report them, as distinct from a true zero.
        /// </summary>
        public double? TemperatureC { get; set; }
        public double? FanPercent { get; set; }
        public double? PowerWatts { get; set; }
        public uint? CoreClockMhz { get; set; }

        public Dictionary<string, double> EngineUtilization { get; } = new();
    }

    public enum SensorKind { Temperature, Fan, Power, Clock, Voltage, Humidity, Load }

    public sealed class SensorReading
    {
        public required string Name { get; init; }
        public required SensorKind Kind { get; init; }
        public double Value { get; set; }
        public required string Unit { get; init; }
        public required string Source { get; init; }
    }

    public sealed class NetworkStats
    {
        public double TotalSendBytesPerSec { get; set; }
        public double TotalRecvBytesPerSec { get; set; }
        public int TcpConnectionCount { get; set; }

        /// <summary>False when per-process network figures are unavailable.</summary>
        public bool EtwActive { get; set; }
        public string? EtwError { get; set; }
    }

    public sealed class Snapshot
    {
        /// <summary>
        /// A single shared instance, so anything that mutates its lists or stats affects every
        /// holder of Empty.
        /// </summary>
        public static readonly Snapshot Empty = new();

        /// <summary>
        /// Defaults to construction time in local time; IntervalSeconds defaults to one second when
        /// not set.
        /// </summary>
        public DateTime Timestamp { get; init; } = DateTime.Now;
        public double IntervalSeconds { get; init; } = 1.0;

        public SystemStats System { get; init; } = new();
        public NetworkStats Network { get; init; } = new();
        public List<GpuStats> Gpus { get; init; } = new();
        public List<SensorReading> Sensors { get; init; } = new();
        public List<ProcessEntry> Processes { get; init; } = new();
    }
}
