/*
 * Runs one full patch pass over a game folder, reporting stages through IProgress and a
 * PatchResult. The constructor builds every helper around one shared logger. RunAsync works in a
 * fixed order: running-client check, disk space, first-use validation, file list download,
 * seasonal files and local config, special files, manifest check, and staged download and
 * replacement. It then reapplies config, archives, saves settings, and finally splits logs and
 * launches the game if asked. Every return and every caught exception passes through the finally
 * block that clears staging.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CalbeTra.Core
{
    /// <summary>Orchestrates the patch run.</summary>
    public sealed class PatchEngine
    {
        private readonly FileLogger _log;
        private readonly SettingsStore _settingsStore;
        private readonly FileListClient _fileList;
        private readonly FileStatusChecker _statusChecker;
        private readonly StagingDownloader _staging;
        private readonly GameFileReplacer _replacer;
        private readonly SeasonService _season;
        private readonly EqConfigWriter _eqConfig;
        private readonly ArchiveService _archive;
        private readonly InitialValidator _validator;
        private readonly LogSplitService _logSplit;
        private readonly Func<bool> _isEqgameRunning;
        private readonly Func<string, string, bool> _confirmWarning;

        public PatchEngine(FileLogger log = null, Func<bool> isEqgameRunning = null, Func<string, string, bool> confirmWarning = null)
        {
            _log = log ?? new FileLogger(null);
            _settingsStore = new SettingsStore(_log);
            _fileList = new FileListClient(_log);
            _statusChecker = new FileStatusChecker(_log);
            _staging = new StagingDownloader(_log);
            _replacer = new GameFileReplacer(_log);
            _season = new SeasonService(_log);
            _eqConfig = new EqConfigWriter(_log);
            // The archive service receives the same FileListClient instance that RunAsync uses to
            // download the list.
            _archive = new ArchiveService(_log, _fileList);
            _validator = new InitialValidator(_log);
            _logSplit = new LogSplitService(_log);
            // Without a delegate, the running-process check falls back to
            // ProcessHelper.IsEqgameRunning.
            _isEqgameRunning = isEqgameRunning ?? ProcessHelper.IsEqgameRunning;
            // Left null when not given; RunAsync then continues past validation warnings without
            // asking.
            _confirmWarning = confirmWarning;
        }

        public async Task<PatchResult> RunAsync(
            string everquestDir,
            PatcherSettings settings,
            bool runAfterPatch,
            IProgress<PatchProgress> progress,
            CancellationToken ct)
        {
            // Local helper so a null progress is tolerated; -1 marks an indeterminate percent.
            void Report(string message, double percent = -1, PatchProgressKind kind = PatchProgressKind.Status) =>
                progress?.Report(new PatchProgress { Message = message, Percent = percent, Kind = kind });

            var result = new PatchResult();
            string finalMessage = null;
            // Declared outside the try so the finally block can pass it to CleanupStaging; it is
            // still null if the run ends before the folder is created.
            string stagingDir = null;

            try
            {
                // The normalized full path is what gets stored as LastDirectory. These setting
                // changes reach disk only if the run gets to the save step.
                everquestDir = Path.GetFullPath(everquestDir);
                settings.LastDirectory = everquestDir;
                settings.RunAfterPatch = runAfterPatch ? 1 : 0;

                // With a client already running, no files are patched. The run either refuses or,
                // when runAfterPatch is on, only rewrites host and sound settings and starts
                // another client.
                if (_isEqgameRunning())
                {
                    if (!runAfterPatch)
                    {
                        Report("Run Client disabled, cannot patch with client open", -1, PatchProgressKind.Error);
                        result.Message = "EverQuest is running";
                        return result;
                    }

                    ApplyLocalEqConfig(everquestDir, settings);

                    Report("EverQuest already running - launching another client...", -1, PatchProgressKind.Status);
                    if (!ProcessHelper.LaunchEqgame(everquestDir, _log))
                    {
                        Report("Failed to launch eqgame.exe.", -1, PatchProgressKind.Error);
                        result.Message = "Launch failed";
                        return result;
                    }

                    result.Success = true;
                    result.Message = "Launched another client";
                    Report(result.Message, 100, PatchProgressKind.Completed);
                    return result;
                }

                // The staging folder is created before the disk check, so a disk-space failure
                // still hands a real path to CleanupStaging.
                stagingDir = AppPaths.NewStagingDir();

                long freeMb;
                if (!ProcessHelper.HasEnoughDiskSpace(everquestDir, out freeMb))
                {
                    Report($"Only {freeMb} MB free. At least {PatcherConstants.MinFreeSpaceMb} MB required.", -1, PatchProgressKind.Error);
                    result.Message = "Insufficient disk space";
                    return result;
                }

                // Stock-file validation runs only on first use. Mismatches are kept on the result
                // even when the user chooses to continue.
                if (settings.IsFirstUse)
                {
                    Report("Validating initial game files...", -1, PatchProgressKind.Status);
                    var mismatches = _validator.Validate(everquestDir, progress, ct);
                    result.InitialMismatches = mismatches;
                    if (mismatches.Count > 0)
                    {
                        int mismatchCount = mismatches.Count;
                        // More than three mismatches show only a count; two mismatches would read
                        // "Problems found: a.exe, b.dll".
                        string previewList = mismatchCount > 3
                            ? mismatchCount + " executable files did not match."
                            : "Problems found: " + string.Join(", ", mismatches);
                        string warnMessage =
                            "Some executable files did not match a stock EverQuest install.\n\n" +
                            previewList + "\n\n" +
                            "Continue patching anyway?";
                        Report("Validation warning: " + mismatchCount + " file(s) mismatched.", -1, PatchProgressKind.Warning);
                        _log.Warning("Initial validation: " + mismatchCount + " file(s) did not match stock EQ fingerprints.");
                        // A null prompt counts as consent.
                        bool proceed = _confirmWarning == null || _confirmWarning("EverQuest Validation Warning", warnMessage);
                        if (!proceed)
                        {
                            result.Cancelled = true;
                            result.Message = "Cancelled";
                            Report(result.Message, -1, PatchProgressKind.Cancelled);
                            return result;
                        }
                    }
                }

                // Cancellation is checked between stages; the thrown OperationCanceledException
                // lands in the catch below and yields a Cancelled result.
                ct.ThrowIfCancellationRequested();

                Report("Preparing Files", -1, PatchProgressKind.Status);

                // A failed file list ends the run before seasonal files, config writes or any
                // download.
                if (!await _fileList.DownloadFileListAsync(ct).ConfigureAwait(false))
                {
                    Report("Failed to download the file list.", -1, PatchProgressKind.Error);
                    result.Message = "Failed to download file list";
                    return result;
                }

                _season.UpdateSeasonFiles(everquestDir, settings);
                ApplyLocalEqConfig(everquestDir, settings);

                // A false return does not say why, so the token decides between a cancelled result
                // and a failed one.
                if (!await UpdateSpecialFilesAsync(everquestDir, stagingDir, settings, progress, ct).ConfigureAwait(false))
                {
                    if (ct.IsCancellationRequested)
                    {
                        result.Cancelled = true;
                        result.Message = "Cancelled";
                        return result;
                    }

                    Report("Failed to update special files.", -1, PatchProgressKind.Error);
                    result.Message = "Special file update failed";
                    return result;
                }

                Report("Checking files...", -1, PatchProgressKind.Status);
                var status = _statusChecker.Check(everquestDir, settings, null, progress, ct);
                if (status == null)
                {
                    Report("Could not read the patch manifest.", -1, PatchProgressKind.Error);
                    result.Message = "Manifest error";
                    return result;
                }

                // Missing and changed files go to staging in one batch, with the expected hashes
                // passed to the downloader.
                var toDownload = status.MissingFiles.Concat(status.ChangedFiles).ToList();
                if (toDownload.Count > 0)
                {
                    Report("Downloading files to staging area...", -1, PatchProgressKind.Status);
                    var failed = await _staging.DownloadAsync(toDownload, stagingDir, ct, progress, status.ExpectedHashes).ConfigureAwait(false);
                    if (ct.IsCancellationRequested)
                    {
                        result.Cancelled = true;
                        result.Message = "Cancelled";
                        return result;
                    }

                    // Any failed download returns before ReplaceAll, so nothing from this batch is
                    // copied into the game folder.
                    if (failed.Count > 0)
                    {
                        Report("Failed to download some files.", -1, PatchProgressKind.Error);
                        result.Message = "Download failed";
                        return result;
                    }

                    Report("Replacing game files...", -1, PatchProgressKind.Status);
                    var replaceResult = _replacer.ReplaceAll(everquestDir, stagingDir);
                    // Files replaced before the failure stay replaced; the log records how many
                    // were applied next to the failure count.
                    if (!replaceResult.AllSucceeded)
                    {
                        _log.Error(
                            "Replace finished with " + replaceResult.FailedPaths.Count + " failure(s); " +
                            replaceResult.ReplacedCount + " file(s) already applied.");
                        Report(
                            "Failed to replace " + replaceResult.FailedPaths.Count + " game file(s).",
                            -1,
                            PatchProgressKind.Error);
                        result.Message = "Replace failed";
                        return result;
                    }
                }
                else
                {
                    // Only the nothing-to-download path gets its own final message; otherwise the
                    // run ends with "Completed".
                    finalMessage = "Up to date - " + status.VerifiedCount + " files verified";
                }

                // Host and sound settings are written again after replacement, so eqhost.txt and
                // eqclient.ini end the run matching the settings.
                ApplyLocalEqConfig(everquestDir, settings);

                ct.ThrowIfCancellationRequested();

                Report("Archiving Files", -1, PatchProgressKind.Status);
                await _archive.ArchiveObsoleteAsync(everquestDir, ct).ConfigureAwait(false);

                // This is the only save in the run, so LastDirectory and RunAfterPatch set above
                // persist only on a run that reaches this point.
                _settingsStore.Save(settings);

                ct.ThrowIfCancellationRequested();
                // Log splitting and launching happen after the save. A launch failure is reported
                // as an error, but the result is still marked a success.
                FinalizeAfterPatch(everquestDir, settings, Report);

                result.Success = true;
                result.Message = finalMessage ?? "Completed";
                Report(result.Message, 100, PatchProgressKind.Completed);
                return result;
            }
            catch (OperationCanceledException)
            {
                result.Cancelled = true;
                result.Message = "Cancelled";
                Report("Cancelled", -1, PatchProgressKind.Cancelled);
                return result;
            }
            catch (Exception ex)
            {
                _log.Error("Patch error: " + ex.Message);
                result.Message = ex.Message;
                Report("Error: " + ex.Message, -1, PatchProgressKind.Error);
                return result;
            }
            finally
            {
                // Runs on every exit path, including the early returns.
                _staging.CleanupStaging(stagingDir);
            }
        }

        /// <summary>
        /// Downloads each listed special file only when it is absent or RepatchAll is non-zero, one
        /// file at a time, copying staging into the game folder after each. Returns false on
        /// cancellation or any failure, and true when every file was skipped or applied.
        /// </summary>
        private async Task<bool> UpdateSpecialFilesAsync(
            string everquestDir,
            string stagingDir,
            PatcherSettings settings,
            IProgress<PatchProgress> progress,
            CancellationToken ct)
        {
            foreach (var name in PatcherConstants.PatchOnFirstUseOrRepatch)
            {
                ct.ThrowIfCancellationRequested();

                bool installed = File.Exists(Path.Combine(everquestDir, name));
                // RepatchAll is an int flag; any non-zero value forces a fresh download even for
                // an installed file.
                bool shouldDownload = settings.RepatchAll != 0 || !installed;

                if (!shouldDownload)
                {
                    _log.Info("Skipping special file (exists, not Repatch All): " + name);
                    continue;
                }

                var failed = await _staging.DownloadAsync(
                    new List<string> { name },
                    stagingDir,
                    ct,
                    progress).ConfigureAwait(false);

                if (ct.IsCancellationRequested)
                    return false;
                if (failed.Count > 0)
                    return false;

                var replace = _replacer.ReplaceAll(everquestDir, stagingDir);
                if (!replace.AllSucceeded)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Writes the host choice to eqhost.txt and the sound flag to eqclient.ini in the game
        /// folder.
        /// </summary>
        private void ApplyLocalEqConfig(string everquestDir, PatcherSettings settings)
        {
            _eqConfig.ConfigureEqHost(Path.Combine(everquestDir, "eqhost.txt"), settings.UseEqemu);
            _eqConfig.ConfigureEqClient(Path.Combine(everquestDir, "eqclient.ini"), settings.EnableSound);
        }

        private void FinalizeAfterPatch(string everquestDir, PatcherSettings settings, Action<string, double, PatchProgressKind> report)
        {
            // Only the value 1 enables splitting; a LogSplitSize of zero or less uses the default
            // size, in MB.
            if (settings.AutoSplit == 1)
            {
                report("Splitting Logs", -1, PatchProgressKind.Status);
                _logSplit.SplitLogs(everquestDir, settings.LogSplitSize > 0 ? settings.LogSplitSize : PatcherConstants.DefaultLogSplitSize);
            }

            // RunAfterPatch was set from the runAfterPatch argument at the start of RunAsync.
            if (settings.RunAfterPatch != 1)
                return;

            report("Launching Game", -1, PatchProgressKind.Status);
            if (!ProcessHelper.LaunchEqgame(everquestDir, _log))
                report("Failed to launch eqgame.exe.", -1, PatchProgressKind.Error);
        }
    }
}
