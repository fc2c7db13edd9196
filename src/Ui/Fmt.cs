namespace ProcLens.Ui
{
    public static class Fmt
    {
        public static string Bytes(double bytes) =>
            bytes >= 1 << 30 ? $"{bytes / (1 << 30):0.0} GB"
            : bytes >= 1 << 20 ? $"{bytes / (1 << 20):0.0} MB"
            : bytes >= 1 << 10 ? $"{bytes / (1 << 10):0.0} KB"
            : $"{bytes:0} B";

        /// <summary>The memory column: megabytes, as Task Manager shows them.</summary>
        public static string Mem(ulong bytes) => $"{bytes / (double)(1 << 20):N1} MB";

        /// <summary>Empty for idle, so that busy rows stand out.</summary>
        public static string Percent(double percent) => percent < 0.05 ? "" : percent.ToString("0.0");
    }

    public enum SortColumn { Name, Cpu, Memory, Gpu, Network }

    public sealed record DetailLine(string Label, string Value);
}
