/*
 * Rejects patch list paths that could point outside the target folder: empty, rooted, starting
 * with a separator, or containing a "." or ".." segment.
 */
using System;
using System.IO;

namespace CalbeTra.Core
{
    /// <summary>Validates patch list entries before joining with EQ root or staging.</summary>
    public static class PathSafety
    {
        public static bool IsSafeRelativePath(string relativePath)
        {
            if (string.IsNullOrWhiteSpace(relativePath))
                return false;
            var trimmed = relativePath.Trim();

            if (Path.IsPathRooted(trimmed))
                return false;

            // Both slash kinds map to the platform separator, so "maps/../x" and "maps\..\x" are
            // checked alike. Empty segments from doubled slashes are dropped and allowed.
            var normalized = trimmed.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
            if (normalized.StartsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                return false;

            foreach (var segment in normalized.Split(new[] { Path.DirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (segment == ".." || segment == ".")
                    return false;
            }
            return true;
        }
    }
}
