/*
 * Keeps per-character chat logs under a size cap by cutting oversized ones into numbered segment
 * files and rewriting the active log with only the remainder. SplitLogs first deletes temp files
 * left by an interrupted run. It then gathers active logs from the game folder and its Logs
 * subfolder. For each file over the cap, it starts numbering after the highest segment already on
 * disk. SplitLogFile reads the log with shared access and tries strict UTF-8 first, falling back
 * to code page 1252 when the bytes are not valid UTF-8. It writes segments as it goes, then swaps
 * the leftover tail into the active log through a temp file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace CalbeTra.Core
{
    /// <summary>
    /// Splits eqlog_*_nordero.txt logs that exceed a max size (same naming as Windows patcher):
    /// eqlog_Name_nordero_00001.txt, _00002.txt, tail stays in eqlog_Name_nordero.txt.
    /// </summary>
    public sealed class LogSplitService
    {
        private readonly FileLogger _log;

        public LogSplitService(FileLogger log = null)
        {
            // Without a logger a FileLogger(null) is created, so _log is never null in the methods
            // below.
            _log = log ?? new FileLogger(null);
        }

        public void SplitLogs(string everquestDir, int maxSizeMb = PatcherConstants.MaxSplitSizeMb)
        {
            // A missing game folder makes the whole call a silent no-op.
            if (!Directory.Exists(everquestDir))
                return;
            // Zero or negative sizes fall back to the default cap; a cap of 0 would make every
            // line at least as large as the cap, so each line would get its own segment.
            if (maxSizeMb < 1)
                maxSizeMb = PatcherConstants.MaxSplitSizeMb;
            // The cast to long comes before the multiplications: in int arithmetic 2048 MB would
            // be 2,147,483,648 bytes, one past int.MaxValue. The default 100 MB gives 104,857,600
            // bytes.
            long maxSize = (long)maxSizeMb * 1024 * 1024;

            _log.Info("Checking logs in: " + everquestDir + " (max " + maxSizeMb + " MB)");

            // Leftover .splitting files from a tail swap that never finished are deleted from both
            // folders before any new split starts.
            CleanupSplittingLeftovers(everquestDir);
            CleanupSplittingLeftovers(Path.Combine(everquestDir, "Logs"));

            var activeLogs = new List<string>();
            // Root logs are collected before Logs subfolder logs into the same list, and they are
            // processed in that order.
            CollectActiveLogs(everquestDir, activeLogs);
            CollectActiveLogs(Path.Combine(everquestDir, "Logs"), activeLogs);

            if (activeLogs.Count == 0)
            {
                _log.Info("No active eqlog_*_nordero.txt files found in EQ root or Logs\\.");
                return;
            }

            foreach (var path in activeLogs)
            {
                var fileName = Path.GetFileName(path);
                long size = new FileInfo(path).Length;
                // A file of exactly maxSize bytes is not split; only strictly larger files are.
                if (size <= maxSize)
                {
                    _log.Info("Log file " + fileName + " does not exceed max size. No split required.");
                    continue;
                }

                // Numbering is per folder and per character. For eqlog_Bob_nordero.txt with
                // eqlog_Bob_nordero_00001.txt and _00002.txt beside it, highest is 2 and the first
                // new segment is 00003.
                var characterName = ExtractCharacterName(fileName);
                int highest = GetHighestSplitNumber(Path.GetDirectoryName(path) ?? everquestDir, characterName);
                int startSplit = highest + 1;
                _log.Info("Splitting log file: " + path + ", Size: " + size + " bytes.");
                // SplitLogFile catches and logs its own errors, so one failing log does not stop
                // the loop over the rest.
                SplitLogFile(path, maxSize, startSplit);
            }
        }

        /// <summary>
        /// Deletes only files whose names start with the log prefix and contain
        /// _nordero.txt.splitting, the temp name WriteActiveTail uses. A failed delete is logged as
        /// a warning and the loop goes on.
        /// </summary>
        private void CleanupSplittingLeftovers(string directory)
        {
            if (!Directory.Exists(directory))
                return;
            foreach (var f in Directory.EnumerateFiles(directory, "*.splitting"))
            {
                var n = Path.GetFileName(f);
                if (!n.StartsWith(PatcherConstants.LogPrefix, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (n.IndexOf("_nordero.txt.splitting", StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                try
                {
                    File.Delete(f);
                    _log.Info("Removed leftover split temp: " + f);
                }
                catch (Exception ex)
                {
                    _log.Warning("Could not remove " + f + ": " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Appends paths whose names start with the log prefix and end with _nordero.txt, compared
        /// case-insensitively, skipping numbered segment names. A missing directory adds nothing.
        /// </summary>
        private static void CollectActiveLogs(string directory, List<string> into)
        {
            if (!Directory.Exists(directory))
                return;
            foreach (var path in Directory.EnumerateFiles(directory))
            {
                var fileName = Path.GetFileName(path);
                if (!fileName.StartsWith(PatcherConstants.LogPrefix, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (!fileName.EndsWith("_nordero.txt", StringComparison.OrdinalIgnoreCase))
                    continue;
                if (AlreadySplit.IsMatch(fileName))
                    continue;
                into.Add(path);
            }
        }

        /// <summary>Multi-MB locks need shared read; do not use File.ReadAllLines (IOException: file in use).</summary>
        public void SplitLogFile(string logPath, long maxSizeBytes, int startSplitNumber)
        {
            try
            {
                // A false return means strict decoding met invalid bytes and that attempt's
                // segments were already deleted, so the 1252 pass starts again from the same
                // segment number. Any other exception ends up in the catch below and is only
                // logged, including a tail write that failed all retries.
                if (!TrySplitWithEncoding(logPath, maxSizeBytes, startSplitNumber, Utf8Strict))
                    TrySplitWithEncoding(logPath, maxSizeBytes, startSplitNumber, CodePagesEncodingProvider.Instance.GetEncoding(1252));
            }
            catch (Exception ex)
            {
                _log.Error("Failed to split log file " + logPath + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Streams the log line by line and packs whole lines into segments whose byte count,
        /// measured in the write encoding, stays below maxSizeBytes. It returns false only when
        /// strict decoding hits invalid bytes.
        /// </summary>
        private bool TrySplitWithEncoding(string logPath, long maxSizeBytes, int startSplitNumber, Encoding encoding)
        {
            string baseName = Path.Combine(Path.GetDirectoryName(logPath) ?? ".",
                Path.GetFileNameWithoutExtension(logPath));
            string ext = Path.GetExtension(logPath);
            int splitNumber = startSplitNumber;
            // Reading UTF-8 strictly is what detects bad bytes, but output goes through the
            // non-throwing UTF-8 instance. A 1252 read is written back in 1252.
            var writeEncoding = ReferenceEquals(encoding, Utf8Strict) ? Utf8Write : encoding;

            try
            {
                string activeContent;
                using (var fs = OpenLogForRead(logPath))
                using (var reader = new StreamReader(fs, encoding, detectEncodingFromByteOrderMarks: false))
                {
                    var working = new StringBuilder();
                    long workingBytes = 0;
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        // ReadLine drops the line ending, so every line is rewritten ending in a
                        // bare \n, and sizes are counted with that ending included.
                        var lineWithEol = line + "\n";
                        int lineBytes = writeEncoding.GetByteCount(lineWithEol);

                        // A single line at or above the cap fits no segment. The pending buffer is
                        // flushed first to keep order, then the line gets a segment of its own.
                        if (lineBytes >= maxSizeBytes)
                        {
                            if (working.Length > 0)
                            {
                                WriteSegment(baseName, ext, splitNumber++, working.ToString(), writeEncoding);
                                working.Clear();
                                workingBytes = 0;
                            }
                            WriteSegment(baseName, ext, splitNumber++, lineWithEol, writeEncoding);
                            continue;
                        }

                        // Segments stay strictly below the cap. With a 100-byte cap, 60 pending
                        // bytes plus a 40-byte line reach 100, so the 60 bytes are flushed and the
                        // line starts the next segment. The workingBytes > 0 test keeps an empty
                        // buffer from being flushed.
                        if (workingBytes > 0 && workingBytes + lineBytes >= maxSizeBytes)
                        {
                            WriteSegment(baseName, ext, splitNumber++, working.ToString(), writeEncoding);
                            working.Clear();
                            workingBytes = 0;
                        }

                        working.Append(lineWithEol);
                        workingBytes += lineBytes;
                    }
                    // Whatever was not flushed becomes the new active log. It is empty only when
                    // the file had no lines or its last line was oversized and went to its own
                    // segment.
                    activeContent = working.ToString();
                }

                // The tail is written only after the reader has been disposed, so this process no
                // longer holds the log open when it is replaced.
                WriteActiveTail(logPath, activeContent, writeEncoding);
                _log.Info("Wrote tail to active log: " + logPath);
                return true;
            }
            catch (DecoderFallbackException)
            {
                // Segments from startSplitNumber up to the next unused number are removed, so the
                // fallback pass can reuse the same numbers.
                CleanupPartialSegments(baseName, ext, startSplitNumber, splitNumber);
                return false;
            }
        }

        /// <summary>
        /// Deletes segments numbered start through exclusiveEnd - 1, using the same _{D5} name
        /// pattern as WriteSegment. Delete errors are ignored.
        /// </summary>
        private static void CleanupPartialSegments(string baseName, string ext, int start, int exclusiveEnd)
        {
            for (int n = start; n < exclusiveEnd; n++)
            {
                var partPath = string.Format("{0}_{1:D5}{2}", baseName, n, ext);
                try
                {
                    if (File.Exists(partPath))
                        File.Delete(partPath);
                }
                catch { /* best effort */ }
            }
        }

        private static FileStream OpenLogForRead(string logPath)
        {
            // FileShare.ReadWrite lets the open succeed while another process still has the log
            // open for writing.
            return new FileStream(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        }

        /// <summary>
        /// Writes the tail to &lt;log&gt;.splitting, then swaps it in with File.Replace, or with
        /// File.Move if the log no longer exists. An IOException is retried for up to five
        /// attempts, sleeping 100, 200, 300 and 400 ms and deleting the temp file between them. The
        /// fifth failure, and any other exception type, propagates to SplitLogFile.
        /// </summary>
        private void WriteActiveTail(string logPath, string content, Encoding encoding)
        {
            var temp = Path.Combine(Path.GetDirectoryName(logPath) ?? ".",
                Path.GetFileName(logPath) + ".splitting");

            for (int attempt = 1; attempt <= 5; attempt++)
            {
                try
                {
                    File.WriteAllText(temp, content, encoding);
                    if (File.Exists(logPath))
                        File.Replace(temp, logPath, destinationBackupFileName: null);
                    else
                        File.Move(temp, logPath);
                    return;
                }
                catch (IOException ex) when (attempt < 5)
                {
                    _log.Warning("Retrying active log write (" + attempt + "/" + 5 + "): " + ex.Message);
                    Thread.Sleep(100 * attempt);
                    try { if (File.Exists(temp)) File.Delete(temp); } catch { /* best effort */ }
                }
            }
        }

        private void WriteSegment(string baseName, string ext, int number, string content, Encoding encoding)
        {
            // Empty content writes nothing, so no zero-byte segment file is created.
            if (string.IsNullOrEmpty(content))
                return;
            // Base eqlog_Bob_nordero, number 3 and extension .txt give
            // eqlog_Bob_nordero_00003.txt.
            var path = string.Format("{0}_{1:D5}{2}", baseName, number, ext);
            File.WriteAllText(path, content, encoding);
            _log.Info("Created split log file: " + path);
        }

        /// <summary>
        /// Strips the prefix and the _nordero.txt suffix where present: eqlog_Bob_nordero.txt gives
        /// Bob. A name lacking either part keeps that part.
        /// </summary>
        internal static string ExtractCharacterName(string logFileName)
        {
            var name = logFileName;
            if (name.StartsWith(PatcherConstants.LogPrefix, StringComparison.OrdinalIgnoreCase))
                name = name.Substring(PatcherConstants.LogPrefix.Length);
            if (name.EndsWith("_nordero.txt", StringComparison.OrdinalIgnoreCase))
                name = name.Substring(0, name.Length - "_nordero.txt".Length);
            return name;
        }

        /// <summary>
        /// Returns the largest five-digit number among files named
        /// eqlog_&lt;character&gt;_nordero_NNNNN.txt in the given folder, or 0 if there are none.
        /// The character name is regex-escaped, so its characters match literally.
        /// </summary>
        public static int GetHighestSplitNumber(string everquestDir, string characterName)
        {
            int highest = 0;
            var pattern = new Regex(
                "^" + Regex.Escape(PatcherConstants.LogPrefix) +
                Regex.Escape(characterName) + "_nordero_(\\d{5})\\.txt$",
                RegexOptions.IgnoreCase);

            foreach (var file in Directory.EnumerateFiles(everquestDir))
            {
                var m = pattern.Match(Path.GetFileName(file));
                if (!m.Success)
                    continue;
                int n = int.Parse(m.Groups[1].Value);
                if (n > highest)
                    highest = n;
            }
            return highest;
        }

        private static readonly Regex AlreadySplit = new Regex(
            @"_nordero_\d{5}\.txt$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Strict UTF-8 throws DecoderFallbackException on invalid bytes, which is what triggers
        /// the 1252 fallback. Utf8Write emits no BOM, so segments and the tail start directly with
        /// text.
        /// </summary>
        private static readonly Encoding Utf8Strict = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
        private static readonly Encoding Utf8Write = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: false);
    }
}
