/*
 * Manages the launcher executable itself: it installs a copy under the install root and relaunches
 * from there, creates .lnk shortcuts through the WScript.Shell COM object, and swaps in a newer
 * build described by the manifest's launcher entry. The self-update downloads to a ".new" sibling,
 * renames the running file to ".old", moves the new file into place and starts it.
 * CleanupOldVersion, run on a later start, removes the leftover ".old" file. InstallAndRelaunch
 * and UpdateSelfAsync both return true when they have started another process that the caller
 * should hand over to.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace RalvoVio
{
    /// <summary>
    /// Zarzadza samym launcherem: przy uruchomieniu spoza katalogu instalacji kopiuje siebie
    /// do Config.InstallRoot i uruchamia sie stamtad, tworzy skroty (Pulpit + Menu Start).
    /// Gdy sha256 launchera z manifestu rozni sie od biezacego pliku, wykonuje samoaktualizacje.
    /// </summary>
    internal static class SelfManager
    {
        public static string SelfPath { get { return Path.GetFullPath(System.Reflection.Assembly.GetEntryAssembly().Location); } }
        public static string InstalledPath { get { return Path.Combine(Config.InstallRoot, Config.LauncherExeName); } }
        /// <summary>
        /// Both sides are full paths, compared case-insensitively, as Windows paths are.
        /// </summary>
        public static bool IsInstalledCopy { get { return string.Equals(SelfPath, Path.GetFullPath(InstalledPath), StringComparison.OrdinalIgnoreCase); } }

        /// <summary>True gdy uruchomiono kopie instalacyjna i biezaca sie konczy (caller wychodzi).
        /// Wybuch w trakcie (zablokowany EXE, dysk pelny) = false: log + dalsza
        /// praca w miejscu uruchomienia, zamiast cichego padu launchera.</summary>
        public static bool InstallAndRelaunch(string args)
        {
            if (IsInstalledCopy) return false;
            try
            {
                Directory.CreateDirectory(Config.InstallRoot);
                // The copy happens only when the installed file is missing or its sha256 differs,
                // so relaunching an identical installed copy rewrites nothing.
                if (!File.Exists(InstalledPath) || !string.Equals(Updater.HashFile(InstalledPath), Updater.HashFile(SelfPath), StringComparison.OrdinalIgnoreCase))
                {
                    // An IOException is swallowed when a file already exists at the target, so the
                    // existing installed copy is launched even though it could not be overwritten.
                    try { File.Copy(SelfPath, InstalledPath, true); }
                    catch (IOException) when (File.Exists(InstalledPath))
                    {
                    }
                }
                CreateShortcuts();
                // The original arguments are passed through unchanged. Any exception up to and
                // including this start falls to the catch below, which returns false.
                Process.Start(new ProcessStartInfo(InstalledPath, args) { WorkingDirectory = Config.InstallRoot, UseShellExecute = false });
                return true;
            }
            catch (Exception ex)
            {
                Log.Write("Instalacja nieudana, dzialam z biezacego miejsca: " + ex.Message);
                return false;
            }
        }

        public static void CreateShortcuts()
        {
            string desk = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            string startMenu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), Config.ShortcutName);
            TryShortcut(Path.Combine(desk, Config.ShortcutName + ".lnk"));
            // Any failure here is ignored; the following TryShortcut then fails on its own and
            // logs it.
            try { Directory.CreateDirectory(startMenu); } catch { }
            TryShortcut(Path.Combine(startMenu, Config.ShortcutName + ".lnk"));
        }

        // WScript.Shell przez poznie wiazanie zamiast referencji COM.
        private static void TryShortcut(string lnkPath)
        {
            try
            {
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                // A null type means the ProgID is not registered, and no shortcut is made, without
                // any log entry.
                if (t == null) return;
                object sh = Activator.CreateInstance(t);
                object sc = t.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, sh, new object[] { lnkPath });
                Type st = sc.GetType();
                st.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { InstalledPath });
                st.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { Config.InstallRoot });
                // ",0" selects the first icon embedded in the installed executable.
                st.InvokeMember("IconLocation", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { InstalledPath + ",0" });
                st.InvokeMember("Description", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { Config.ShortcutName });
                st.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, sc, null);
            }
            catch (Exception ex) { Log.Write("Skrot " + lnkPath + ": " + ex.Message); }
        }

        public static void CleanupOldVersion()
        {
            string old = SelfPath + ".old";
            if (!File.Exists(old)) return;
            // Runs in the background for up to 20 attempts, 500 ms apart (about 10 seconds), and
            // stops as soon as the file is gone. Failures in each attempt are swallowed by
            // TryDelete.
            Task.Run(() => { for (int i = 0; i < 20 && File.Exists(old); i++) { Updater.TryDelete(old); Thread.Sleep(500); } });
        }

        /// <summary>Pobiera nowa wersje launchera i restartuje. Zwraca true przy restarcie.</summary>
        public static async Task<bool> UpdateSelfAsync(Updater updater, ManifestFile launcher, CancellationToken ct)
        {
            if (launcher == null || string.IsNullOrEmpty(launcher.Sha256)) return false;
            string self = SelfPath;
            // Nothing to do when the running file already has the manifest hash.
            if (string.Equals(Updater.HashFile(self), launcher.Sha256, StringComparison.OrdinalIgnoreCase)) return false;

            string fresh = self + ".new";
            string old = self + ".old";
            // DownloadFileAsync checks size and sha256 and throws on a mismatch, so the running
            // executable is only renamed after a verified copy exists.
            await updater.DownloadFileAsync(launcher, fresh, ct);
            Updater.TryDelete(old);
            File.Move(self, old);
            try { File.Move(fresh, self); }
            catch { File.Move(old, self); throw; }
            Log.Write("Launcher zaktualizowany do " + launcher.Sha256.Substring(0, 12));

            // Trim drops the trailing space when nothing follows "--updated". "--portable" is
            // forwarded only if it was among this process's own arguments.
            string extra = "--updated " + App.UrlArg + (Array.Exists(Environment.GetCommandLineArgs(), a => a.Equals("--portable", StringComparison.OrdinalIgnoreCase)) ? " --portable" : "");
            Process.Start(new ProcessStartInfo(self, extra.Trim()) { WorkingDirectory = Path.GetDirectoryName(self), UseShellExecute = false });
            return true;
        }
    }
}
