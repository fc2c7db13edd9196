/*
 * Appends timestamped, categorised lines to one log file. The file's location is worked out once,
 * on first use, under the local application data folder, or in the temp folder if that folder
 * cannot be created. Writes are serialised by a lock, and a file grown past the size cap is
 * deleted before the next line, so it starts again empty.
 */
using System;
using System.IO;

namespace ProcLens.Core
{
    /// <summary>
    /// Diagnostics go to a file because a GUI has nowhere else to put them —
    /// stderr on a WinExe is simply discarded.
    /// </summary>
    public static class DiagLog
    {
        private static string? _path;
        public static string Path => _path ??= Resolve();

        private static string Resolve()
        {
            try
            {
                var dir = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ProcLens");
                Directory.CreateDirectory(dir);
                return System.IO.Path.Combine(dir, "proclens.log");
            }
            catch { return System.IO.Path.Combine(System.IO.Path.GetTempPath(), "proclens.log"); }
        }

        private static readonly object Gate = new();
        private const long MaxBytes = 256 * 1024;

        public static void Log(string category, string message)
        {
            lock (Gate)
            {
                try
                {
                    var info = new FileInfo(Path);
                    // Past 256 KiB the whole file is dropped rather than trimmed, and the line
                    // written next becomes its first.
                    if (info.Exists && info.Length > MaxBytes) info.Delete();
                    File.AppendAllText(Path,
                        $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  [{category}]  {message}{Environment.NewLine}");
                }
                catch { }
            }
        }
    }
}
