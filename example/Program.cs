/*
 * Example front end for CalbeTra.Core: loads the saved settings, reports a newer patcher, then
 * patches the game folder given as the first argument (the saved LastDirectory when none is given)
 * and prints each progress message. Exits 0 only when the patch run succeeds.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CalbeTra.Core;

namespace CalbeTra.Example
{
    internal static class Program
    {
        private static async Task<int> Main(string[] args)
        {
            var log = new FileLogger();
            var settings = new SettingsStore(log).Load();

            var newer = await new PatcherUpdater(log).CheckForUpdateAsync(PatcherConstants.CurrentVersion);
            if (newer != null)
                Console.WriteLine("A newer patcher is available: " + newer);

            var engine = new PatchEngine(log, confirmWarning: AskYesNo);
            var result = await engine.RunAsync(
                args.Length > 0 ? args[0] : settings.LastDirectory,
                settings,
                settings.RunAfterPatch == 1,
                new ConsoleProgress(),
                CancellationToken.None);

            Console.WriteLine(result.Message);
            return result.Success ? 0 : 1;
        }

        private static bool AskYesNo(string title, string message)
        {
            Console.WriteLine(title);
            Console.Write(message + " (y/n) ");
            var answer = Console.ReadLine();
            return answer != null && answer.Trim().StartsWith("y", StringComparison.OrdinalIgnoreCase);
        }

        private sealed class ConsoleProgress : IProgress<PatchProgress>
        {
            public void Report(PatchProgress value)
            {
                Console.WriteLine(value.Percent >= 0
                    ? string.Format("[{0,3:0}%] {1}", value.Percent, value.Message)
                    : value.Message);
            }
        }
    }
}
