/*
 * Hashes a file's full content with SHA-256 to lower-case hex, sharing the file so others may
 * still write or delete it.
 */
using System.Security.Cryptography;

namespace Tellario.Core.Infrastructure;

public static class FileHasher
{
    /// <summary>The file's SHA-256 as lower-case hex.</summary>
    public static string Sha256Hex(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }
}
