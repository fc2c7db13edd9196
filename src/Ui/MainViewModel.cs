/*
 * View model for the main window. Apply takes each Snapshot, refreshes the header gauges and their
 * sparkline histories and replaces the sensor list; unless paused, it then reconciles a persistent
 * set of process row objects against the snapshot's processes. Rows is the flattened, sorted and
 * filtered list the grid binds to, and RebuildRows rebuilds it whenever data, sort, filter or
 * expansion changes; a process row is followed by its service rows when it is expanded or when a
 * filter matches them. Selection drives the details pane and the kill command, and RefreshDetails
 * re-reads the selected row after every unpaused update.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Media;
using ProcLens.Core;

namespace ProcLens.Ui
{
    public sealed class MainViewModel : Observable
    {
        public const double SparkWidth = 168;
        public const double SparkHeight = 26;

        private double _cpuPercent, _memPercent, _gpuPercent;
        public string CpuText { get; private set => Set(ref field, value); } = "";
        public string MemText { get; private set => Set(ref field, value); } = "";
        public string GpuText { get; private set => Set(ref field, value); } = "";
        public string NetText { get; private set => Set(ref field, value); } = "";
        public string StatusText { get; private set => Set(ref field, value); } = "";

        public double CpuPercent { get => _cpuPercent; private set => Set(ref _cpuPercent, value); }
        public double MemPercent { get => _memPercent; private set => Set(ref _memPercent, value); }
        public double GpuPercent { get => _gpuPercent; private set => Set(ref _gpuPercent, value); }

        public PointCollection CpuPoints { get; private set => Set(ref field, value); } = new();
        public PointCollection MemPoints { get; private set => Set(ref field, value); } = new();
        public PointCollection GpuPoints { get; private set => Set(ref field, value); } = new();
        public PointCollection NetPoints { get; private set => Set(ref field, value); } = new();

        public ObservableCollection<RowVm> Rows { get; } = new();
        public ObservableCollection<SensorReading> Sensors { get; } = new();

        /// <summary>
        /// _index finds an existing row by (PID, start time) and _processes holds the same rows in
        /// sort order; SyncProcesses updates both together so they never disagree. _desired is
        /// scratch space reused by RebuildRows.
        /// </summary>
        private readonly Dictionary<(uint, long), ProcessRowVm> _index = new();
        private readonly List<ProcessRowVm> _processes = new();
        private readonly List<RowVm> _desired = new();
        private readonly MetricHistory _cpuHistory = new();
        private readonly MetricHistory _memHistory = new();
        private readonly MetricHistory _gpuHistory = new();
        private readonly MetricHistory _netHistory = new();
        /// <summary>
        /// Starts at 1 rather than 0 so the network sparkline's scale is never zero before any
        /// traffic is seen.
        /// </summary>
        private double _netPeak = 1;

        public SortColumn Sort { get; private set; } = SortColumn.Cpu;
        public bool SortDescending { get; private set; } = true;

        private RowVm? _selected;
        private bool _paused;
        private string _filter = "";

        public RowVm? Selected
        {
            get => _selected;
            set
            {
                // Nothing below runs when the same row is selected again; otherwise every property
                // derived from the selection is re-announced and the details pane is rebuilt.
                if (!Set(ref _selected, value)) return;
                Raise(nameof(HasSelection));
                Raise(nameof(KillTarget));
                Raise(nameof(CanKill));
                Raise(nameof(KillLabel));
                RefreshDetails();
            }
        }

        public bool IsPaused
        {
            get => _paused;
            set { if (Set(ref _paused, value)) Raise(nameof(PauseLabel)); }
        }

        public string PauseLabel => _paused ? "● PAUSED" : "PAUSE";

        public string FilterText
        {
            get => _filter;
            // A null assignment is stored as empty, so _filter.Trim() elsewhere never meets null.
            set { if (Set(ref _filter, value ?? "")) RebuildRows(); }
        }

        public bool HasSelection => _selected is not null;

        // ---- Details pane -------------------------------------------------
        public string DetailTitle { get; private set => Set(ref field, value); } = "";
        public string DetailSubtitle { get; private set => Set(ref field, value); } = "";
        public string DetailDescription { get; private set => Set(ref field, value); } = "";
        public bool HasDescription => !string.IsNullOrWhiteSpace(DetailDescription);
        public ObservableCollection<DetailLine> Details { get; } = new();

        // For a service row the selection is the owning process — killing a
        // row you clicked on is the intuitive reading.
        public ProcessRowVm? KillTarget => _selected switch
        {
            ProcessRowVm p  => p,
            ServiceRowVm sr => sr.Owner,
            _               => null,
        };

        public bool CanKill => KillTarget is { } p && !IsCritical(p);
        public string KillLabel => KillTarget is { } p ? "End " + p.ImageName : "End process";

        // Matched the way Task Manager refuses to: by image name. A critical
        // process cannot be recovered from and ending it is never what the
        // user actually wanted.
        private static readonly HashSet<string> CriticalNames = new(StringComparer.OrdinalIgnoreCase)
        {
            "System", "System Idle Process", "Registry", "Memory Compression",
            "smss.exe", "csrss.exe", "wininit.exe", "winlogon.exe",
            "services.exe", "lsass.exe", "svchost.exe"
        };

        /// <summary>
        /// Any PID of 4 or below, or an image name in CriticalNames compared case-insensitively,
        /// blocks ending the process.
        /// </summary>
        public static bool IsCritical(ProcessRowVm p) => p.Pid <= 4 || CriticalNames.Contains(p.ImageName);

        public void ToggleExpand(RowVm row)
        {
            // Only process rows with more than one service can expand; a single-service host
            // already shows that service in its name.
            if (row is not ProcessRowVm p || !p.IsExpandable) return;
            p.IsExpanded = !p.IsExpanded;
            RebuildRows();
        }

        public void RestoreSort(SortColumn column, bool descending)
        {
            Sort = column;
            SortDescending = descending;
            RebuildRows();
        }

        public void SetSort(SortColumn column)
        {
            // Clicking the current column flips direction; a new column starts descending, except
            // Name, which starts ascending. Example: sorted by Cpu descending, clicking Cpu gives
            // ascending, then clicking Memory gives descending.
            if (Sort == column) SortDescending = !SortDescending;
            else { Sort = column; SortDescending = column != SortColumn.Name; }
            RebuildRows();
        }

        public void Apply(Snapshot snap)
        {
            var sys = snap.System;

            CpuPercent = sys.CpuPercent;
            CpuText = $"{sys.CpuPercent:0}%";
            _cpuHistory.Add(sys.CpuPercent);
            // The CPU, memory and GPU sparklines are scaled against a fixed ceiling of 100.
            CpuPoints = _cpuHistory.BuildPoints(SparkWidth, SparkHeight, 100);

            MemPercent = sys.MemoryPercent;
            MemText = $"{Fmt.Bytes(sys.PhysicalTotal - sys.PhysicalAvailable)} / {Fmt.Bytes(sys.PhysicalTotal)}";
            _memHistory.Add(sys.MemoryPercent);
            MemPoints = _memHistory.BuildPoints(SparkWidth, SparkHeight, 100);

            var gpu = snap.Gpus.FirstOrDefault();
            GpuPercent = gpu?.UtilizationPercent ?? 0;
            GpuText = gpu is null ? "n/a" : $"{GpuPercent:0}%";
            _gpuHistory.Add(GpuPercent);
            GpuPoints = _gpuHistory.BuildPoints(SparkWidth, SparkHeight, 100);

            // Auto-scale against a decaying peak — a quiet link otherwise
            // pins the sparkline flat at zero forever.
            var totalNet = snap.Network.TotalSendBytesPerSec + snap.Network.TotalRecvBytesPerSec;
            // Example: a 1000 B/s burst sets the peak to 1000; with no further traffic it decays
            // to 950, then 902.5, so the burst stays visible near the top while later small
            // traffic gradually gains height.
            _netPeak = Math.Max(_netPeak * 0.95, totalNet);
            NetText = $"↑ {Fmt.Bytes(snap.Network.TotalSendBytesPerSec)}/s   " +
                      $"↓ {Fmt.Bytes(snap.Network.TotalRecvBytesPerSec)}/s";
            _netHistory.Add(totalNet);
            NetPoints = _netHistory.BuildPoints(SparkWidth, SparkHeight, _netPeak);

            // Unlike the process rows, the sensor list is replaced wholesale on each snapshot.
            Sensors.Clear();
            foreach (var s in snap.Sensors) Sensors.Add(s);

            string status = $"{sys.ProcessCount} processes   ·   {sys.ThreadCount:N0} threads   ·   {sys.HandleCount:N0} handles";
            if (!snap.Network.EtwActive) status += "   ·   per-process network unavailable";

            // While paused, the header figures, sparklines and sensors still advance; only the
            // process list and the details pane keep their last values.
            if (_paused)
            {
                StatusText = status + "   ·   list frozen";
                return;
            }

            // The list is only restructured while nothing is frozen over it.
            // Re-creating rows every interval would reset expansion, scroll
            // position and selection — which is what this is replacing.
            SyncProcesses(snap.Processes);

            // With a filter, the status line is prefixed with Rows.Count, which counts both the
            // process rows and the service rows currently shown.
            StatusText = _filter.Trim().Length == 0 ? status
                       : $"{Rows.Count} matching   ·   {status}";

            // Details are re-read so the pane follows live values; a selected row that this update
            // has just dropped still shows its last values.
            if (_selected is not null) RefreshDetails();
        }

        private void RefreshDetails()
        {
            Details.Clear();

            switch (_selected)
            {
                case ServiceRowVm s:
                {
                    DetailTitle = s.DisplayName;
                    DetailSubtitle = s.ServiceName;
                    DetailDescription = s.Description ?? "";
                    var owner = s.Owner;
                    Details.Add(new("CPU", s.CpuText.Length == 0 ? "idle" : s.CpuText + " %"));
                    Details.Add(new("Attribution", s.Quality.ToString()));
                    if (!string.IsNullOrEmpty(s.HostGroup)) Details.Add(new("Host group", s.HostGroup));
                    if (!string.IsNullOrEmpty(s.ServiceDll)) Details.Add(new("Service DLL", s.ServiceDll));
                    if (owner is not null) Details.Add(new("Host PID", owner.Pid.ToString()));
                    // CPU is keyed by service SID, so a shared host only ever
                    // splits by who asked for the work. Say so.
                    Details.Add(new("", s.QualityNote));
                    break;
                }

                case ProcessRowVm p:
                {
                    DetailTitle = p.ImageName;
                    DetailSubtitle = $"PID {p.Pid}";
                    // Only a single-service host borrows that service's description; a
                    // multi-service host shows none.
                    DetailDescription = p.ServiceRows.Count == 1 ? (p.ServiceRows[0].Description ?? "") : "";

                    Details.Add(new("CPU", p.CpuText.Length == 0 ? "idle" : p.CpuText + " %"));
                    Details.Add(new("Working set", Fmt.Bytes(p.WorkingSetBytes)));
                    Details.Add(new("Private bytes", Fmt.Bytes(p.PrivateBytes)));
                    Details.Add(new("Threads", p.ThreadCount.ToString()));
                    Details.Add(new("Handles", p.HandleCount.ToString("N0")));
                    Details.Add(new("Session", p.SessionId.ToString()));
                    Details.Add(new("Parent PID", p.ParentPid.ToString()));
                    // StartedAt falls back to DateTime.MinValue when the start time cannot be
                    // converted, and in that case the Started line is left out.
                    if (p.StartedAt > DateTime.MinValue)
                        Details.Add(new("Started", p.StartedAt.ToString("HH:mm:ss  dd MMM")));
                    // Unattributed CPU only means something when several services share the host,
                    // so it is shown only then.
                    if (p.ServiceRows.Count > 1)
                        Details.Add(new("Unattributed CPU", p.UnattributedCpuPercent.ToString("0.0") + " %"));
                    // ImagePath opens the process on its first read and caches the result on the
                    // row.
                    Details.Add(new("Path", p.ImagePath));
                    break;
                }

                default:
                    DetailTitle = ""; DetailSubtitle = ""; DetailDescription = "";
                    break;
            }

            Raise(nameof(HasDescription));
        }

        private void SyncProcesses(List<ProcessEntry> incoming)
        {
            // Each incoming process either updates its existing row, which keeps its expansion and
            // selection, or gets a new row. Rows whose key is absent from this snapshot are then
            // dropped from both the index and the sorted list.
            var seen = new HashSet<(uint, long)>(incoming.Count);
            foreach (var e in incoming)
            {
                seen.Add(e.Key);
                if (!_index.TryGetValue(e.Key, out var row))
                {
                    row = new ProcessRowVm { Pid = e.Pid, StartTime = e.StartTime, ImageName = e.ImageName };
                    _index[e.Key] = row;
                    _processes.Add(row);
                }
                row.Update(e);
            }

            // Walks backwards so that RemoveAt does not shift indices still to be visited.
            for (int i = _processes.Count - 1; i >= 0; i--)
                if (!seen.Contains(_processes[i].Key))
                {
                    _index.Remove(_processes[i].Key);
                    _processes.RemoveAt(i);
                }

            RebuildRows();
        }

        private void RebuildRows()
        {
            // Every sort key compares process rows only; service rows are never sorted and keep
            // the order they have within their host.
            Comparison<ProcessRowVm> cmp = Sort switch
            {
                SortColumn.Name    => (a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase),
                SortColumn.Memory  => (a, b) => a.WorkingSetBytes.CompareTo(b.WorkingSetBytes),
                SortColumn.Gpu     => (a, b) => a.GpuValue.CompareTo(b.GpuValue),
                SortColumn.Network => (a, b) => a.NetTotal.CompareTo(b.NetTotal),
                _                  => (a, b) => a.CpuPercent.CompareTo(b.CpuPercent),
            };
            // Descending order swaps the comparer's arguments instead of reversing the list
            // afterwards.
            _processes.Sort(SortDescending
                ? new Comparison<ProcessRowVm>((a, b) => cmp(b, a))
                : cmp);

            _desired.Clear();
            var filter = _filter.Trim();
            foreach (var p in _processes)
            {
                // With no filter, each process appears, followed by all of its service rows only
                // when it is expanded.
                if (filter.Length == 0)
                {
                    _desired.Add(p);
                    if (p.IsExpanded)
                        foreach (var s in p.ServiceRows)
                            _desired.Add(s);
                    continue;
                }

                // A filter looks through service rows too, and a process is
                // kept when *any* of its services matches — otherwise typing a
                // service name would hide the process hosting it, which is
                // where the thing you are looking for actually lives.
                bool imageHit = p.Name.Contains(filter, StringComparison.OrdinalIgnoreCase)
                             || p.Detail.Contains(filter, StringComparison.OrdinalIgnoreCase);

                List<ServiceRowVm>? matching = null;
                foreach (var s in p.ServiceRows)
                    if (s.DisplayName.Contains(filter, StringComparison.OrdinalIgnoreCase)
                     || s.ServiceName.Contains(filter, StringComparison.OrdinalIgnoreCase))
                        (matching ??= new()).Add(s);

                if (!imageHit && matching is null) continue;

                _desired.Add(p);
                // The image itself did not match — show only the services
                // that did, or the whole point of the filter is lost in the
                // noise of everything else the process hosts.
                if (matching is not null && !imageHit) _desired.AddRange(matching);
                else if (p.IsExpanded) _desired.AddRange(p.ServiceRows);
            }

            // Reconcile the observable collection to match the desired order
            // without discarding rows that are being kept.
            var keep = new HashSet<RowVm>(_desired);
            // Rows that are no longer wanted are dropped first. The loop below then walks the
            // desired order, inserting new rows and moving kept ones into place, so kept rows
            // remain the same objects and the grid keeps their state.
            for (int i = Rows.Count - 1; i >= 0; i--)
                if (!keep.Contains(Rows[i])) Rows.RemoveAt(i);

            for (int i = 0; i < _desired.Count; i++)
            {
                var row = _desired[i];
                // Example: Rows [A, B, C] and desired [C, A]. B is removed, giving [A, C]; at
                // index 0, C is found at 1 and moved to 0, giving [C, A]; index 1 already matches.
                if (i < Rows.Count && ReferenceEquals(Rows[i], row)) continue;
                int from = Rows.IndexOf(row);
                if (from < 0) Rows.Insert(i, row);
                else if (from != i) Rows.Move(from, i);
            }
        }
    }
}
