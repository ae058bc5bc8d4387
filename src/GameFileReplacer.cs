/*
 * Moves downloaded files from a staging folder into the game directory, keeping each file's path
 * relative to the staging root. ReplaceAll walks the staging tree and passes each file to
 * ReplaceFileSafely. That method moves the file beside its target under a .patching name and then
 * swaps it in. Failures are collected per file in ReplaceResult, and the run does not stop.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace CalbeTra.Core
{
    public sealed class ReplaceResult
    {
        public bool AllSucceeded { get; set; }
        public int ReplacedCount { get; set; }
        public List<string> FailedPaths { get; } = new List<string>();
    }

    public sealed class GameFileReplacer
    {
        private readonly FileLogger _log;

        public GameFileReplacer(FileLogger log = null)
        {
            _log = log ?? new FileLogger();
        }

        public ReplaceResult ReplaceAll(string everquestDir, string stagingDir)
        {
            // AllSucceeded starts true, so an absent or empty staging folder reports success with
            // zero files replaced.
            var result = new ReplaceResult { AllSucceeded = true };
            if (string.IsNullOrEmpty(stagingDir) || !Directory.Exists(stagingDir))
            {
                return result;
            }

            foreach (var src in Directory.EnumerateFiles(stagingDir, "*", SearchOption.AllDirectories))
            {
                // Files still named .tmp or .patching are skipped and are not counted as failures.
                if (src.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase) ||
                    src.EndsWith(".patching", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                try
                {
                    // The relative path is made by cutting off the staging prefix, which requires
                    // the enumerated paths to start with stagingDir exactly as it was passed in.
                    var relative = src.Substring(stagingDir.Length).TrimStart(
                        Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    if (!PathSafety.IsSafeRelativePath(relative))
                    {
                        _log.Error("Rejected unsafe staging path: " + relative);
                        result.AllSucceeded = false;
                        result.FailedPaths.Add(relative);
                        continue;
                    }

                    var dest = Path.Combine(everquestDir, relative);
                    ReplaceFileSafely(src, dest);
                    result.ReplacedCount++;
                    _log.Info("Replaced " + dest);
                }
                catch (Exception ex)
                {
                    result.AllSucceeded = false;
                    // The relative path is recomputed for the report; if even that throws, the
                    // full staging path is recorded instead.
                    var failedRelative = src;
                    try
                    {
                        failedRelative = src.Substring(stagingDir.Length).TrimStart(
                            Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    }
                    catch
                    {
                    }

                    result.FailedPaths.Add(failedRelative);
                    _log.Error("Failed to replace " + src + ": " + ex.Message);
                }
            }

            return result;
        }

        internal static void ReplaceFileSafely(string sourcePath, string destPath)
        {
            var dir = Path.GetDirectoryName(destPath) ?? ".";
            Directory.CreateDirectory(dir);

            // The temp file sits in the destination's own folder, so the final step is a rename or
            // replace within one directory.
            var tempDest = Path.Combine(dir, Path.GetFileName(destPath) + ".patching");
            try
            {
                if (File.Exists(tempDest))
                {
                    File.Delete(tempDest);
                }

                try
                {
                    // If the move throws an IOException, the file is copied and the source deleted
                    // instead; either way the staging copy is gone afterwards.
                    File.Move(sourcePath, tempDest);
                }
                catch (IOException)
                {
                    File.Copy(sourcePath, tempDest, true);
                    File.Delete(sourcePath);
                }

                if (!File.Exists(destPath))
                {
                    File.Move(tempDest, destPath);
                    return;
                }

                // With no backup path, File.Replace overwrites the existing target with the temp
                // file. On any error, the leftover temp is removed and the exception goes on to
                // ReplaceAll, which records the failed path.
                File.Replace(tempDest, destPath, null);
            }
            catch
            {
                try
                {
                    if (File.Exists(tempDest))
                    {
                        File.Delete(tempDest);
                    }
                }
                catch
                {
                }

                throw;
            }
        }
    }
}
