/*
 * Swaps in the zone files of the current season. The season is the PatcherConstants.SeasonRanges
 * key with a (start, end) pair of month and day, both inclusive, that holds the date; each of
 * PatcherConstants.SeasonalFiles is then copied from seasons/<season>/ over the game folder's copy
 * when the two differ. A missing variant or a failed copy is logged and passed over.
 */
using System;
using System.IO;

namespace CalbeTra.Core
{
    public sealed class SeasonService
    {
        private readonly FileLogger _log;

        public SeasonService(FileLogger log = null)
        {
            _log = log ?? new FileLogger();
        }

        public void UpdateSeasonFiles(string everquestDir, PatcherSettings settings)
        {
            var season = GetSeason(DateTime.Today);
            if (season == null)
            {
                _log.Warning("No season covers " + DateTime.Today.ToString("MM-dd") + ".");
                return;
            }

            foreach (var file in PatcherConstants.SeasonalFiles)
            {
                var source = Path.Combine(everquestDir, "seasons", season, file);
                var dest = Path.Combine(everquestDir, file);
                try
                {
                    if (!File.Exists(source))
                    {
                        _log.Warning("Seasonal file missing: " + source);
                        continue;
                    }

                    if (File.Exists(dest) &&
                        string.Equals(Md5Hasher.ComputeFileHash(source), Md5Hasher.ComputeFileHash(dest), StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    File.Copy(source, dest, true);
                    _log.Info("Applied " + season + " version of " + file + ".");
                }
                catch (Exception ex)
                {
                    _log.Error("Failed to apply seasonal file " + file + ": " + ex.Message);
                }
            }
        }

        internal static string GetSeason(DateTime date)
        {
            var today = date.Month * 100 + date.Day;
            foreach (var season in PatcherConstants.SeasonRanges)
            {
                var ranges = season.Value;
                for (int i = 0; i + 1 < ranges.Length; i += 2)
                {
                    if (ranges[i].month * 100 + ranges[i].day <= today &&
                        today <= ranges[i + 1].month * 100 + ranges[i + 1].day)
                    {
                        return season.Key;
                    }
                }
            }

            return null;
        }
    }
}
