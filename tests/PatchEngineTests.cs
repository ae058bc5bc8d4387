/*
 * Runs PatchEngine.RunAsync end to end against GameFolderTest's temporary game folder and local
 * update server. Each test stages served files with Publish, which adds an entry with an MD5 to
 * the CSV file list, or with Write, which does not. It then checks the returned PatchResult and
 * the files left in the game and config folders. Delegates passed to the PatchEngine constructor
 * set the answer of the running-game check and of warning prompts, so refusal and cancellation
 * paths run without a real client or a person.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CalbeTra.Core;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CalbeTra.Core.Tests
{
    public class PatchEngineTests : GameFolderTest
    {
        /// <summary>
        /// Progress is null and the token never cancels; a new default PatchEngine is built unless
        /// the test passes its own.
        /// </summary>
        private Task<PatchResult> Run(PatcherSettings settings, bool runAfterPatch = false, PatchEngine engine = null)
        {
            return (engine ?? new PatchEngine()).RunAsync(Game, settings, runAfterPatch, null, CancellationToken.None);
        }

        [Fact]
        public async Task PatchRun_BringsGameFolderUpToDate()
        {
            Publish("spells_us.txt", "new spells");
            Publish("zones/clz.txt", "new zone");
            Publish("current.txt", "same");
            // The served archive list names obsolete.txt, and the assertions below expect the
            // game's copy to be renamed with an .archive suffix rather than deleted.
            Write(Served, PatcherConstants.ArcFilename, "obsolete.txt\n");
            // eqlsUIConfig.ini is served but left out of the CSV list, yet the run is still
            // expected to place it in the game folder.
            Write(Served, "eqlsUIConfig.ini", "[Main]");
            Write(Game, "zones/clz.txt", "old zone");
            Write(Game, "current.txt", "same");
            Write(Game, "obsolete.txt", "old");
            // The variant goes under the season that GetSeason picks for today, so the test holds
            // on any date; the run is expected to copy it over the game root's clz.zon.
            Write(Game, "seasons/" + SeasonService.GetSeason(DateTime.Today) + "/clz.zon", "seasonal");

            var result = await Run(new PatcherSettings());

            Assert.Equal("Completed", result.Message);
            Assert.True(result.Success);
            Assert.Equal("new spells", File.ReadAllText(Path.Combine(Game, "spells_us.txt")));
            Assert.Equal("new zone", File.ReadAllText(Path.Combine(Game, "zones/clz.txt")));
            Assert.Equal("[Main]", File.ReadAllText(Path.Combine(Game, "eqlsUIConfig.ini")));
            Assert.Equal("seasonal", File.ReadAllText(Path.Combine(Game, "clz.zon")));
            Assert.False(File.Exists(Path.Combine(Game, "obsolete.txt")));
            Assert.True(File.Exists(Path.Combine(Game, "obsolete.txt.archive")));
            Assert.Contains("Host=" + PatcherConstants.DefaultNorderoLoginHost, File.ReadAllText(Path.Combine(Game, "eqhost.txt")));
            Assert.Contains("Sound=TRUE", File.ReadAllText(Path.Combine(Game, "eqclient.ini")));
            // The saved settings file must record the game folder as a full path in LastDirectory.
            Assert.Equal(Path.GetFullPath(Game), (string)JObject.Parse(File.ReadAllText(AppPaths.SettingsPath))["LastDirectory"]);

            // A second run finds nothing to fetch; the 3 matches the three Published entries.
            var again = await Run(new PatcherSettings());
            Assert.Equal("Up to date - 3 files verified", again.Message);
        }

        [Fact]
        public async Task PatchRun_ServedFileNotMatchingHash_FailsAndKeepsGameFile()
        {
            // The server sends "tampered" while the list carries the hash of "new spells", so
            // every download attempt fails the MD5 check and the game's old file must survive.
            Publish("spells_us.txt", "tampered", listedContent: "new spells");
            Write(Game, "spells_us.txt", "old spells");
            Write(Game, "eqlsUIConfig.ini", "[Main]");

            var result = await Run(new PatcherSettings());

            Assert.Equal("Download failed", result.Message);
            Assert.Equal("old spells", File.ReadAllText(Path.Combine(Game, "spells_us.txt")));
        }

        [Fact]
        public async Task PatchRun_GameRunningWithoutRunAfterPatch_IsRefused()
        {
            // With runAfterPatch false and the client reported as running, the run must stop
            // before any HTTP request reaches the server.
            var result = await Run(new PatcherSettings(), false, new PatchEngine(isEqgameRunning: () => true));

            Assert.False(result.Success);
            Assert.Equal("EverQuest is running", result.Message);
            Assert.Equal(0, Server.RequestCount);
        }

        [Fact]
        public async Task PatchRun_FirstUseMismatchDeclined_IsCancelled()
        {
            // FirstUse = 1 and a client exe that differs from the stock one give a mismatch;
            // declining the prompt must cancel before any request is made.
            Write(Game, PatcherConstants.ExeFile, "not the stock client");
            var engine = new PatchEngine(confirmWarning: (title, message) => false);

            var result = await Run(new PatcherSettings { FirstUse = 1 }, false, engine);

            Assert.True(result.Cancelled);
            Assert.Equal(new[] { PatcherConstants.ExeFile }, result.InitialMismatches);
            Assert.Equal(0, Server.RequestCount);
        }

        [Fact]
        public async Task PatchRun_UpdateServerDown_FailsWithoutHanging()
        {
            // With the server closed no host answers, so ResolveBaseAsync falls back to its first
            // candidate and fetching the file list fails; the test checks that the run returns
            // with that message.
            Server.Dispose();

            var result = await Run(new PatcherSettings());

            Assert.Equal("Failed to download file list", result.Message);
        }

        [Fact]
        public async Task PatchRun_WithRunAfterPatch_StartsGameClientWithPatchme()
        {
            var stubs = AppContext.BaseDirectory;
            // Walks up from the test output folder until it finds a stubs folder holding the
            // client exe.
            while (!File.Exists(Path.Combine(stubs, "stubs", PatcherConstants.ExeFile)))
                stubs = Path.GetDirectoryName(stubs.TrimEnd(Path.DirectorySeparatorChar));
            File.Copy(Path.Combine(stubs, "stubs", PatcherConstants.ExeFile), Path.Combine(Game, PatcherConstants.ExeFile));
            // An empty file list leaves nothing to download, so the run goes straight to launching
            // the client.
            Write(Served, PatcherConstants.CsvFilename, "");
            Write(Game, "eqlsUIConfig.ini", "[Main]");

            var result = await Run(new PatcherSettings(), runAfterPatch: true);

            Assert.True(result.Success);
            var started = Path.Combine(Game, "eqgame-started.txt");
            // Launching does not wait for the client, so this polls for the stub's marker file for
            // up to 100 × 100 ms = 10 s.
            for (int i = 0; i < 100 && !File.Exists(started); i++)
                await Task.Delay(100);
            // The assertion expects the stub to write its argument followed by its working
            // directory, which must be the game folder.
            Assert.StartsWith(PatcherConstants.PatchmeArg + " " + Path.GetFullPath(Game), File.ReadAllText(started));
        }
    }
}
