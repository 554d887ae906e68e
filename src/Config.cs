/*
 * Holds launcher-wide settings: the update address, which App overwrites from a valid --url= at
 * startup, the window and shortcut titles, and file locations under the user's local application
 * data folder.
 */
using System;
using System.IO;

namespace RalvoVio
{
    internal static class Config
    {
        // neutralna domyslna URL; realny adres podaje updater przez --url
        public static string UpdateUrl = "https://launcher-updates.example/updates/";
        public const string LauncherExeName = "RalvoVio.exe";

        public const string Title = "Melrinia OTS";
        public const string ShortcutName = "Melrinia OTS";

        /// <summary>
        /// GameDir, StateFile, SettingsFile and LogFile all derive from InstallRoot, so changing it
        /// moves them together.
        /// </summary>
        public static readonly string InstallRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Melrinia");
        public static readonly string GameDir = Path.Combine(InstallRoot, "game");
        public static readonly string StateFile = Path.Combine(InstallRoot, "state.json");
        public static readonly string SettingsFile = Path.Combine(InstallRoot, "settings.json");
        public static readonly string LogFile = Path.Combine(InstallRoot, "launcher.log");

        public static readonly string RoamingAppData =
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
    }
}
