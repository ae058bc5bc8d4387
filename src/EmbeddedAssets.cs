/*
 * Loads bundled text assets, preferring a loose file on disk and falling back to a resource
 * compiled into the assembly. Resources are matched by name suffix because manifest resource names
 * carry the namespace and folder as dot-separated prefixes.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;

namespace CalbeTra.Core
{
    public static class EmbeddedAssets
    {
        public static string ReadAllText(Assembly assembly, string fileName)
        {
            using (var stream = OpenStream(assembly, fileName))
            {
                if (stream == null)
                {
                    return null;
                }

                // Reads as UTF-8 unless a byte-order mark names another encoding. A missing
                // resource yields null rather than an exception.
                using (var reader = new StreamReader(stream, Encoding.UTF8, true))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        public static Stream OpenStream(Assembly assembly, string fileName)
        {
            if (assembly == null || string.IsNullOrEmpty(fileName))
            {
                return null;
            }

            foreach (var name in assembly.GetManifestResourceNames())
            {
                // Example: fileName eqclient.defaults.ini matches a resource named
                // Some.Prefix.eqclient.defaults.ini. The first matching name in manifest order
                // wins.
                if (name.EndsWith("." + fileName, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(name, fileName, StringComparison.OrdinalIgnoreCase))
                {
                    return assembly.GetManifestResourceStream(name);
                }
            }

            return null;
        }

        /// <summary>
        /// Reads the first readable file candidate; falls back to the embedded resource.
        /// </summary>
        public static string ReadAllTextWithFileFallback(
            Assembly assembly,
            string fileName,
            params string[] fileCandidates)
        {
            if (fileCandidates != null)
            {
                foreach (var path in fileCandidates)
                {
                    if (string.IsNullOrEmpty(path) || !File.Exists(path))
                    {
                        continue;
                    }

                    // A candidate that exists but cannot be read is skipped without a log line,
                    // and the next one is tried. The embedded copy is used only after every
                    // candidate fails, and it may itself be null.
                    try
                    {
                        return File.ReadAllText(path);
                    }
                    catch
                    {
                    }
                }
            }

            return ReadAllText(assembly, fileName);
        }
    }
}
