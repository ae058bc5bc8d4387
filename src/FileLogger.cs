/*
 * Appends one timestamped line per call to the patcher log, as time - LEVEL - message. A lock held
 * per instance keeps that instance's concurrent writes from interleaving, and write failures are
 * swallowed so that logging never throws.
 */
using System;
using System.IO;

namespace CalbeTra.Core
{
    public sealed class FileLogger
    {
        private readonly object _sync = new object();
        private readonly string _logPath;

        public FileLogger(string logPath = null)
        {
            // Defaults to the shared log path. The config folder is created here so that the first
            // append has a directory to write to.
            _logPath = logPath ?? AppPaths.LogPath;
            AppPaths.EnsureConfigDir();
        }

        public void Info(string message)
        {
            Write("INFO", message);
        }

        public void Warning(string message)
        {
            Write("WARN", message);
        }

        public void Error(string message)
        {
            Write("ERROR", message);
        }

        public void Debug(string message)
        {
            Write("DEBUG", message);
        }

        private void Write(string level, string message)
        {
            var line = string.Format("{0:yyyy-MM-dd HH:mm:ss} - {1} - {2}", DateTime.Now, level, message);
            lock (_sync)
            {
                try
                {
                    File.AppendAllText(_logPath, line + Environment.NewLine);
                }
                catch
                {
                    // Logging must not take down the patcher.
                }
            }
        }
    }
}
