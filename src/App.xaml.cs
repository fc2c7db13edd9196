using System.Windows;
using System.Windows.Threading;
using ProcLens.Core;

namespace ProcLens
{
    public partial class App : Application
    {
        // Left unhandled, so the program still ends; the log is the only place a WinExe can say why.
        private void OnUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            DiagLog.Log("crash", e.Exception.ToString());
        }
    }
}
