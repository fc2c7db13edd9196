/*
 * Hosts the main view. It restores the saved sort on start, then once the window has loaded it
 * runs a loop that samples on a worker thread each second and applies each snapshot on the UI
 * thread. Closing cancels that loop, whose finally disposes the sampler, and saves the sort again.
 * Header clicks, the expand glyph and row double-clicks forward to the view model. The kill
 * command acts on the view model's KillTarget.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ProcLens.Collectors;
using ProcLens.Core;
using ProcLens.Ui;

namespace ProcLens
{
    public partial class MainWindow : Window
    {
        private readonly MainViewModel _vm = new();
        private readonly Sampler _sampler = new();
        private readonly CancellationTokenSource _stop = new();

        // The sort column and direction, remembered between runs beside the diagnostics log.
        private static readonly string SortFile = Path.Combine(Path.GetDirectoryName(DiagLog.Path)!, "sort.txt");

        public MainWindow()
        {
            InitializeComponent();
            DataContext = _vm;
            // The file must hold exactly two space-separated words, a SortColumn name and a bool,
            // such as "Cpu True". Anything else leaves the view model's default sort.
            if (File.Exists(SortFile)
                && File.ReadAllText(SortFile).Split(' ') is [var column, var descending]
                && Enum.TryParse(column, out SortColumn sort) && bool.TryParse(descending, out var desc))
            {
                _vm.RestoreSort(sort, desc);
            }
            Loaded += async (_, _) => await SampleLoop();
        }

        /// <summary>Samples once a second off the UI thread and applies each snapshot on it.</summary>
        private async Task SampleLoop()
        {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
            try
            {
                // A do-while takes the first sample at once rather than a second after load.
                do
                {
                    try
                    {
                        // Sample runs on the thread pool. The await resumes on the UI thread,
                        // where Apply updates bound properties.
                        _vm.Apply(await Task.Run(_sampler.Sample));
                    }
                    catch (Exception ex)
                    {
                        // A failed sample is logged and the loop goes on, so one bad tick does not
                        // stop later updates.
                        DiagLog.Log("sampler", ex.ToString());
                    }
                }
                while (await timer.WaitForNextTickAsync(_stop.Token));
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                // Disposing here, after the loop has ended, means a Sample still running at close
                // finishes before the collectors are released.
                _sampler.Dispose();
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            // Cancelling ends the loop at its next wait. The sort is then written in the same
            // two-word form the constructor parses.
            _stop.Cancel();
            File.WriteAllText(SortFile, $"{_vm.Sort} {_vm.SortDescending}");
            base.OnClosed(e);
        }

        private void OnHeaderClick(object sender, RoutedEventArgs e)
        {
            // Only headers whose Tag is a SortColumn change the sort; any other click in the
            // header row is ignored.
            if (e.OriginalSource is GridViewColumnHeader { Tag: SortColumn column }) _vm.SetSort(column);
        }

        private void OnGlyphClick(object sender, MouseButtonEventArgs e)
        {
            _vm.ToggleExpand((RowVm)((FrameworkElement)sender).DataContext);
            // Marked handled so the click does not also bubble up to the row.
            e.Handled = true;
        }

        private void OnRowDoubleClick(object sender, MouseButtonEventArgs e)
        {
            _vm.ToggleExpand((RowVm)((FrameworkElement)sender).DataContext);
        }

        private void OnKill(object sender, RoutedEventArgs e)
        {
            if (_vm.KillTarget is not { } target) return;
            try
            {
                // GetProcessById throws if the pid is no longer running. Kill can throw when
                // access is denied. Either way the error is logged and shown to the user.
                using var process = Process.GetProcessById((int)target.Pid);
                process.Kill();
            }
            catch (Exception ex)
            {
                DiagLog.Log("kill", $"{target.ImageName} ({target.Pid}): {ex.Message}");
                MessageBox.Show(this, ex.Message, "Could not end " + target.ImageName,
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
