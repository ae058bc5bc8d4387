/*
 * Finds characters by their per-character ini files in the game directory and copies one
 * character's settings to a new name. ListCharacters takes the names from files named
 * <name>_nordero.ini. CopyProfile duplicates both the UI_<name>_nordero.ini and the
 * <name>_nordero.ini file under the new name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace CalbeTra.Core
{
    public static class CharacterService
    {
        /// <summary>
        /// Allows only ASCII letters and hyphens; IsValidCharName adds the minimum length of four.
        /// </summary>
        private static readonly Regex ValidName =
            new Regex(PatcherConstants.ValidCharNameRegex, RegexOptions.Compiled);

        public static IReadOnlyList<string> ListCharacters(string everquestDir)
        {
            var names = new List<string>();
            if (!Directory.Exists(everquestDir))
            {
                return names;
            }

            const string suffix = PatcherConstants.IniSuffix;
            // A search pattern with a three-letter extension also matches longer extensions that
            // begin with it, so the EndsWith test checks the suffix again. UI_ files are skipped
            // because they share a name with the plain character file.
            foreach (var file in Directory.EnumerateFiles(everquestDir, "*" + suffix))
            {
                var fileName = Path.GetFileName(file);
                if (fileName.StartsWith("UI_", StringComparison.OrdinalIgnoreCase)
                    || !fileName.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Example: Bob_nordero.ini yields Bob, which the four-character minimum drops,
                // while Arwen_nordero.ini yields Arwen.
                var name = fileName.Substring(0, fileName.Length - suffix.Length);
                if (name.Length >= PatcherConstants.MinCharNameLength)
                {
                    names.Add(name);
                }
            }

            // Sorted ignoring case. The result is an empty list, not null, when the directory is
            // absent.
            names.Sort(StringComparer.OrdinalIgnoreCase);
            return names;
        }

        public static bool IsValidCharName(string name)
        {
            return !string.IsNullOrWhiteSpace(name)
                && name.Length >= PatcherConstants.MinCharNameLength
                && ValidName.IsMatch(name);
        }

        public static (bool Success, string Message) CopyProfile(
            string selectedChar,
            string newCharName,
            string everquestDir)
        {
            try
            {
                // The path is made absolute first; a malformed directory throws here and comes
                // back as a failed copy through the catch.
                everquestDir = Path.GetFullPath(everquestDir);

                // Both checks run before any file access, so a same-name or invalid target never
                // touches the disk.
                if (string.Equals(selectedChar, newCharName, StringComparison.OrdinalIgnoreCase))
                {
                    return (false, "Source and destination characters cannot be the same.");
                }

                if (!IsValidCharName(newCharName))
                {
                    return (false, "Invalid character name.");
                }

                var oldUi = Path.Combine(everquestDir, "UI_" + selectedChar + PatcherConstants.IniSuffix);
                var oldChar = Path.Combine(everquestDir, selectedChar + PatcherConstants.IniSuffix);
                var newUi = Path.Combine(everquestDir, "UI_" + newCharName + PatcherConstants.IniSuffix);
                var newChar = Path.Combine(everquestDir, newCharName + PatcherConstants.IniSuffix);

                if (!File.Exists(oldUi))
                {
                    return (false, "Source UI file does not exist");
                }

                if (!File.Exists(oldChar))
                {
                    return (false, "Source character does not exist.");
                }

                // Both source files are confirmed present before either copy, and existing
                // destination files are overwritten. If the second copy throws, the UI file has
                // already been written.
                File.Copy(oldUi, newUi, true);
                File.Copy(oldChar, newChar, true);
                return (true, "Updated " + newCharName + ".");
            }
            catch (Exception ex)
            {
                return (false, "Failed to copy " + ex.Message);
            }
        }
    }
}
