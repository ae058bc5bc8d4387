/*
 * Hashes a file's contents with MD5 and returns the 16-byte digest as 32 uppercase hex characters,
 * for comparison with manifest hashes. Any failure, such as a missing or unreadable file, yields
 * null instead of an exception.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace CalbeTra.Core
{
    /// <summary>MD5 matching manifest hashes.</summary>
    public static class Md5Hasher
    {
        public static string ComputeFileHash(string filePath)
        {
            try
            {
                using (var md5 = MD5.Create())
                using (var stream = File.OpenRead(filePath))
                {
                    byte[] hash = md5.ComputeHash(stream);
                    var sb = new StringBuilder(hash.Length * 2);
                    foreach (var b in hash)
                        sb.Append(b.ToString("X2"));
                    return sb.ToString();
                }
            }
            catch
            {
                return null;
            }
        }
    }
}
