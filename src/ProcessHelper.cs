/*
 * Process and disk helpers for the patch run: whether the game client is running, starting it
 * with the patch argument in the game folder, and the free space of the drive holding a path.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace CalbeTra.Core
{
    public static class ProcessHelper
    {
        public static bool IsEqgameRunning()
        {
            var processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(PatcherConstants.ExeFile));
            foreach (var process in processes)
                process.Dispose();
            return processes.Length > 0;
        }

        public static bool LaunchEqgame(string everquestDir, FileLogger log)
        {
            var exe = Path.Combine(everquestDir, PatcherConstants.ExeFile);
            if (!File.Exists(exe))
            {
                log.Error(PatcherConstants.ExeFile + " not found in " + everquestDir);
                return false;
            }

            try
            {
                var start = new ProcessStartInfo(exe, PatcherConstants.PatchmeArg)
                {
                    WorkingDirectory = everquestDir,
                    UseShellExecute = false,
                };
                using (Process.Start(start))
                {
                }

                log.Info("Launched " + exe + " " + PatcherConstants.PatchmeArg);
                return true;
            }
            catch (Exception ex)
            {
                log.Error("Failed to launch " + exe + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>A drive whose free space cannot be read is not held against the run (freeMb -1).</summary>
        public static bool HasEnoughDiskSpace(string path, out long freeMb)
        {
            try
            {
                freeMb = new DriveInfo(Path.GetFullPath(path)).AvailableFreeSpace / (1024 * 1024);
            }
            catch (Exception)
            {
                freeMb = -1;
                return true;
            }

            return freeMb >= PatcherConstants.MinFreeSpaceMb;
        }
    }
}
