/*
 * Compares the game directory against the downloaded file list to find which files need
 * downloading. Check reads the whole CSV of path and MD5 hash, then counts the rows it will check
 * so that progress percentages are exact. It then sorts each row into skipped, missing, changed or
 * verified. Missing and changed paths are recorded with their expected hashes for the download
 * step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace CalbeTra.Core
{
    public sealed class FileStatusResult
    {
        public List<string> MissingFiles { get; } = new List<string>();
        public List<string> ChangedFiles { get; } = new List<string>();
        /// <summary>
        /// Keyed by relative path ignoring case, so a path listed twice keeps the hash from its
        /// later row.
        /// </summary>
        public Dictionary<string, string> ExpectedHashes { get; } =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public int VerifiedCount { get; set; }
        public int SkippedCount { get; set; }
    }

    public sealed class FileStatusChecker
    {
        private readonly FileLogger _log;

        public FileStatusChecker(FileLogger log = null)
        {
            _log = log ?? new FileLogger();
        }

        public FileStatusResult Check(
            string everquestDir,
            PatcherSettings settings,
            string csvPath = null,
            IProgress<PatchProgress> progress = null,
            CancellationToken ct = default(CancellationToken))
        {
            csvPath = csvPath ?? AppPaths.LocalCsvPath;
            var result = new FileStatusResult();

            var specialFiles = new HashSet<string>(
                PatcherConstants.PatchOnFirstUseOrRepatch,
                StringComparer.OrdinalIgnoreCase);

            var rows = new List<Tuple<string, string>>();
            // A missing or unreadable CSV throws out of Check, while a malformed row makes it
            // return null, so callers must handle both outcomes.
            using (var reader = new StreamReader(csvPath))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    ct.ThrowIfCancellationRequested();
                    if (string.IsNullOrWhiteSpace(line))
                    {
                        continue;
                    }

                    var parts = SplitCsvRow(line);
                    if (parts.Length < 2 || string.IsNullOrWhiteSpace(parts[0]))
                    {
                        _log.Error("Malformed CSV row: " + line);
                        return null;
                    }

                    // Hashes are upper-cased here once, though the later comparison ignores case
                    // anyway.
                    rows.Add(Tuple.Create(parts[0].Trim(), parts[1].Trim().ToUpperInvariant()));
                }
            }

            // The first pass applies the same filters as the second pass, so that the last checked
            // row reports exactly 100 percent. Rows that PathSafety.IsSafeRelativePath rejects are
            // logged only in this pass.
            var totalToCheck = 0;
            foreach (var row in rows)
            {
                if (!PathSafety.IsSafeRelativePath(row.Item1))
                {
                    _log.Error("Rejected unsafe manifest path: " + row.Item1);
                    continue;
                }

                if (ShouldSkip(row.Item1, settings, specialFiles))
                {
                    continue;
                }

                totalToCheck++;
            }

            var checkedCount = 0;
            foreach (var row in rows)
            {
                ct.ThrowIfCancellationRequested();
                if (!PathSafety.IsSafeRelativePath(row.Item1))
                {
                    result.SkippedCount++;
                    continue;
                }

                if (ShouldSkip(row.Item1, settings, specialFiles))
                {
                    result.SkippedCount++;
                    continue;
                }

                // Exempt files are still reported missing when absent; only their contents go
                // unchecked once they exist.
                var fullPath = Path.GetFullPath(Path.Combine(everquestDir, row.Item1));
                if (!File.Exists(fullPath))
                {
                    result.MissingFiles.Add(row.Item1);
                    result.ExpectedHashes[row.Item1] = row.Item2;
                }
                else if (IsExempt(row.Item1))
                {
                    result.SkippedCount++;
                }
                else
                {
                    // A null result from Md5Hasher.ComputeFileHash is counted as a changed file,
                    // the same as a hash mismatch.
                    var actual = Md5Hasher.ComputeFileHash(fullPath);
                    if (actual == null || !string.Equals(actual, row.Item2, StringComparison.OrdinalIgnoreCase))
                    {
                        result.ChangedFiles.Add(row.Item1);
                        result.ExpectedHashes[row.Item1] = row.Item2;
                    }
                    else
                    {
                        result.VerifiedCount++;
                    }
                }

                checkedCount++;
                if (totalToCheck > 0 && progress != null)
                {
                    // Example: with 200 rows to check, the 50th checked row reports 25 percent.
                    // Rows skipped in this loop do not advance checkedCount.
                    progress.Report(new PatchProgress
                    {
                        Percent = (checkedCount * 100.0) / totalToCheck,
                        Message = "Checking files...",
                    });
                }
            }

            return result;
        }

        /// <summary>
        /// Files on PatcherConstants.PatchOnFirstUseOrRepatch are always skipped here. The maps
        /// rule is a substring match anywhere in the path, ignoring case, so with ShouldUpdateMaps
        /// off, both maps/zone.txt and Maps/extra/x.txt are skipped.
        /// </summary>
        private static bool ShouldSkip(
            string relativePath,
            PatcherSettings settings,
            HashSet<string> special)
        {
            if (special.Contains(relativePath))
            {
                return true;
            }

            if (relativePath.IndexOf("maps", StringComparison.OrdinalIgnoreCase) >= 0 &&
                !settings.ShouldUpdateMaps)
            {
                return true;
            }

            return false;
        }

        private static bool IsExempt(string relativePath)
        {
            // Only the file name is compared, so a name listed as exempt is exempt in every
            // folder.
            var fileName = Path.GetFileName(relativePath);
            return PatcherConstants.ExemptFiles.Contains(fileName);
        }

        internal static string[] SplitCsvRow(string line)
        {
            // Splits on the first two commas only. Example: "a/b.txt,ABC123,extra" gives [a/b.txt,
            // ABC123]. A line with no comma gives one element, which Check treats as malformed.
            var comma = line.IndexOf(',');
            if (comma < 0)
            {
                return new[] { line };
            }

            var path = line.Substring(0, comma);
            var rest = line.Substring(comma + 1);
            var comma2 = rest.IndexOf(',');
            var hash = comma2 < 0 ? rest : rest.Substring(0, comma2);
            return new[] { path, hash };
        }
    }
}
