/*
 * Picks the update server's base address and builds asset URLs under it. The candidates are
 * PatcherConstants.PatchDownloadUrls in order (HTTPS, then HTTP), or only the address in the
 * CALBETRA_UPDATE_URL environment variable when that is set. The first candidate that gives any
 * HTTP answer is used; when none answers, the first is returned so that the caller's own download
 * fails and logs.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace CalbeTra.Core
{
    public static class UpdateHost
    {
        public const string UpdateUrlVariable = "CALBETRA_UPDATE_URL";

        public static void EnsureTls()
        {
#pragma warning disable SYSLIB0014
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
#pragma warning restore SYSLIB0014
        }

        public static string BuildAssetUrl(string baseUrl, string relativePath)
        {
            return baseUrl.TrimEnd('/') + "/" + relativePath.Replace('\\', '/').TrimStart('/');
        }

        public static async Task<string> ResolveBaseAsync(HttpClient http, FileLogger log, CancellationToken ct)
        {
            var configured = Environment.GetEnvironmentVariable(UpdateUrlVariable);
            var candidates = string.IsNullOrWhiteSpace(configured)
                ? PatcherConstants.PatchDownloadUrls
                : new[] { configured.Trim() };

            foreach (var candidate in candidates)
            {
                try
                {
                    using (var request = new HttpRequestMessage(HttpMethod.Head, candidate))
                    using (await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
                    {
                        log.Info("Using update host " + candidate);
                        return candidate;
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    log.Warning("Update host " + candidate + " did not answer: " + ex.Message);
                }
            }

            log.Error("No update host answered; using " + candidates[0]);
            return candidates[0];
        }
    }
}
