/*
 * Runs the real Updater, settings and log against a throwaway environment. A module initializer
 * points the user data folders at a fresh temp directory before Config is used. A static
 * HttpListener on a free loopback port serves the stubs/updates folder, located by walking up from
 * the test binaries. Each test instance resets the update URL and deletes the install root and app
 * data folder, so every test starts from nothing. Tests call GetManifestAsync then UpdateAsync, as
 * the launcher does, and check files, cached hashes, cleanup, preserved app data, error wrapping,
 * news display, settings defaults and log format.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace RalvoVio
{
    internal static class TestFolders
    {
        // foldery uzytkownika (Config) musza wskazywac na katalog tymczasowy, zanim Config zostanie uzyty
        [ModuleInitializer]
        internal static void Init()
        {
            // A new GUID per run keeps separate runs from sharing files.
            string root = Path.Combine(Path.GetTempPath(), "ralvovio-tests-" + Guid.NewGuid().ToString("N"));
            // On Unix, .NET resolves the local and roaming application data folders from these
            // variables.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "local"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(root, "roaming"));
        }
    }

    /// <summary>Runs the real Updater against stubs/updates served on 127.0.0.1.</summary>
    public class UpdaterTests
    {
        /// <summary>
        /// Static fields initialize in textual order, so Stubs must stay above Url, which serves
        /// it.
        /// </summary>
        private static readonly string Stubs = FindStubs();
        private static readonly string Url = Serve(Stubs);
        private static readonly CancellationToken None = CancellationToken.None;
        private readonly Updater _updater = new Updater();
        private readonly string _appDir = Path.Combine(Config.RoamingAppData, "Melrinia");

        public UpdaterTests()
        {
            // Reset in every constructor because one test changes UpdateUrl.
            Config.UpdateUrl = Url;
            foreach (string dir in new[] { Config.InstallRoot, _appDir })
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }

        private static string FindStubs()
        {
            string dir = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs", "updates"))) dir = Path.GetDirectoryName(dir);
            return Path.Combine(dir, "stubs", "updates");
        }

        private static string Serve(string root)
        {
            // Port 0 lets the OS pick a free port; the probe is stopped only to learn that number
            // for the HttpListener prefix.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var http = new HttpListener();
            http.Prefixes.Add("http://127.0.0.1:" + port + "/");
            http.Start();
            new Thread(() =>
            {
                // Requests are handled one at a time on a background thread, which does not keep
                // the test process alive.
                while (true)
                {
                    HttpListenerContext c = http.GetContext();
                    // For example, "/data/items.txt" maps to stubs/updates/data/items.txt;
                    // anything missing gets a 404.
                    string file = Path.Combine(root, c.Request.Url.AbsolutePath.TrimStart('/'));
                    if (File.Exists(file)) c.Response.OutputStream.Write(File.ReadAllBytes(file));
                    else c.Response.StatusCode = 404;
                    c.Response.Close();
                }
            }) { IsBackground = true }.Start();
            return "http://127.0.0.1:" + port + "/";
        }

        /// <summary>
        /// The same two calls, in the same order, as the launcher's Window_Loaded.
        /// </summary>
        private async Task<Manifest> Update(bool repair = false)
        {
            Manifest m = await _updater.GetManifestAsync(None);
            await _updater.UpdateAsync(m, repair, None);
            return m;
        }

        private static string Game(string path) { return Path.Combine(Config.GameDir, path); }

        [Fact]
        public async Task FreshUpdateInstallsFilesAppDataAndState()
        {
            Manifest m = await Update();
            foreach (ManifestFile f in m.Files)
                if (f.Gz == 0) Assert.Equal(File.ReadAllBytes(Path.Combine(Stubs, f.Path)), File.ReadAllBytes(Game(f.Path)));
            Assert.StartsWith("mapa testowa", File.ReadAllText(Game("data/map.dat")));
            Assert.Equal(1720, new FileInfo(Game("data/map.dat")).Length);
            Assert.Equal(File.ReadAllText(Path.Combine(Stubs, "options.ini")), File.ReadAllText(Path.Combine(_appDir, "options.ini")));
            Assert.Equal("1.0.0", Json.Load<LocalState>(Config.StateFile).Version);
        }

        [Fact]
        public async Task CachedHashIsTrustedUntilRepairOrChange()
        {
            await Update();
            string path = Game("data/items.txt");
            byte[] good = File.ReadAllBytes(path);
            DateTime mtime = File.GetLastWriteTimeUtc(path);
            // Same length and a restored timestamp make the corrupt file look unchanged, so a
            // plain update keeps it and only repair rehashes and restores it.
            File.WriteAllBytes(path, new byte[good.Length]);
            File.SetLastWriteTimeUtc(path, mtime);
            await Update();
            Assert.NotEqual(good, File.ReadAllBytes(path));
            await Update(repair: true);
            Assert.Equal(good, File.ReadAllBytes(path));

            // New text changes size and timestamp, so even a plain update detects the change and
            // restores the file.
            File.WriteAllText(path, "uszkodzony");
            await Update();
            Assert.Equal(good, File.ReadAllBytes(path));
        }

        [Fact]
        public async Task StrayFilesInCleanDirsAreDeleted()
        {
            // Shows that a stray file under data is deleted while a file in the game root
            // survives.
            Directory.CreateDirectory(Game("data/stare"));
            File.WriteAllText(Game("data/stare/zbedny.bin"), "x");
            File.WriteAllText(Game("zapis.txt"), "x");
            await Update();
            Assert.False(File.Exists(Game("data/stare/zbedny.bin")));
            Assert.True(File.Exists(Game("zapis.txt")));
            Assert.True(File.Exists(Game("data/items.txt")));
        }

        [Fact]
        public async Task ChangedAppDataIsKeptUntilManifestChangeOrRepair()
        {
            await Update();
            string ini = Path.Combine(_appDir, "options.ini");
            string original = File.ReadAllText(ini);
            File.WriteAllText(ini, "zmienione przez gracza");
            await Update();
            Assert.Equal("zmienione przez gracza", File.ReadAllText(ini));

            // inny sha256 z ostatniego wdrozenia: manifest zmienil plik od tego czasu
            LocalState state = Json.Load<LocalState>(Config.StateFile);
            // A recorded hash that differs from the manifest's marks the file as changed upstream,
            // so the player's edit is overwritten.
            state.AppData["options.ini"] = "stary";
            Json.Save(Config.StateFile, state);
            await Update();
            Assert.Equal(original, File.ReadAllText(ini));

            File.WriteAllText(ini, "zmienione przez gracza");
            await Update(repair: true);
            Assert.Equal(original, File.ReadAllText(ini));
        }

        [Fact]
        public async Task FailuresReachCallerAsUpdaterException()
        {
            string dest = Path.Combine(Config.InstallRoot, "items.txt");
            // The declared hash does not match the served file, so the download fails and must
            // leave nothing at dest.
            var wrong = new ManifestFile { Path = "data/items.txt", Size = 26, Sha256 = new string('0', 64) };
            await Assert.ThrowsAsync<UpdaterException>(() => _updater.DownloadFileAsync(wrong, dest, None));
            Assert.False(File.Exists(dest));

            // The server answers 404 here, which reaches the caller wrapped, with
            // HttpRequestException as the inner exception.
            var missing = new ManifestFile { Path = "brak.txt", Size = 1, Sha256 = wrong.Sha256 };
            var ex = await Assert.ThrowsAsync<UpdaterException>(() => _updater.DownloadFileAsync(missing, dest, None));
            Assert.IsType<HttpRequestException>(ex.InnerException);
            Assert.False(File.Exists(dest));

            // No manifest is served under data/, so fetching it fails as an UpdaterException.
            Config.UpdateUrl = Url + "data/";
            await Assert.ThrowsAsync<UpdaterException>(() => _updater.GetManifestAsync(None));
        }

        [Fact]
        public async Task NewsAreReadAndShownByDisplayRules()
        {
            List<NewsItem> news = (await _updater.GetNewsAsync(None)).News;
            // Tuples compare all the display properties of one item in a single assertion.
            Assert.Equal(("05.03.2024", "AKTUALIZACJA", "Nowa mapa", "Dodano nową mapę.\nMiłej gry!"),
                (news[0].DisplayDate, news[0].DisplayTag, news[0].DisplayTitle, news[0].DisplayText));
            Assert.Equal(("wkrótce", "Turniej PvP", "Zapisy w grze."),
                (news[1].DisplayDate, news[1].DisplayTitle, news[1].DisplayText));
        }

        [Fact]
        public void SettingsDefaultToCloseOnPlayAndCorruptFileLoadsAsNull()
        {
            Json.Save(Config.SettingsFile, new LauncherSettings { CloseOnPlay = false });
            Assert.False(Json.Load<LauncherSettings>(Config.SettingsFile).CloseOnPlay);

            // A file without closeOnPlay still loads with CloseOnPlay true, so the default
            // survives partial files.
            File.WriteAllText(Config.SettingsFile, "{\"autoPlay\":true}");
            LauncherSettings s = Json.Load<LauncherSettings>(Config.SettingsFile);
            Assert.True(s.AutoPlay);
            Assert.True(s.CloseOnPlay);

            // Truncated JSON loads as null, the case MainWindow covers with its fallback.
            File.WriteAllText(Config.SettingsFile, "{\"autoPlay\":");
            Assert.Null(Json.Load<LauncherSettings>(Config.SettingsFile));
        }

        [Fact]
        public void LogAppendsTimestampedLines()
        {
            Log.Write("pierwsza");
            Log.Write("druga");
            string[] lines = File.ReadAllLines(Config.LogFile);
            // Each line is a timestamp to the second, one space, then the message, in call order.
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d pierwsza$", lines[0]);
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d druga$", lines[1]);
        }
    }
}
