using System;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;

namespace RalvoVio
{
    /// <summary>
    /// The fields are read from another thread; only Downloading, Status and FileName are volatile,
    /// so the long counters may be read while they change.
    /// </summary>
    internal sealed class ProgressState
    {
        public long FileDone, FileTotal, TotalDone, TotalTotal;
        public int FilesDone, FilesCount;
        public volatile bool Downloading;
        public volatile string Status = "", FileName = "";
    }

    /// <summary>
    /// The message is meant for the user, and inner holds the underlying error when there is one.
    /// </summary>
    internal sealed class UpdaterException : Exception
    {
        public UpdaterException(string message, Exception inner = null) : base(message, inner) { }
    }
}
