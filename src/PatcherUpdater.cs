/*
 * Checks a remote version file against the running version and downloads a newer patcher
 * executable. Both calls first resolve the update host through UpdateHost, then fetch a named
 * asset from it. Failures are logged and returned as null or false rather than thrown. Versions
 * are compared on their first three dot-separated integers, after dropping anything from the first
 * space, tab or dash.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace CalbeTra.Core
{
    public sealed class PatcherUpdater
    {
        private readonly FileLogger _log;
        private readonly HttpClient _http;

        public PatcherUpdater(FileLogger log = null, HttpClient http = null)
        {
            _log = log ?? new FileLogger(null);
            _http = http ?? FileListClient.CreateDefaultClient();
        }

        public async Task<string> CheckForUpdateAsync(string currentVersion, CancellationToken ct = default(CancellationToken))
        {
            try
            {
                string updateHost = await UpdateHost.ResolveBaseAsync(_http, _log, ct).ConfigureAwait(false);
                string url = UpdateHost.BuildAssetUrl(updateHost, PatcherConstants.VersionFilename);
                // GetStringAsync gets no token, so cancellation is seen only after the text
                // arrives. The resulting exception is caught below and returns null like any other
                // failure.
                var text = (await _http.GetStringAsync(url).ConfigureAwait(false)).Trim();
                ct.ThrowIfCancellationRequested();

                // Null means no update: it is returned for a malformed version as well as for an
                // equal or older one.
                if (!IsValidVersion(text))
                    return null;

                if (IsGreater(text, currentVersion))
                    return text;

                return null;
            }
            catch (Exception ex)
            {
                _log.Error("Error fetching version: " + ex.Message);
                return null;
            }
        }

        public async Task<bool> DownloadUpdateAsync(string latestVersion, string destFolder, CancellationToken ct = default(CancellationToken))
        {
            // A parseable version keeps only its numeric part, so "2.1.0-beta build" becomes
            // "2.1.0" and the file calbetra_2.1.0.exe. Anything else just has its spaces turned
            // into underscores.
            string versionTag = TryParseNumericParts(latestVersion, out _)
                ? latestVersion.Trim().Split(new[] { ' ', '\t' }, 2)[0].Split(new[] { '-' })[0]
                : latestVersion.Trim().Replace(' ', '_');
            // Computed before the try so the catch can delete a partial file.
            string destPath = Path.Combine(destFolder, "calbetra_" + versionTag + ".exe");

            try
            {
                string updateHost = await UpdateHost.ResolveBaseAsync(_http, _log, ct).ConfigureAwait(false);
                string url = UpdateHost.BuildAssetUrl(updateHost, PatcherConstants.PatcherExeFilename);

                // ResponseHeadersRead lets the body stream straight to disk instead of being
                // buffered in memory first.
                using (var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();
                    using (var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var output = File.Create(destPath))
                        await input.CopyToAsync(output).ConfigureAwait(false);
                }

                _log.Info("Patcher update saved to " + destPath);
                return true;
            }
            catch (Exception ex)
            {
                _log.Error("Failed to download patcher update: " + ex.Message);
                // A partial download is removed so no incomplete executable is left at destPath.
                try { if (File.Exists(destPath)) File.Delete(destPath); } catch { /* best effort */ }
                return false;
            }
        }

        public static bool IsValidVersion(string version)
        {
            return TryParseNumericParts(version, out _);
        }

        /// <summary>
        /// Compares major, minor and patch in order, so "2.1.0" versus "2.0.9" is decided at the
        /// minor part. Equal versions or any unparseable input give false.
        /// </summary>
        public static bool IsGreater(string latest, string current)
        {
            int[] latestParts, currentParts;
            if (!TryParseNumericParts(latest, out latestParts) || !TryParseNumericParts(current, out currentParts))
                return false;

            for (int i = 0; i < 3; i++)
            {
                if (latestParts[i] > currentParts[i]) return true;
                if (latestParts[i] < currentParts[i]) return false;
            }
            return false;
        }

        /// <summary>
        /// Keeps the text up to the first space or tab, then up to the first dash, and needs
        /// exactly three parts that each parse as int. "2.0.0-rc1" gives [2,0,0], while "2.0" and
        /// "v2.0.0" fail.
        /// </summary>
        internal static bool TryParseNumericParts(string version, out int[] parts)
        {
            parts = null;
            if (string.IsNullOrWhiteSpace(version))
                return false;
            var v = version.Trim();
            var firstSpace = v.IndexOfAny(new[] { ' ', '\t' });
            if (firstSpace > 0)
                v = v.Substring(0, firstSpace);
            var dash = v.IndexOf('-');
            if (dash > 0)
                v = v.Substring(0, dash);
            var split = v.Split(new[] { '.' });
            if (split.Length != 3)
                return false;

            parts = new int[3];
            for (int i = 0; i < 3; i++)
            {
                if (!int.TryParse(split[i], out parts[i]))
                {
                    parts = null;
                    return false;
                }
            }
            return true;
        }
    }
}
