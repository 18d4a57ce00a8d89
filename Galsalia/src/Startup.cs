using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;

[assembly: InternalsVisibleTo("Galsalia.Tests")]
namespace CalraDex {
    static class Program {
        [STAThread]
        static void Main(string[] args) {
            RuntimeSupport.EnableModernPaths();
            // The connector and the elevated worker run before any UI setup: stdout carries only
            // protocol messages, and the worker reports through its exit code alone.
            if (CustomerInboxBridge.Handle(args)) return;
            if (ProgramFilesDeployment.HandleWorker(args)) return;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try {
                if (args.Length == 2 && args[0] == "--apply-update") {
                    string launch;
                    using (var window = new UpdateProgressWindow(args[1])) { Hold(() => Application.Run(window)); launch = window.LaunchPath; }
                    UpdateProgressWindow.StartAndMonitor(launch);
                    return;
                }
                if (args.Length > 0 && args[0] == "--app") {
                    if (args.Length == 3 && args[1] == "--wait-for-pid") {
                        int waitPid;
                        if (!int.TryParse(args[2], out waitPid)) throw new Exception("启动参数不正确。");
                        try { using (var process = Process.GetProcessById(waitPid)) process.WaitForExit(15000); } catch (ArgumentException) { }
                    } else if (args.Length != 1) throw new Exception("启动参数不正确。");
                    // The app works in the root its installation record names (a per-user install is not under Program Files), so
                    // a skill installed or repaired from the product center checks and uses the installed program files there.
                    InstallationRecord installed = WindowsIntegration.ReadRecord(); if (installed != null) Engine.SelectProgramRoot(installed.AppRoot);
                    Hold(() => Application.Run(new MainWindow(true)));
                    return;
                }
                if (args.Length != 0) throw new Exception("启动参数不正确。");
                Hold(() => Application.Run(new InstallerWindow()));
            } catch (Exception ex) { MessageBox.Show(ex.Message, "Galsalia", MessageBoxButtons.OK, MessageBoxIcon.Information); Environment.ExitCode = 1; }
        }

        /// <summary>
        /// The window modes hold the installation mutex, so Uninstall refuses while they run. A
        /// second window of the app still opens: only Uninstall needs the mutex to be free.
        /// </summary>
        static void Hold(Action run) {
            using (var mutex = new Mutex(false, InstallationPaths.MutexName)) {
                bool acquired;
                try { acquired = mutex.WaitOne(0); } catch (AbandonedMutexException) { acquired = true; }
                try { run(); } finally { if (acquired) mutex.ReleaseMutex(); }
            }
        }
    }
}
