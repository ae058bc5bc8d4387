/*
 * Tests the services outside a patch run: settings load and save with legacy flag values, season
 * boundaries, patcher self-update, character profile listing and copying, and log splitting. Each
 * test works in GameFolderTest's own temporary folders, and the updater test fetches from its
 * local server.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using CalbeTra.Core;
using Xunit;

namespace CalbeTra.Core.Tests
{
    public class ServiceTests : GameFolderTest
    {
        [Fact]
        public void Settings_LegacyValuesLoad_AndSaveAsZeroOrOne()
        {
            AppPaths.EnsureConfigDir();
            // Legacy JSON false, "1", "false" and true must load as 0, 1, 0 and 1, and AutoSplit,
            // absent here, must keep its default.
            File.WriteAllText(AppPaths.SettingsPath,
                "{\"RunAfterPatch\": false, \"UpdateMaps\": \"1\", \"EnableSound\": \"false\", \"FirstUse\": true}");
            var store = new SettingsStore();

            var settings = store.Load();
            Assert.Equal(0, settings.RunAfterPatch);
            Assert.True(settings.ShouldUpdateMaps);
            Assert.Equal(0, settings.EnableSound);
            Assert.True(settings.IsFirstUse);
            Assert.Equal(PatcherConstants.DefaultAutoSplit, settings.AutoSplit);

            store.Save(settings);
            var saved = File.ReadAllText(AppPaths.SettingsPath);
            // The save must be indented by four spaces, write the flags as the numbers 0 or 1, and
            // leave out the JsonIgnore'd derived flag.
            Assert.Contains("\n    \"UpdateMaps\": 1,", saved);
            Assert.Contains("\"FirstUse\": 1,", saved);
            Assert.DoesNotContain("ShouldUpdateMaps", saved);

            File.WriteAllText(AppPaths.SettingsPath,
                "{\"RunAfterPatch\": 0, \"AutoSplit\": 2, \"EnableSound\": \"7\", \"UseEqemu\": 99999999999999999999}");
            settings = store.Load();
            Assert.Equal(new[] { 0, 0, 0, 0 },
                new[] { settings.RunAfterPatch, settings.AutoSplit, settings.EnableSound, settings.UseEqemu });

            // Malformed JSON goes through Load's catch and gives the defaults.
            File.WriteAllText(AppPaths.SettingsPath, "{ not json");
            Assert.Equal(PatcherConstants.DefaultRunAfterPatch, store.Load().RunAfterPatch);
        }

        [Fact]
        public void Season_FollowsTheRangesInclusively()
        {
            // 20 March is still january and 21 March is already march, so both ends of a range
            // count; 30 November gives september again after halloween, so one season can cover
            // dates on both sides of another.
            Assert.Equal("january", SeasonService.GetSeason(new DateTime(2026, 3, 20)));
            Assert.Equal("march", SeasonService.GetSeason(new DateTime(2026, 3, 21)));
            Assert.Equal("september", SeasonService.GetSeason(new DateTime(2026, 9, 30)));
            Assert.Equal("halloween", SeasonService.GetSeason(new DateTime(2026, 10, 31)));
            Assert.Equal("september", SeasonService.GetSeason(new DateTime(2026, 11, 30)));
            Assert.Equal("december", SeasonService.GetSeason(new DateTime(2026, 12, 1)));
        }

        [Fact]
        public async Task PatcherUpdate_NewerVersionIsReportedAndDownloaded()
        {
            var updater = new PatcherUpdater();
            // The server offers version 2.1.0 and the patcher exe; the download must be saved in
            // the target folder as calbetra_2.1.0.exe.
            Write(Served, PatcherConstants.PatcherExeFilename, "new patcher");
            Write(Served, PatcherConstants.VersionFilename, "2.1.0\n");

            var latest = await updater.CheckForUpdateAsync(PatcherConstants.CurrentVersion);
            Assert.Equal("2.1.0", latest);
            Assert.True(await updater.DownloadUpdateAsync(latest, Game));
            Assert.Equal("new patcher", File.ReadAllText(Path.Combine(Game, "calbetra_2.1.0.exe")));

            // The same version must not count as an update, and neither must the two-part "2.1".
            Write(Served, PatcherConstants.VersionFilename, PatcherConstants.CurrentVersion);
            Assert.Null(await updater.CheckForUpdateAsync(PatcherConstants.CurrentVersion));
            Write(Served, PatcherConstants.VersionFilename, "2.1");
            Assert.Null(await updater.CheckForUpdateAsync(PatcherConstants.CurrentVersion));
        }

        [Fact]
        public void Characters_AreListedAndCopied()
        {
            // Bob has a character ini but no UI_ file, and ListCharacters is expected to leave him
            // out, so only Arwen is listed.
            Write(Game, "Arwen_nordero.ini", "[Char]");
            Write(Game, "UI_Arwen_nordero.ini", "[UI]");
            Write(Game, "Bob_nordero.ini", "[Char]");

            Assert.Equal(new[] { "Arwen" }, CharacterService.ListCharacters(Game));

            // Copying writes UI_Elrond_nordero.ini from Arwen's UI file, after which both names
            // are listed in order.
            var copied = CharacterService.CopyProfile("Arwen", "Elrond", Game);
            Assert.True(copied.Success);
            Assert.Equal("[UI]", File.ReadAllText(Path.Combine(Game, "UI_Elrond_nordero.ini")));
            Assert.Equal(new[] { "Arwen", "Elrond" }, CharacterService.ListCharacters(Game));

            // A name containing a digit is refused with this exact result and message.
            Assert.Equal((false, "Invalid character name."), CharacterService.CopyProfile("Arwen", "Elr0nd", Game));
        }

        [Fact]
        public void LogSplit_SplitsOversizedLogsOfEitherEncoding()
        {
            // Taking code page 1252 from CodePagesEncodingProvider.Instance works without
            // registering the provider.
            var cp1252 = CodePagesEncodingProvider.Instance.GetEncoding(1252);
            var text = new StringBuilder();
            // Each line is about 48 bytes in UTF-8, so 25000 lines come to roughly 1.2 MB, over
            // the 1 MB limit that the call below sets with its size of 1.
            for (int i = 0; i < 25000; i++)
                text.Append("[Fri Dec 18 03:00:00 2026] Caf\u00e9 says line ").Append(i).Append('\n');
            Write(Game, "eqlog_Arwen_nordero.txt", text.ToString());
            // An existing segment 00003 must be left as it is and new segments must start at
            // 00004, so numbering continues after it and never reuses 00001.
            Write(Game, "eqlog_Arwen_nordero_00003.txt", "older segment");
            Directory.CreateDirectory(Path.Combine(Game, "Logs"));
            // The log in the Logs subfolder is written in cp1252 and must be split in that same
            // encoding, starting from segment 00001.
            File.WriteAllText(Path.Combine(Game, "Logs", "eqlog_Elrond_nordero.txt"), text.ToString(), cp1252);
            // A log under the limit must stay whole, with no segment made.
            Write(Game, "eqlog_Bob_nordero.txt", "short\n");

            new LogSplitService().SplitLogs(Game, 1);

            AssertSplit(Path.Combine(Game, "eqlog_Arwen_nordero"), 4, text.ToString(), new UTF8Encoding(false));
            Assert.Equal("older segment", File.ReadAllText(Path.Combine(Game, "eqlog_Arwen_nordero_00003.txt")));
            Assert.False(File.Exists(Path.Combine(Game, "eqlog_Arwen_nordero_00001.txt")));
            AssertSplit(Path.Combine(Game, "Logs", "eqlog_Elrond_nordero"), 1, text.ToString(), cp1252);
            Assert.Equal("short\n", File.ReadAllText(Path.Combine(Game, "eqlog_Bob_nordero.txt")));
            Assert.False(File.Exists(Path.Combine(Game, "eqlog_Bob_nordero_00001.txt")));
        }

        /// <summary>
        /// Reads the numbered segments in order from firstSegment, each under 1 MB, then appends
        /// the remaining base file; the joined text must equal the original, so no line is lost,
        /// repeated or re-encoded.
        /// </summary>
        private static void AssertSplit(string baseName, int firstSegment, string original, Encoding encoding)
        {
            var joined = new StringBuilder();
            int n = firstSegment;
            for (; File.Exists(string.Format("{0}_{1:D5}.txt", baseName, n)); n++)
            {
                var segment = string.Format("{0}_{1:D5}.txt", baseName, n);
                Assert.True(new FileInfo(segment).Length < 1024 * 1024);
                joined.Append(File.ReadAllText(segment, encoding));
            }

            // At least one segment must exist, so the log was really split.
            Assert.True(n > firstSegment);
            joined.Append(File.ReadAllText(baseName + ".txt", encoding));
            Assert.Equal(original, joined.ToString());
        }
    }
}
