using System;
using System.IO;

namespace RalvoVio
{
    /// <summary>Appends timestamped lines to Config.LogFile; logging never breaks the launcher.</summary>
    internal static class Log
    {
        private static readonly object Sync = new object();

        public static void Write(string message)
        {
            try
            {
                lock (Sync)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Config.LogFile));
                    File.AppendAllText(Config.LogFile,
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine);
                }
            }
            // blad zapisu logu jest ignorowany
            catch { }
        }
    }
}
