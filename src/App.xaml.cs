/*
 * Starts the launcher by parsing command-line switches, possibly handing off to SelfManager,
 * claiming a single-instance named mutex and then showing MainWindow. A --url= argument overrides
 * Config.UpdateUrl and is kept in UrlArg so it can be passed to InstallAndRelaunch. If another
 * process holds the mutex, that launcher's window is restored and brought forward, or a windowless
 * copy is killed and the mutex is retried. OnExit releases the mutex and ends the process with
 * Environment.Exit.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;

namespace RalvoVio
{
    public partial class App : Application
    {
        public static readonly string Version =
            Assembly.GetExecutingAssembly().GetName().Version.ToString(3);

        internal static bool DevMode;
        internal static bool RepairOnStart;
        internal static string UrlArg = "";

        private Mutex _single;

        protected override void OnStartup(StartupEventArgs e)
        {
            // Registered first so unhandled exceptions on the UI dispatcher are logged and shown,
            // and setting Handled keeps the launcher running.
            DispatcherUnhandledException += (s, ex) =>
            {
                Log.Write("Nieobsluzony wyjatek: " + ex.Exception);
                MessageBox.Show("Wystąpił błąd launchera:\n" + ex.Exception.Message,
                    Config.Title, MessageBoxButton.OK, MessageBoxImage.Error);
                ex.Handled = true;
            };

            // Switches are lowered so they match case-insensitively, while the --url= lookup below
            // uses the raw e.Args so the address keeps its case.
            var args = e.Args.Select(a => a.ToLowerInvariant()).ToArray();
            DevMode = args.Contains("--dev");
            RepairOnStart = args.Contains("--repair");
            bool updated = args.Contains("--updated");
            if (updated) Log.Write("Start po aktualizacji launchera");

            // adres repo przychodzi z autoupdatera jako --url=: zapisujemy
            // do configu i przekazujemy dalej, zeby kolejne uruchomienia
            // tez pytaly wlasciwy adres
            string urlOpt = e.Args.FirstOrDefault(a =>
                a.StartsWith("--url=", StringComparison.OrdinalIgnoreCase));
            if (urlOpt != null &&
                Uri.TryCreate(urlOpt.Substring(6), UriKind.Absolute, out var u) &&
                (u.Scheme == "http" || u.Scheme == "https"))
            {
                Config.UpdateUrl = u.AbsoluteUri.TrimEnd('/') + "/";
                // Wrapped in quotes so the whole option stays one token when passed to
                // InstallAndRelaunch.
                UrlArg = "\"--url=" + Config.UpdateUrl + "\"";
            }

            // With --dev or --portable the install step is skipped, and when InstallAndRelaunch
            // returns true this process shuts down before taking the mutex.
            if (!DevMode && !args.Contains("--portable") &&
                SelfManager.InstallAndRelaunch(UrlArg))
            {
                Shutdown();
                return;
            }

            _single = new Mutex(false, "RalvoVio_SingleInstance");
            bool owned;
            // After --updated the previous launcher may still be exiting, so this waits up to 15
            // s, and otherwise it checks without waiting. An abandoned mutex means its holder
            // died, so ownership is taken.
            try { owned = _single.WaitOne(updated ? 15000 : 0); }
            catch (AbandonedMutexException) { owned = true; }
            if (!owned)
            {
                // Quits when another instance had a window to activate; otherwise windowless
                // copies were killed and the mutex is retried for up to 3 s.
                if (ActivateOrKillOther())
                {
                    Log.Write("Druga instancja - pokazuje okno dzialajacego launchera");
                    Shutdown();
                    return;
                }
                try { owned = _single.WaitOne(3000); }
                catch (AbandonedMutexException) { owned = true; }
            }
            if (!owned)
            {
                Log.Write("Druga instancja - koniec");
                MessageBox.Show("Launcher jest już uruchomiony.", Config.Title,
                    MessageBoxButton.OK, MessageBoxImage.Information);
                Shutdown();
                return;
            }

            // Reached only once this process owns the mutex.
            SelfManager.CleanupOldVersion();
            base.OnStartup(e);
            new MainWindow().Show();
        }

        #region single-instance: aktywacja okna i fallback zamkniecia

        [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        private const int SW_RESTORE = 9;

        // aktywuje okno dzialajacego procesu launchera o tej samej nazwie;
        // proces wiszacy bez okna - ubija, zeby nowy mogl wystartowac
        private static bool ActivateOrKillOther()
        {
            var me = Process.GetCurrentProcess();
            bool activated = false;
            // Matches processes by this process's name and skips itself. Returns true if at least
            // one had a main window, and a failure on one process is logged without stopping the
            // loop.
            foreach (var p in Process.GetProcessesByName(me.ProcessName))
            {
                try
                {
                    if (p.Id == me.Id) continue;
                    if (p.MainWindowHandle != IntPtr.Zero)
                    {
                        ShowWindow(p.MainWindowHandle, SW_RESTORE);
                        SetForegroundWindow(p.MainWindowHandle);
                        activated = true;
                    }
                    else
                    {
                        Log.Write($"Wiszacy proces launchera bez okna (pid {p.Id}) - zamykam");
                        p.Kill();
                        // Waits up to 3 s so the killed process can free the mutex before the
                        // caller retries.
                        p.WaitForExit(3000);
                    }
                }
                catch (Exception ex) { Log.Write("Druga instancja: " + ex.Message); }
                finally { p.Dispose(); }
            }
            return activated;
        }

        #endregion
        #region zamykanie - twardy wyjscie, NIGDY nie wisi
        // OnExit: zwolnij mutex i wyjdz. Nic poza tym - zadnego dispatchera,
        // zadnego czekania na watki. Tylko Environment.Exit zakonczy proces
        // na pewno.

        protected override void OnExit(ExitEventArgs e)
        {
            // ReleaseMutex throws when this thread does not own the mutex, as on the "already
            // running" path, and that exception is ignored.
            try { _single?.ReleaseMutex(); } catch { }
            base.OnExit(e);
            Log.Write("Koniec launchera");
            // Exits with the code WPF recorded, after logging.
            Environment.Exit(e.ApplicationExitCode);
        }

        #endregion
    }
}
