/*
 * Builds every path the patcher keeps under a CalbeTra folder in the user's roaming
 * application-data directory: settings, log, downloaded file list and staging area. Each property
 * recomputes its path on every read. EnsureConfigDir must run before anything writes there;
 * NewStagingDir and the FileLogger constructor call it themselves.
 */
using System;
using System.IO;

namespace CalbeTra.Core
{
    public static class AppPaths
    {
        public static string ConfigDir
        {
            get
            {
                // Every other path in this class is nested under this folder, which is built from
                // the ApplicationData folder of the user running the process.
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "CalbeTra");
            }
        }

        public static string SettingsPath
        {
            get { return Path.Combine(ConfigDir, PatcherConstants.SettingsFilename); }
        }

        public static string LogPath
        {
            get { return Path.Combine(ConfigDir, PatcherConstants.LogFileName); }
        }

        public static string StagingRoot
        {
            get { return Path.Combine(ConfigDir, "staging"); }
        }

        /// <summary>Alias for the per-session staging parent directory.</summary>
        public static string StagingDir
        {
            get { return StagingRoot; }
        }

        public static string LocalCsvPath
        {
            get { return Path.Combine(ConfigDir, PatcherConstants.CsvFilename); }
        }

        public static void EnsureConfigDir()
        {
            Directory.CreateDirectory(ConfigDir);
        }

        /// <summary>Creates a unique staging directory under the staging root.</summary>
        public static string NewStagingDir()
        {
            EnsureConfigDir();
            // The GUID in format N is 32 hex digits with no dashes, so each call gets its own
            // folder. CreateDirectory also creates the staging root when it is missing.
            var path = Path.Combine(StagingRoot, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// Best-effort recursive delete. A null, empty or absent path returns at once, and a
        /// failure is logged only when a logger is given; it is never thrown.
        /// </summary>
        public static void TryDeleteDirectory(string path, FileLogger log = null)
        {
            if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
            {
                return;
            }

            try
            {
                Directory.Delete(path, true);
            }
            catch (Exception ex)
            {
                if (log != null)
                {
                    log.Error("Failed to clean staging: " + ex.Message);
                }
            }
        }
    }
}
