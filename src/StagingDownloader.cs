/*
 * Downloads files from the update server into a staging folder, keeping each file's relative path.
 * Up to PatcherConstants.DownloadWorkerCount files download at once, each tried up to
 * DownloadRetryCount times, through a .tmp name that is renamed only when the file is complete and,
 * where an expected MD5 is given, matches it. Failures are logged and returned, never thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace CalbeTra.Core
{
    public sealed class StagingDownloader
    {
        private readonly FileLogger _log;
        /// <summary>
        /// One client serves every concurrent download of a call;
        /// FileListClient.CreateDefaultClient supplies it when none is passed.
        /// </summary>
        private readonly HttpClient _http;

        public StagingDownloader(FileLogger log = null, HttpClient http = null)
        {
            _log = log ?? new FileLogger();
            _http = http ?? FileListClient.CreateDefaultClient();
        }

        /// <summary>Returns the relative paths that did not arrive; empty when all did.</summary>
        public async Task<List<string>> DownloadAsync(
            IList<string> files,
            string stagingDir,
            CancellationToken ct,
            IProgress<PatchProgress> progress = null,
            IDictionary<string, string> expectedHashes = null)
        {
            // failed and done are shared by all the download tasks and are changed only under
            // sync.
            var failed = new List<string>();
            var sync = new object();
            var done = 0;
            string baseUrl;
            try
            {
                // The host is resolved once, before any file starts, so every file uses the same
                // base URL; a cancel at this point reports every file as failed rather than
                // throwing.
                baseUrl = await UpdateHost.ResolveBaseAsync(_http, _log, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                failed.AddRange(files);
                return failed;
            }

            // Select with ToList starts every task at once, but the semaphore lets at most
            // DownloadWorkerCount of them run a download at any moment.
            using (var workers = new SemaphoreSlim(PatcherConstants.DownloadWorkerCount))
            {
                var tasks = files.Select(async relative =>
                {
                    var ok = false;
                    try
                    {
                        // A cancel while waiting throws here, before the inner try, so Release
                        // runs only for a slot that was actually taken.
                        await workers.WaitAsync(ct).ConfigureAwait(false);
                        try
                        {
                            string expected = null;
                            // A null dictionary or a path with no entry leaves expected null, and
                            // the MD5 check is then skipped.
                            expectedHashes?.TryGetValue(relative, out expected);
                            ok = await DownloadOneAsync(baseUrl, relative, stagingDir, expected, ct).ConfigureAwait(false);
                        }
                        finally
                        {
                            workers.Release();
                        }
                    }
                    catch (OperationCanceledException)
                    {
                    }

                    // A cancellation leaves ok false and lands here, so the file is listed as
                    // failed instead of the call throwing.
                    lock (sync)
                    {
                        if (!ok)
                        {
                            failed.Add(relative);
                            return;
                        }

                        done++;
                        // Percent counts successes only: with 4 files and 1 failure the reports go
                        // 25, 50, 75 and never reach 100. An empty list starts no task, so nothing
                        // divides by zero.
                        progress?.Report(new PatchProgress
                        {
                            Percent = done * 100.0 / files.Count,
                            Message = "Downloading files...",
                        });
                    }
                }).ToList();

                // Awaited inside the using, so the semaphore is not disposed while a task may
                // still release it.
                await Task.WhenAll(tasks).ConfigureAwait(false);
            }

            return failed;
        }

        public void CleanupStaging(string stagingDir)
        {
            AppPaths.TryDeleteDirectory(stagingDir, _log);
        }

        private async Task<bool> DownloadOneAsync(
            string baseUrl,
            string relative,
            string stagingDir,
            string expectedHash,
            CancellationToken ct)
        {
            // Checked before the path is joined to stagingDir, so a rejected entry creates no
            // folder or file and is not retried.
            if (!PathSafety.IsSafeRelativePath(relative))
            {
                _log.Error("Rejected unsafe download path: " + relative);
                return false;
            }

            var dest = Path.Combine(stagingDir, relative);
            // Data goes to a .tmp sibling first, so dest only ever holds a file that arrived whole
            // and passed the hash check.
            var temp = dest + ".tmp";
            var url = UpdateHost.BuildAssetUrl(baseUrl, relative);
            // File.Create truncates temp, so each attempt starts from an empty file.
            for (int attempt = 1; attempt <= PatcherConstants.DownloadRetryCount; attempt++)
            {
                // Checked before each attempt, so a cancel stops further retries.
                ct.ThrowIfCancellationRequested();
                try
                {
                    // Relative paths may hold subfolders, e.g. zones/clz.txt, which are created
                    // under stagingDir.
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    // ResponseHeadersRead streams the body to disk in ChunkSize blocks instead of
                    // buffering the whole file in memory.
                    using (var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
                    {
                        // A non-success status throws, and the catch below counts it as a failed
                        // attempt.
                        response.EnsureSuccessStatusCode();
                        using (var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (var output = File.Create(temp))
                            await input.CopyToAsync(output, PatcherConstants.ChunkSize, ct).ConfigureAwait(false);
                    }

                    // The hex is compared case-insensitively; a mismatch throws and is retried
                    // like any other failed attempt.
                    if (expectedHash != null &&
                        !string.Equals(Md5Hasher.ComputeFileHash(temp), expectedHash, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidDataException("MD5 does not match the file list");
                    }

                    // File.Move here does not overwrite, so an earlier staged copy is deleted
                    // first.
                    if (File.Exists(dest))
                        File.Delete(dest);
                    File.Move(temp, dest);
                    return true;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Only a cancel of this call's token escapes; an OperationCanceledException
                    // without it, such as an HttpClient timeout, falls to the next catch as a
                    // failed attempt.
                    throw;
                }
                catch (Exception ex)
                {
                    // Each failed attempt is only a warning; the error is logged once, after the
                    // last attempt.
                    _log.Warning("Download of " + relative + " failed (attempt " + attempt + "/" +
                                 PatcherConstants.DownloadRetryCount + "): " + ex.Message);
                }
            }

            // Removes any partial or mismatched .tmp left by the last attempt; a failure to delete
            // it is ignored.
            try { if (File.Exists(temp)) File.Delete(temp); } catch { /* best effort */ }
            _log.Error("Failed to download " + relative);
            return false;
        }
    }
}
