/*
 * Holds the fixed names, sizes, defaults and server locations shared across the patcher. Most are
 * compile-time constants, plus a few read-only collections for exempt files, seasonal files,
 * download bases and seasonal date ranges.
 */
using System;
using System.Collections.Generic;

namespace CalbeTra.Core
{
    /// <summary>Shared constants.</summary>
    public static class PatcherConstants
    {
        public const string CurrentVersion = "2.0.0";
        public const string WindowsEqPath = @"C:\Program Files (x86)\Steam\steamapps\common\EverQuest";
        public const string PatcherTitle = "CalbeTra";
        public const string ExeFile = "eqgame.exe";
        public const string PatchmeArg = "patchme";
        public const string IniSuffix = "_nordero.ini";
        public const int ChunkSize = 4096;
        /// <summary>
        /// Sizes ending in Mb are megabytes; RunAsync quotes this minimum when the disk check
        /// fails.
        /// </summary>
        public const int MinFreeSpaceMb = 100;
        /// <summary>
        /// Megabytes; SplitLogs falls back to this cap for sizes below 1 and converts it to bytes
        /// itself.
        /// </summary>
        public const int MaxSplitSizeMb = 100;
        public const string TempFilePrefix = "temp_";
        public const string LogFileName = "patcher.log";
        /// <summary>
        /// Every log name the splitter collects, numbers or cleans up must begin with this prefix,
        /// compared case-insensitively.
        /// </summary>
        public const string LogPrefix = "eqlog_";
        public const string LogExtension = ".txt";
        public const string DefaultEqemuLoginHost = "login.eqemulator.net:5999";
        public const string DefaultNorderoLoginHost = "203.0.113.24:5999";
        public const string SoundTrue = "TRUE";
        public const string SoundFalse = "FALSE";
        public const int MinCharNameLength = 4;
        // Match only plain ASCII letters and dashes.
        public const string ValidCharNameRegex = "^[A-Za-z-]+$";
        public const string SettingsFilename = "settings.json";
        /// <summary>
        /// These Default values through DefaultAutoSplit are int flags where 1 means on and 0 off,
        /// matching tests such as AutoSplit == 1 in the engine.
        /// </summary>
        public const int DefaultRunAfterPatch = 1;
        public const int DefaultRepatchAll = 0;
        public const int DefaultUpdateMaps = 0;
        public const int DefaultFirstUse = 0;
        public const int DefaultEnableSound = 1;
        public const int DefaultUseEqemu = 0;
        public const int DefaultAutoSplit = 1;
        /// <summary>
        /// Megabytes; the engine uses this when the saved LogSplitSize is zero or less.
        /// </summary>
        public const int DefaultLogSplitSize = 100;
        public const int DefaultJsonIndent = 4;
        public const string CsvFilename = "nordero_filelist.csv";
        public const string ArcFilename = "nordero_archive.csv";
        public const string PatchDownloadUrlHttps = "https://update.nordero.example/";
        public const string PatchDownloadUrlHttp = "http://update.nordero.example/";
        public const string PatchDownloadUrl = PatchDownloadUrlHttps;
        /// <summary>
        /// Lookups ignore case, so both names match in any casing.
        /// </summary>
        public static readonly HashSet<string> ExemptFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "eqclient.ini",
            "eqhost.txt",
        };
        public static readonly string[] InitialValidationExtensions = { ".exe", ".dll" };
        public static readonly string[] SeasonalFiles =
        {
            "clz.emt",
            "clz.eqg",
            "clz.zon",
            "clz_EnvironmentEmitters.txt",
        };
        /// <summary>Downloaded only when missing or on Repatch All.</summary>
        public static readonly string[] PatchOnFirstUseOrRepatch =
        {
            "eqlsUIConfig.ini",
        };
        /// <summary>Tried in order (HTTPS first).</summary>
        public static readonly string[] PatchDownloadUrls =
        {
            PatchDownloadUrlHttps,
            PatchDownloadUrlHttp,
        };
        public const string PatcherExeFilename = "calbetra.exe";
        public const string VersionFilename = "version.txt";
        /// <summary>
        /// Keys ignore case. Each value is a list of (month, day) tuples with an even count. The
        /// september list has four tuples, leaving out the October span that the halloween key
        /// covers.
        /// </summary>
        public static readonly Dictionary<string, (int month, int day)[]> SeasonRanges =
            new Dictionary<string, (int month, int day)[]>(StringComparer.OrdinalIgnoreCase)
            {
                ["march"] = new[] { (3, 21), (6, 20) },
                ["june"] = new[] { (6, 21), (9, 20) },
                ["september"] = new[] { (9, 21), (9, 30), (11, 1), (11, 30) },
                ["halloween"] = new[] { (10, 1), (10, 31) },
                ["december"] = new[] { (12, 1), (12, 31) },
                ["january"] = new[] { (1, 1), (3, 20) },
            };
        /// <summary>
        /// These four URLs are concatenated at compile time from the HTTPS base, so none of them
        /// uses the HTTP fallback.
        /// </summary>
        public const string CsvUrl = PatchDownloadUrlHttps + CsvFilename;
        public const string VersionUrl = PatchDownloadUrlHttps + VersionFilename;
        public const string PatcherExeUrl = PatchDownloadUrlHttps + PatcherExeFilename;
        public const string ArcUrl = PatchDownloadUrlHttps + ArcFilename;
        public const int DownloadTimeoutSeconds = 120;
        public const int DownloadWorkerCount = 3;
        public const int DownloadRetryCount = 3;
    }
}
