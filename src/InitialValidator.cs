/*
 * Checks the installed executables and DLLs against a bundled table of expected MD5 hashes and
 * returns the relative paths that differ or are missing. Validate loads the table through
 * LoadHashes and keeps only entries whose extension is in
 * PatcherConstants.InitialValidationExtensions. It then hashes each target and reports progress.
 * An empty or unreadable table returns an empty list, the same result as when every file matches;
 * only the log tells the two apart.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Newtonsoft.Json;

namespace CalbeTra.Core
{
    public sealed class InitialValidator
    {
        private readonly FileLogger _log;

        public InitialValidator(FileLogger log = null)
        {
            _log = log ?? new FileLogger();
        }

        public List<string> Validate(
            string everquestDir,
            IProgress<PatchProgress> progress = null,
            CancellationToken ct = default(CancellationToken))
        {
            var hashes = LoadHashes();
            var mismatched = new List<string>();
            if (hashes.Count == 0)
            {
                _log.Warning("No initial hashes loaded; skipping validation.");
                return mismatched;
            }

            var targets = new List<KeyValuePair<string, string>>();
            // Example: with entries for game.exe, a.dll and notes.txt, and an extension list
            // holding .exe and .dll, two targets are checked and total is 2.
            foreach (var kv in hashes)
            {
                if (IsValidationTarget(kv.Key))
                {
                    targets.Add(kv);
                }
            }

            if (targets.Count == 0)
            {
                _log.Warning("No exe/dll entries in initial hashes; skipping validation.");
                return mismatched;
            }

            _log.Info("Validating " + targets.Count + " executable/DLL files (Verify Game Files).");

            var done = 0;
            var total = targets.Count;
            foreach (var kv in targets)
            {
                ct.ThrowIfCancellationRequested();
                var path = Path.Combine(everquestDir, kv.Key);
                // A missing file counts as mismatched, the same as a wrong hash or a null hash.
                if (!File.Exists(path))
                {
                    mismatched.Add(kv.Key);
                }
                else
                {
                    var actual = Md5Hasher.ComputeFileHash(path);
                    if (actual == null || !string.Equals(actual, kv.Value, StringComparison.OrdinalIgnoreCase))
                    {
                        mismatched.Add(kv.Key);
                    }
                }

                done++;
                if (progress != null)
                {
                    // Percent is based on the number of targets, so after 3 of 12 files it reports
                    // 25.
                    progress.Report(new PatchProgress
                    {
                        Percent = (done * 100.0) / total,
                        Message = "Validating initial game files...",
                    });
                }
            }

            return mismatched;
        }

        private static bool IsValidationTarget(string relativePath)
        {
            foreach (var ext in PatcherConstants.InitialValidationExtensions)
            {
                if (relativePath.EndsWith(ext, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The JSON must be a flat object mapping relative paths to hash strings. A file beside the
        /// executable wins over the embedded copy, and a parse error or a JSON null gives an empty
        /// table.
        /// </summary>
        private Dictionary<string, string> LoadHashes()
        {
            var exeDir = AppDomain.CurrentDomain.BaseDirectory;
            var json = EmbeddedAssets.ReadAllTextWithFileFallback(
                typeof(InitialValidator).Assembly,
                "initial_hashes.json",
                Path.Combine(exeDir, "assets", "initial_hashes.json"),
                Path.Combine(exeDir, "initial_hashes.json"));

            if (string.IsNullOrEmpty(json))
            {
                return new Dictionary<string, string>();
            }

            try
            {
                return JsonConvert.DeserializeObject<Dictionary<string, string>>(json)
                       ?? new Dictionary<string, string>();
            }
            catch (Exception ex)
            {
                _log.Error("Failed to load initial hashes: " + ex.Message);
                return new Dictionary<string, string>();
            }
        }
    }
}
