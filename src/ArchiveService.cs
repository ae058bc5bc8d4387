/*
 * Moves files that the server lists as obsolete out of the way by renaming each one to its own
 * path plus an .archive suffix. ArchiveObsoleteAsync gets the list from FileListClient, filters
 * each entry and calls ArchiveInPlace on it. A failure on one file is logged and the loop goes on,
 * while cancellation stops the loop by throwing.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace CalbeTra.Core
{
    public sealed class ArchiveService
    {
        private readonly FileLogger _log;
        private readonly FileListClient _fileList;

        public ArchiveService(FileLogger log = null, FileListClient fileList = null)
        {
            _log = log ?? new FileLogger();
            _fileList = fileList ?? new FileListClient(_log);
        }

        public async Task ArchiveObsoleteAsync(string everquestDir, CancellationToken ct = default(CancellationToken))
        {
            // DownloadArchiveListAsync returns an empty list when the download fails, so a failed
            // fetch ends here with "Archived 0 of 0 files." in the log.
            var files = await _fileList
                .DownloadArchiveListAsync(ct)
                .ConfigureAwait(false);

            var count = 0;
            foreach (var relative in files)
            {
                ct.ThrowIfCancellationRequested();
                // Entries that already end in .archive are skipped, so an archived file listed
                // again does not become name.archive.archive.
                if (string.IsNullOrWhiteSpace(relative) ||
                    relative.EndsWith(".archive", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (!PathSafety.IsSafeRelativePath(relative))
                {
                    _log.Error("Rejected unsafe archive path: " + relative);
                    continue;
                }

                var original = Path.Combine(everquestDir, relative);
                var archivePath = original + ".archive";

                try
                {
                    // Files absent from the game directory are passed over without a log line and
                    // are not counted.
                    if (File.Exists(original))
                    {
                        ArchiveInPlace(original, archivePath);
                        count++;
                    }
                }
                catch (Exception ex)
                {
                    _log.Error("Failed to archive " + relative + ": " + ex.Message);
                }
            }

            _log.Info("Archived " + count + " of " + files.Count + " files.");
        }

        internal static void ArchiveInPlace(string original, string archivePath)
        {
            if (!File.Exists(archivePath))
            {
                File.Move(original, archivePath);
                return;
            }

            // An archive already exists here. The original is first renamed to a .replacing temp
            // name, and File.Replace then moves it over the old archive, which is discarded
            // because no backup path is given. A leftover temp from an earlier run is deleted
            // first.
            var temp = archivePath + ".replacing";
            try
            {
                if (File.Exists(temp))
                {
                    File.Delete(temp);
                }

                File.Move(original, temp);
                File.Replace(temp, archivePath, null);
            }
            catch
            {
                // The temp file is moved back to the original name only when the original is gone,
                // so the file keeps its place. The first exception is then rethrown to the
                // per-file handler in ArchiveObsoleteAsync.
                try
                {
                    if (!File.Exists(original) && File.Exists(temp))
                    {
                        File.Move(temp, original);
                    }
                }
                catch
                {
                    // Restore failed; leave error to original exception.
                }
                throw;
            }
        }
    }
}
