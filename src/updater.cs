/*
 * Fetches the manifest and news over HTTP from Config.UpdateUrl and brings local game and appdata
 * files in line with the manifest. UpdateAsync loads LocalState, runs SyncAsync and saves the
 * state even when the sync fails. SyncAsync hashes local files (using the cache when it can),
 * downloads each differing file through DownloadFileAsync, deletes unlisted files under cleanDirs
 * and prunes the cache. The shared Progress object is updated throughout. Failures are rethrown as
 * UpdaterException with user-facing messages, except when cancellation was requested, in which
 * case the original exception propagates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace RalvoVio
{
    internal sealed class ProgressState
    {
        /// <summary>
        /// FileDone/FileTotal cover the current file, and TotalDone/TotalTotal cover the whole
        /// batch. All are counted in uncompressed bytes.
        /// </summary>
        public long FileDone, FileTotal, TotalDone, TotalTotal;
        public int FilesDone, FilesCount;
        public volatile bool Downloading;
        public volatile string Status = "", FileName = "";
    }

    internal sealed class UpdaterException : Exception
    {
        public UpdaterException(string message, Exception inner = null) : base(message, inner) { }
    }

    /// <summary>
    /// Reads the manifest and news from Config.UpdateUrl and brings the game files and appdata
    /// in line with the manifest.
    /// </summary>
    internal sealed class Updater
    {
        /// <summary>
        /// One static client is shared by every Updater instance and every request.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient();

        public ProgressState Progress { get; } = new ProgressState();

        public async Task<Manifest> GetManifestAsync(CancellationToken ct)
        {
            Progress.Status = "Sprawdzanie aktualizacji...";
            try
            {
                Manifest m = Json.Parse<Manifest>(await GetBytesAsync("manifest.json", ct));
                // brak listy w manifescie = lista pusta
                m.Files = m.Files ?? new List<ManifestFile>();
                m.AppData = m.AppData ?? new List<ManifestFile>();
                m.CleanDirs = m.CleanDirs ?? new List<string>();
                m.Links = m.Links ?? new List<LinkItem>();
                return m;
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                // The filter lets exceptions raised after cancellation, such as
                // OperationCanceledException, escape unwrapped so callers can treat them as a
                // cancel.
                throw new UpdaterException("Nie udało się pobrać listy plików z serwera aktualizacji.", ex);
            }
        }

        public async Task<NewsFile> GetNewsAsync(CancellationToken ct)
        {
            try { return Json.Parse<NewsFile>(await GetBytesAsync("news.json", ct)); }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                throw new UpdaterException("Nie udało się pobrać aktualności.", ex);
            }
        }

        private static async Task<byte[]> GetBytesAsync(string name, CancellationToken ct)
        {
            // The name is appended directly to UpdateUrl, so the URL needs its trailing slash for
            // the file to resolve under it.
            using (HttpResponseMessage resp = await Http.GetAsync(Config.UpdateUrl + name, ct))
            {
                // A non-success status throws HttpRequestException, which the public callers wrap.
                resp.EnsureSuccessStatusCode();
                return await resp.Content.ReadAsByteArrayAsync();
            }
        }

        public async Task UpdateAsync(Manifest manifest, bool repair, CancellationToken ct)
        {
            // A missing or unparsable state file gives a fresh state, so every existing file is
            // hashed on this run.
            LocalState state = Json.Load<LocalState>(Config.StateFile) ?? new LocalState();
            state.Files = state.Files ?? new Dictionary<string, CachedHash>();
            state.AppData = state.AppData ?? new Dictionary<string, string>();
            try
            {
                try { await SyncAsync(manifest, state, repair, ct); }
                // stan zapisywany takze po bledzie, zeby pobrane pliki nie byly hashowane ponownie
                finally { Json.Save(Config.StateFile, state); }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // Only disk errors are wrapped here, including one thrown by the save in finally.
                // UpdaterException and cancellation from the sync pass through unchanged.
                throw new UpdaterException("Nie udało się odczytać lub zapisać plików gry na dysku.", ex);
            }
        }

        private async Task SyncAsync(Manifest manifest, LocalState state, bool repair, CancellationToken ct)
        {
            Progress.Status = "Sprawdzanie plików...";
            var todo = new List<(ManifestFile File, string Dest, bool AppData)>();
            foreach (ManifestFile f in manifest.Files)
            {
                ct.ThrowIfCancellationRequested();
                Progress.FileName = f.Path;
                string dest = Path.Combine(Config.GameDir, f.Path);
                // LocalHash returns null for a missing file, which never equals a manifest hash,
                // so missing files are always queued.
                if (!Same(LocalHash(state, f.Path, dest, repair), f.Sha256))
                    todo.Add((f, dest, false));
            }
            // A null appdataDir makes the appdata files land directly under the roaming folder.
            string appDir = Path.Combine(Config.RoamingAppData, manifest.AppDataDir ?? "");
            foreach (ManifestFile f in manifest.AppData)
            {
                string dest = Path.Combine(appDir, f.Path);
                string deployed;
                // deployed stays null for a path never deployed, which forces the download.
                state.AppData.TryGetValue(f.Path, out deployed);
                // plik zmieniony przez gracza zostaje, dopoki manifest nie zmieni sha256 (albo naprawa)
                if (!File.Exists(dest) || !Same(deployed, f.Sha256) || (repair && !Same(HashFile(dest), f.Sha256)))
                    todo.Add((f, dest, true));
            }

            Progress.FilesCount = todo.Count;
            Progress.FilesDone = 0;
            Progress.TotalDone = 0;
            // The total is taken from manifest sizes, which are uncompressed, matching how
            // DownloadFileAsync counts bytes.
            Progress.TotalTotal = todo.Sum(t => t.File.Size);
            foreach (var t in todo)
            {
                await DownloadFileAsync(t.File, t.Dest, ct);
                if (t.AppData) state.AppData[t.File.Path] = t.File.Sha256;
                else Remember(state, t.File.Path, new FileInfo(t.Dest), t.File.Sha256);
                Progress.FilesDone++;
            }

            // Full paths in a case-insensitive set, so a file found by directory enumeration
            // matches its manifest entry regardless of how the relative path was spelled.
            var listed = new HashSet<string>(manifest.Files.Select(f => Path.GetFullPath(Path.Combine(Config.GameDir, f.Path))),
                StringComparer.OrdinalIgnoreCase);
            foreach (string dir in manifest.CleanDirs)
            {
                string full = Path.Combine(Config.GameDir, dir);
                if (!Directory.Exists(full)) continue;
                // Every file under a clean directory, recursively, that is not a manifest game
                // file is deleted. Delete failures are ignored.
                foreach (string file in Directory.GetFiles(full, "*", SearchOption.AllDirectories))
                    if (!listed.Contains(Path.GetFullPath(file)))
                    {
                        Log.Write("Usuwam zbedny plik " + file);
                        TryDelete(file);
                    }
            }
            // w cache zostaja tylko pliki z manifestu
            var paths = new HashSet<string>(manifest.Files.Select(f => f.Path));
            foreach (string key in state.Files.Keys.Where(k => !paths.Contains(k)).ToList())
                state.Files.Remove(key);

            // Reached only when the whole sync succeeded. After an exception, Version keeps its
            // old value, while the hash cache is still saved.
            state.Version = manifest.Version;
            Progress.Status = "Gra jest aktualna.";
            Log.Write("Aktualizacja " + manifest.Version + " zakonczona, pobrano plikow: " + todo.Count);
        }

        // hash z cache tylko gdy zgadza sie rozmiar i czas modyfikacji, a to nie naprawa
        private static string LocalHash(LocalState state, string key, string path, bool repair)
        {
            FileInfo fi = new FileInfo(path);
            if (!fi.Exists) return null;
            CachedHash c;
            // Repair always rehashes. Otherwise the cached hash is used only when both size and
            // mtime ticks equal the file's current values.
            if (!repair && state.Files.TryGetValue(key, out c) && c != null &&
                c.Size == fi.Length && c.MTime == fi.LastWriteTimeUtc.Ticks)
                return c.Sha256;
            string sha = HashFile(path);
            // Freshly computed hashes are cached at once, so an interrupted run keeps them.
            Remember(state, key, fi, sha);
            return sha;
        }

        private static void Remember(LocalState state, string key, FileInfo fi, string sha)
        {
            state.Files[key] = new CachedHash { Size = fi.Length, MTime = fi.LastWriteTimeUtc.Ticks, Sha256 = sha };
        }

        private static bool Same(string a, string b) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }

        public async Task DownloadFileAsync(ManifestFile file, string dest, CancellationToken ct)
        {
            Progress.FileName = file.Path;
            Progress.Status = "Pobieranie plików...";
            Progress.FileDone = 0;
            Progress.FileTotal = file.Size;
            Progress.Downloading = true;
            try
            {
                string url = Config.UpdateUrl + file.Path + (file.Gz > 0 ? ".gz" : "");
                // ResponseHeadersRead returns as soon as the headers arrive, so the body is
                // streamed to disk instead of being buffered in memory.
                using (HttpResponseMessage resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct))
                {
                    resp.EnsureSuccessStatusCode();
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    using (Stream body = await resp.Content.ReadAsStreamAsync())
                    using (Stream src = file.Gz > 0 ? new GZipStream(body, CompressionMode.Decompress) : body)
                    using (FileStream dst = File.Create(dest))
                    {
                        // postep liczony w bajtach po rozpakowaniu, jak size w manifescie
                        byte[] buf = new byte[81920];
                        int n;
                        while ((n = await src.ReadAsync(buf, 0, buf.Length, ct)) > 0)
                        {
                            await dst.WriteAsync(buf, 0, n, ct);
                            Progress.FileDone += n;
                            Progress.TotalDone += n;
                        }
                    }
                }
                // The check runs after all streams are closed. On a size or hash mismatch the file
                // is deleted and an UpdaterException is thrown, which the catch below lets through
                // unwrapped.
                if (new FileInfo(dest).Length != file.Size || !Same(HashFile(dest), file.Sha256))
                {
                    TryDelete(dest);
                    throw new UpdaterException("Pobrany plik " + file.Path + " jest uszkodzony. Spróbuj ponownie później.");
                }
            }
            catch (Exception ex) when (!(ex is UpdaterException) && !ct.IsCancellationRequested)
            {
                // Network, decompression and disk errors are wrapped with the file's path, unless
                // cancellation was requested.
                throw new UpdaterException("Nie udało się pobrać pliku " + file.Path + ".", ex);
            }
            finally { Progress.Downloading = false; }
        }

        public static string HashFile(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = File.OpenRead(path))
            {
                // Gives 64 lowercase hex characters without dashes. Comparisons elsewhere ignore
                // case anyway.
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
            }
        }

        public static void TryDelete(string path)
        {
            // Every exception is swallowed, so callers learn nothing about whether the delete
            // happened.
            try { File.Delete(path); } catch { }
        }
    }
}
