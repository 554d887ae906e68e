/*
 * Data contracts for the JSON handled by the launcher. The server manifest lists game files,
 * appdata files, cleanup directories, the launcher build and links. The news file carries items
 * whose display properties derive a title and body when no title is set. LocalState is persisted
 * between runs and caches file hashes and deployed appdata hashes. LauncherSettings holds two
 * flags, and closeOnPlay defaults to true.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace RalvoVio
{
    [DataContract]
    internal sealed class Manifest
    {
        [DataMember(Name = "format")]   public int Format { get; set; }
        [DataMember(Name = "version")]  public string Version { get; set; }
        [DataMember(Name = "exe")]      public string Exe { get; set; }
        [DataMember(Name = "appdataDir")] public string AppDataDir { get; set; }
        [DataMember(Name = "files")]    public List<ManifestFile> Files { get; set; }
        [DataMember(Name = "appdata")]  public List<ManifestFile> AppData { get; set; }
        [DataMember(Name = "cleanDirs")] public List<string> CleanDirs { get; set; }
        [DataMember(Name = "launcher")] public ManifestFile Launcher { get; set; }
        [DataMember(Name = "links")]    public List<LinkItem> Links { get; set; }
    }

    [DataContract]
    internal sealed class ManifestFile
    {
        /// <summary>
        /// Relative path: the updater combines it with the game or appdata directory on disk, and
        /// appends it to the update URL for the download.
        /// </summary>
        [DataMember(Name = "path")]   public string Path { get; set; }
        [DataMember(Name = "sha256")] public string Sha256 { get; set; }
        /// <summary>
        /// Uncompressed length in bytes. After a download the file on disk must match it exactly,
        /// and progress totals are summed from it.
        /// </summary>
        [DataMember(Name = "size")]   public long Size { get; set; }
        /// <summary>
        /// Only tested for being greater than zero: then the download URL gets ".gz" appended and
        /// the body is decompressed while it is saved.
        /// </summary>
        [DataMember(Name = "gz")]     public long Gz { get; set; }
    }

    [DataContract]
    internal sealed class LinkItem
    {
        [DataMember(Name = "label")] public string Label { get; set; }
        [DataMember(Name = "url")]   public string Url { get; set; }
    }

    [DataContract]
    internal sealed class NewsFile
    {
        [DataMember(Name = "news")] public List<NewsItem> News { get; set; }
    }

    [DataContract]
    internal sealed class NewsItem
    {
        [DataMember(Name = "date")]  public string Date { get; set; }
        [DataMember(Name = "tag")]   public string Tag { get; set; }
        [DataMember(Name = "title")] public string Title { get; set; }
        [DataMember(Name = "text")]  public string Text { get; set; }

        /// <summary>
        /// A missing tag gives an empty string rather than null.
        /// </summary>
        public string DisplayTag { get { return (Tag ?? "").ToUpperInvariant(); } }
        public string DisplayDate
        {
            get
            {
                System.DateTime dt;
                // A value in yyyy-MM-dd form is reformatted to dd.MM.yyyy. Null, or any value in
                // another format, is returned unchanged.
                return System.DateTime.TryParseExact(Date, "yyyy-MM-dd", null,
                        System.Globalization.DateTimeStyles.None, out dt)
                    ? dt.ToString("dd.MM.yyyy") : Date;
            }
        }
        /// <summary>Tytul: pole title, a gdy go brak — pierwsza linia tekstu.</summary>
        public string DisplayTitle
        {
            // Example: Title empty and Text "- New map\r\nDetails" gives "New map". Clean strips
            // the leading dash and space, and the final Trim removes the "\r" left by splitting on
            // '\n'.
            get { return string.IsNullOrWhiteSpace(Title) ? Clean(FirstLine(Text)) : Title; }
        }
        /// <summary>Tresc: cale Text gdy jest pole title, w przeciwnym razie reszta po pierwszej linii.</summary>
        public string DisplayText
        {
            get { return string.IsNullOrWhiteSpace(Title) ? Rest(Text) : Text; }
        }

        private static string FirstLine(string s) { return (s ?? "").Split('\n')[0]; }
        private static string Rest(string s)
        {
            int i = (s ?? "").IndexOf('\n');
            // If s is null, the index is -1, so the null branch is never reached and the result is
            // "". Text without a newline likewise yields "", because the whole text is already
            // used as the title.
            return i >= 0 ? s.Substring(i + 1) : "";
        }
        private static string Clean(string s) { return s.TrimStart('→', '-', ' ', '•').Trim(); }
    }

    /// <summary>Lokalny stan instalacji: wersja na dysku i cache hashow plikow.</summary>
    [DataContract]
    internal sealed class LocalState
    {
        [DataMember(Name = "version")] public string Version { get; set; }
        /// <summary>
        /// Keyed by the manifest path string exactly as written there. An entry is trusted only
        /// while both size and mtime still match the file on disk.
        /// </summary>
        [DataMember(Name = "files")]   public Dictionary<string, CachedHash> Files { get; set; }
        /// <summary>
        /// Maps a manifest path to the sha256 last deployed from the manifest, not to a hash of the
        /// current file, so local edits by the player do not change it.
        /// </summary>
        [DataMember(Name = "appdata")] public Dictionary<string, string> AppData { get; set; }
    }

    [DataContract]
    internal sealed class CachedHash
    {
        [DataMember(Name = "size")]   public long Size { get; set; }
        /// <summary>
        /// LastWriteTimeUtc in ticks, compared for exact equality.
        /// </summary>
        [DataMember(Name = "mtime")]  public long MTime { get; set; }
        [DataMember(Name = "sha256")] public string Sha256 { get; set; }
    }

    [DataContract]
    internal sealed class LauncherSettings
    {
        [DataMember(Name = "autoPlay")]    public bool AutoPlay { get; set; }
        [DataMember(Name = "closeOnPlay")] public bool CloseOnPlay { get; set; } = true;

        // Deserializacja nie wywoluje konstruktora: domyslne true ustawiane tutaj,
        // gdy pola "closeOnPlay" brak w pliku.
        [OnDeserializing]
        private void OnDeserializing(StreamingContext context)
        { CloseOnPlay = true; }
    }
}
