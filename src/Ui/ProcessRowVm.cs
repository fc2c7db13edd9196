/*
 * Display row for one process, kept alive across snapshots and refreshed in place by Update.
 * Update copies figures from a ProcessEntry and raises change notifications only for displayed
 * values that actually changed. The row also owns its child service rows, updating them in place
 * when the service list keeps its shape and rebuilding them otherwise. The full image path is
 * resolved lazily through a native process handle and cached.
 */
using System.Collections.Generic;
using ProcLens.Core;
using ProcLens.Native;

namespace ProcLens.Ui
{
    public sealed class ProcessRowVm : RowVm
    {
        public uint Pid { get; init; }
        public long StartTime { get; init; }
        public required string ImageName { get; init; }
        public (uint, long) Key => (Pid, StartTime);

        public override bool IsService => false;
        /// <summary>
        /// BuildName folds a single service into the row's name, so expansion is only offered for
        /// two or more services.
        /// </summary>
        public override bool IsExpandable => ServiceRows.Count > 1;
        public override string Name => _friendly;
        public override string Detail => Pid.ToString();

        private ulong _workingSet;
        private ulong _privateBytes;
        private double _gpu;
        private double _netSend, _netRecv;
        private double _unattributed;
        private uint _threads, _handles, _session, _parent;

        public override string MemText => Fmt.Mem(_workingSet);
        public override string GpuText => Fmt.Percent(_gpu);
        public override string NetText =>
            _netSend < 1 && _netRecv < 1 ? "" : "↑" + Fmt.Bytes(_netSend) + "  ↓" + Fmt.Bytes(_netRecv);

        public ulong WorkingSetBytes => _workingSet;
        public double GpuValue => _gpu;
        public double NetTotal => _netSend + _netRecv;
        public ulong PrivateBytes => _privateBytes;
        public uint ThreadCount => _threads;
        public uint HandleCount => _handles;
        public uint SessionId => _session;
        public uint ParentPid => _parent;

        public double UnattributedCpuPercent => _unattributed;

        public System.DateTime StartedAt
        {
            // FromFileTime throws for values outside its range; the catch turns that into
            // MinValue, which the details pane treats as having no start time.
            get { try { return System.DateTime.FromFileTime(StartTime); } catch { return System.DateTime.MinValue; } }
        }

        private string? _imagePath;
        /// <summary>Full image path — requires opening the process. QUERY_LIMITED so it usually works.</summary>
        public string ImagePath => _imagePath ??= ResolveImagePath();

        private string ResolveImagePath()
        {
            if (Pid <= 4) return "(kernel)";
            var h = NativeMethods.OpenProcess(NativeMethods.PROCESS_QUERY_LIMITED_INFORMATION, false, Pid);
            if (h == System.IntPtr.Zero) return "(access denied)";
            try
            {
                var buf = new char[1024];
                // len goes in as the buffer capacity in characters and comes back as the number of
                // characters written, which sets the length of the returned string.
                uint len = (uint)buf.Length;
                return NativeMethods.QueryFullProcessImageNameW(h, 0, buf, ref len)
                    ? new string(buf, 0, (int)len) : "(unavailable)";
            }
            catch { return "(unavailable)"; }
            finally { NativeMethods.CloseHandle(h); }
        }

        public void Update(ProcessEntry e)
        {
            // CpuPercent is assigned unconditionally. Displayed fields raise their text property
            // only when Set reports a change, and non-displayed counters are stored without
            // notification.
            CpuPercent = e.CpuPercent;
            if (Set(ref _workingSet, e.WorkingSet)) Raise(nameof(MemText));
            if (Set(ref _gpu, e.GpuPercent)) Raise(nameof(GpuText));
            _privateBytes = e.PrivateBytes;
            _threads = e.ThreadCount;
            _handles = e.HandleCount;
            _session = e.SessionId;
            _parent = e.ParentPid;
            _unattributed = e.UnattributedCpuPercent;
            // A network rate must move by more than 0.5 B/s to replace the stored pair and refresh
            // NetText. Example: 100.0 to 100.4 keeps 100.0; 100.0 to 101.0 updates both.
            if (System.Math.Abs(_netSend - e.NetSendBytesPerSec) > 0.5 ||
                System.Math.Abs(_netRecv - e.NetRecvBytesPerSec) > 0.5)
            {
                _netSend = e.NetSendBytesPerSec;
                _netRecv = e.NetRecvBytesPerSec;
                Raise(nameof(NetText));
            }
            if (Set(ref _friendly, BuildName(e))) Raise(nameof(Name));

            SyncServices(e.Services);
        }

        private string _friendly = "";

        private static string BuildName(ProcessEntry e)
        {
            if (e.Services.Count == 0) return e.ImageName;
            if (e.Services.Count == 1) return e.ImageName + "  →  " + e.Services[0].DisplayName;
            var group = e.Services[0].HostGroup;
            return group is not null
                ? $"{e.ImageName}  →  {group}  ({e.Services.Count} services)"
                : $"{e.ImageName}  →  {e.Services.Count} services";
        }

        // ---- child rows -------------------------------------------------

        public List<ServiceRowVm> ServiceRows { get; } = new();

        private void SyncServices(List<ServiceEntry> incoming)
        {
            // Services enumerate in a stable order, so the common case is an
            // in-place update — no collection changes, nothing to collapse.
            bool sameShape = ServiceRows.Count == incoming.Count;
            if (sameShape)
                for (int i = 0; i < incoming.Count; i++)
                    if (!string.Equals(ServiceRows[i].ServiceName, incoming[i].Name, System.StringComparison.OrdinalIgnoreCase))
                    { sameShape = false; break; }

            if (sameShape)
            {
                for (int i = 0; i < incoming.Count; i++)
                {
                    ServiceRows[i].CpuPercent = incoming[i].CpuPercent;
                    ServiceRows[i].Quality = incoming[i].Quality;
                }
                return;
            }

            // On any change of shape, every service row is replaced by a new object, so a
            // previously selected service row is no longer in this host's list; the expansion
            // state lives on this row and survives.
            ServiceRows.Clear();
            foreach (var s in incoming)
                ServiceRows.Add(new ServiceRowVm
                {
                    ServiceName = s.Name,
                    DisplayName = s.DisplayName,
                    Owner = this,
                    Description = s.Description,
                    HostGroup = s.HostGroup,
                    ServiceDll = s.ServiceDllName,
                    CpuPercent = s.CpuPercent,
                    Quality = s.Quality,
                });
            // Only a rebuild can change the service count, so expandability and the glyph are
            // re-announced here and not on the in-place path.
            Raise(nameof(IsExpandable));
            Raise(nameof(Glyph));
        }
    }
}
