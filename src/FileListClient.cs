/*
 * Downloads the server's two manifests over HTTP from the base address that UpdateHost resolves.
 * DownloadFileListAsync saves the file-list CSV unchanged to the config folder for
 * FileStatusChecker to parse later. DownloadArchiveListAsync parses the archive CSV in memory into
 * relative paths for ArchiveService. Both catch every error, log it and report failure through
 * their return value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace CalbeTra.Core
{
    public sealed class FileListClient
    {
        private readonly FileLogger _log;
        private readonly HttpClient _http;

        public FileListClient(FileLogger log = null, HttpClient http = null)
        {
            _log = log ?? new FileLogger();
            _http = http ?? CreateDefaultClient();
        }

        public static HttpClient CreateDefaultClient()
        {
            // UpdateHost.EnsureTls runs before the client is created. The 120-second timeout
            // applies to each request made through this client.
            UpdateHost.EnsureTls();
            return new HttpClient { Timeout = TimeSpan.FromSeconds(PatcherConstants.DownloadTimeoutSeconds) };
        }

        public async Task<bool> DownloadFileListAsync(CancellationToken ct = default(CancellationToken))
        {
            AppPaths.EnsureConfigDir();

            try
            {
                var baseUrl = await UpdateHost
                    .ResolveBaseAsync(_http, _log, ct)
                    .ConfigureAwait(false);
                var url = UpdateHost.BuildAssetUrl(
                    baseUrl, PatcherConstants.CsvFilename);
                // GetByteArrayAsync gets no token, so cancellation is seen only after the download
                // ends. A cancelled call then writes nothing and returns false through the catch.
                var data = await _http
                    .GetByteArrayAsync(url)
                    .ConfigureAwait(false);

                ct.ThrowIfCancellationRequested();
                // Bytes are written as received, overwriting any earlier list.
                File.WriteAllBytes(AppPaths.LocalCsvPath, data);
                _log.Info("Downloaded file list to " + AppPaths.LocalCsvPath);
                return true;
            }
            catch (Exception ex)
            {
                _log.Error("Failed to download file list: " + ex.Message);
                return false;
            }
        }

        public async Task<IReadOnlyList<string>> DownloadArchiveListAsync(
            CancellationToken ct = default(CancellationToken))
        {
            var files = new List<string>();
            try
            {
                var baseUrl = await UpdateHost
                    .ResolveBaseAsync(_http, _log, ct)
                    .ConfigureAwait(false);
                var url = UpdateHost.BuildAssetUrl(
                    baseUrl, PatcherConstants.ArcFilename);
                var text = await _http
                    .GetStringAsync(url)
                    .ConfigureAwait(false);

                ct.ThrowIfCancellationRequested();
                using (var reader = new StringReader(text))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (string.IsNullOrWhiteSpace(line))
                        {
                            continue;
                        }

                        // Only the text before the first comma is kept, trimmed. Example:
                        // "maps/old.txt, 1234" yields maps/old.txt, and a line with no comma is
                        // taken whole.
                        var comma = line.IndexOf(',');
                        var relative = (comma >= 0 ? line.Substring(0, comma) : line).Trim();
                        if (!string.IsNullOrEmpty(relative))
                        {
                            files.Add(relative);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error("Error fetching archive CSV: " + ex.Message);
            }

            // Cancellation and download errors both end here with whatever was parsed. That list
            // is empty, because parsing starts only after the download finishes.
            return files;
        }
    }
}
