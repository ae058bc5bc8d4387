/*
 * Writes the two client settings the patcher controls: the login host file and the sound option in
 * the client ini. Both methods create the parent folder when needed and leave the file alone when
 * it already holds the wanted value. Files are written as UTF-8 without a byte-order mark, and
 * errors are logged instead of thrown.
 */
using System;
using System.IO;
using System.Text;

namespace CalbeTra.Core
{
    public sealed class EqConfigWriter
    {
        /// <summary>
        /// With no byte-order mark, a written file begins directly with its first section header.
        /// </summary>
        private static readonly Encoding EqIniEncoding = new UTF8Encoding(false);

        private readonly FileLogger _log;

        public EqConfigWriter(FileLogger log = null)
        {
            _log = log ?? new FileLogger();
        }

        public void ConfigureEqHost(string eqhostFile, int useEqemu)
        {
            // useEqemu acts as a 0/1 flag. Only 1 selects the first host, and any other value,
            // such as 2 or -1, selects the second.
            var host = useEqemu == 1 ? PatcherConstants.DefaultEqemuLoginHost : PatcherConstants.DefaultNorderoLoginHost;
            var content = "[LoginServer]\r\nHost=" + host + "\r\n";

            try
            {
                var dir = Path.GetDirectoryName(eqhostFile);
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                if (File.Exists(eqhostFile))
                {
                    // Only the first Host= line decides. If its value, trimmed and compared
                    // ignoring case, equals the wanted host, nothing is written; otherwise the
                    // loop stops and the file is rewritten.
                    foreach (var raw in File.ReadAllLines(eqhostFile))
                    {
                        var line = raw.Trim();
                        if (line.StartsWith("Host=", StringComparison.OrdinalIgnoreCase))
                        {
                            if (!string.Equals(line.Substring(5).Trim(), host, StringComparison.OrdinalIgnoreCase))
                            {
                                break;
                            }

                            _log.Info("eqhost.txt already configured correctly (" + host + ").");
                            return;
                        }
                    }
                }

                // Replaces the whole file with one [LoginServer] section, so any other lines it
                // held are dropped.
                File.WriteAllText(eqhostFile, content, EqIniEncoding);
                _log.Info("Configured eqhost.txt Host=" + host +
                          (useEqemu == 1 ? " (EQEmu)" : " (Nordero)") + ".");
            }
            catch (Exception ex)
            {
                _log.Error("Failed to configure eqhost.txt: " + ex.Message);
            }
        }

        public void ConfigureEqClient(string eqclientFile, int enableSound)
        {
            try
            {
                var dir = Path.GetDirectoryName(eqclientFile);
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                // A missing file is first seeded with the defaults and then read back below, so
                // the sound check treats it like any existing file.
                if (!File.Exists(eqclientFile))
                {
                    File.WriteAllText(eqclientFile, LoadDefaults(), EqIniEncoding);
                    _log.Info("Created eqclient.ini with defaults.");
                }

                var soundValue = enableSound == 1 ? PatcherConstants.SoundTrue : PatcherConstants.SoundFalse;
                var lines = File.ReadAllLines(eqclientFile);
                var desired = "Sound=" + soundValue;
                var hasSound = false;
                var differs = false;

                // Every Sound= line is checked, not just the first. The file is left as it is only
                // if at least one such line exists and all of them equal the wanted line ignoring
                // case, so Sound=true passes for TRUE.
                foreach (var line in lines)
                {
                    var trimmed = line.Trim();
                    if (trimmed.StartsWith("Sound=", StringComparison.OrdinalIgnoreCase))
                    {
                        hasSound = true;
                        if (!string.Equals(trimmed, desired, StringComparison.OrdinalIgnoreCase))
                        {
                            differs = true;
                        }
                    }
                }

                if (hasSound && !differs)
                {
                    _log.Info("eqclient.ini Sound already " + soundValue + "; left file untouched.");
                    return;
                }

                // Rewrites the file from the lines read above, putting the wanted value on every
                // Sound= line, or appending one line at the end when none existed.
                using (var writer = new StreamWriter(eqclientFile, false, EqIniEncoding))
                {
                    var found = false;
                    foreach (var line in lines)
                    {
                        if (line.Trim().StartsWith("Sound=", StringComparison.OrdinalIgnoreCase))
                        {
                            writer.WriteLine(desired);
                            found = true;
                        }
                        else
                        {
                            writer.WriteLine(line);
                        }
                    }

                    if (!found)
                    {
                        writer.WriteLine(desired);
                    }
                }

                _log.Info("Configured " + desired + " in eqclient.ini.");
            }
            catch (Exception ex)
            {
                _log.Error("Failed to configure eqclient.ini: " + ex.Message);
            }
        }

        /// <summary>
        /// Tries eqclient.defaults.ini in an assets folder beside the executable, then beside the
        /// executable, then as an embedded resource. If all of these yield nothing, a minimal
        /// section with Sound=TRUE is used, and ConfigureEqClient then sets the requested value.
        /// </summary>
        private static string LoadDefaults()
        {
            var exeDir = AppDomain.CurrentDomain.BaseDirectory;
            var fromEmbedded = EmbeddedAssets.ReadAllTextWithFileFallback(
                typeof(EqConfigWriter).Assembly,
                "eqclient.defaults.ini",
                Path.Combine(exeDir, "assets", "eqclient.defaults.ini"),
                Path.Combine(exeDir, "eqclient.defaults.ini"));

            if (!string.IsNullOrEmpty(fromEmbedded))
            {
                return fromEmbedded;
            }

            return "[Defaults]\nSound=TRUE\n";
        }
    }
}
