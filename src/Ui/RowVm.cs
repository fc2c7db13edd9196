/*
 * Models list rows as process or service rows that share change notification for CPU and
 * expansion. CpuText and Glyph are computed on read, so setting CpuPercent or IsExpanded raises
 * them as well. A service row carries its hosting process and how its CPU was attributed, and that
 * attribution picks the note it shows.
 */
using ProcLens.Core;

namespace ProcLens.Ui
{
    /// <summary>A row of the process list: a process, or one of the services it hosts.</summary>
    public abstract class RowVm : Observable
    {
        public abstract bool IsService { get; }
        public abstract bool IsExpandable { get; }
        public abstract string Name { get; }
        public abstract string Detail { get; }
        public abstract string MemText { get; }
        public abstract string GpuText { get; }
        public abstract string NetText { get; }

        private double _cpu;
        public double CpuPercent
        {
            get => _cpu;
            // Raised only on a real change. For example, going from 12.3 to 0.0 raises CpuPercent,
            // then CpuText, which becomes empty.
            set { if (Set(ref _cpu, value)) Raise(nameof(CpuText)); }
        }

        /// <summary>Empty while idle.</summary>
        public string CpuText => Fmt.Percent(_cpu);

        private bool _expanded;
        public bool IsExpanded
        {
            get => _expanded;
            set { if (Set(ref _expanded, value)) Raise(nameof(Glyph)); }
        }

        /// <summary>
        /// A row that is not expandable shows no glyph, whatever IsExpanded holds.
        /// </summary>
        public string Glyph => !IsExpandable ? "" : _expanded ? "▾" : "▸";
    }

    public sealed class ServiceRowVm : RowVm
    {
        public required string ServiceName { get; init; }
        public required string DisplayName { get; init; }
        public ProcessRowVm? Owner { get; init; }
        public string? Description { get; init; }
        public string? HostGroup { get; init; }
        public string? ServiceDll { get; init; }
        public AttributionQuality Quality { get; set; }

        public override bool IsService => true;
        /// <summary>
        /// A service row is never expandable, so its glyph is always empty.
        /// </summary>
        public override bool IsExpandable => false;
        public override string Name => DisplayName;
        public override string Detail => ServiceName;
        /// <summary>
        /// Service rows leave the memory, GPU and network columns blank.
        /// </summary>
        public override string MemText => "";
        public override string GpuText => "";
        public override string NetText => "";

        /// <summary>
        /// Unattributed, and any value outside the enum, both fall to the last note.
        /// </summary>
        public string QualityNote => Quality switch
        {
            AttributionQuality.Exact =>
                "This service is alone in its process, so its CPU figure is the whole process's.",
            AttributionQuality.ModuleMatched =>
                "CPU of the threads that started in this service's DLL; work it asked of other threads is not counted.",
            _ =>
                "This shared host's CPU could not be split by service; the host's unattributed CPU holds it.",
        };
    }
}
