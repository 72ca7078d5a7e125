using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace Tellario.Core.Licensing;

/// <summary>
/// Fernet tokens (version 0x80, big-endian timestamp, IV, AES-128-CBC with PKCS7, HMAC-SHA256 over all of that;
/// base64url) under a key bound to this machine, so a licence file copied to another PC does not open.
/// </summary>
public static class FernetCrypto
{
    private const byte Version = 0x80;
    private const int HeaderLength = 1 + 8 + 16;
    private const int MacLength = 32;
    private const int Iterations = 100_000;
    private static readonly byte[] Salt = Encoding.UTF8.GetBytes("Tellario.License.v1");

    /// <summary>The 32-byte Fernet key for a machine: the first half signs, the second half encrypts.</summary>
    public static byte[] DeriveKey(string machineId) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(machineId), Salt, Iterations, HashAlgorithmName.SHA256, 32);

    public static string Encrypt(byte[] plain, byte[] key)
    {
        if (key.Length != 32) throw new ArgumentException("A Fernet key is 32 bytes.", nameof(key));

        byte[] iv = RandomNumberGenerator.GetBytes(16);
        using var aes = Aes.Create();
        aes.Key = key[16..];
        byte[] cipher = aes.EncryptCbc(plain, iv, PaddingMode.PKCS7);

        byte[] token = new byte[HeaderLength + cipher.Length + MacLength];
        token[0] = Version;
        BinaryPrimitives.WriteInt64BigEndian(token.AsSpan(1, 8), DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        iv.CopyTo(token, 9);
        cipher.CopyTo(token, HeaderLength);
        HMACSHA256.HashData(key[..16], token.AsSpan(0, HeaderLength + cipher.Length), token.AsSpan(HeaderLength + cipher.Length));
        return Convert.ToBase64String(token).Replace('+', '-').Replace('/', '_');
    }

    /// <summary>The plain text, or null when the token is malformed, from another key or altered in any way.</summary>
    public static byte[]? TryDecrypt(byte[] token, byte[] key)
    {
        if (key.Length != 32) return null;

        string text = Encoding.ASCII.GetString(token).Trim();
        if (text.Contains('+') || text.Contains('/')) return null; // base64url only
        text = text.Replace('-', '+').Replace('_', '/');
        text = text.PadRight(text.Length + (4 - text.Length % 4) % 4, '=');
        byte[] data = new byte[text.Length * 3 / 4];
        if (!Convert.TryFromBase64String(text, data, out int length)) return null;

        int cipherLength = length - HeaderLength - MacLength;
        if (cipherLength < 16 || cipherLength % 16 != 0 || data[0] != Version) return null;

        Span<byte> mac = stackalloc byte[MacLength];
        HMACSHA256.HashData(key.AsSpan(0, 16), data.AsSpan(0, HeaderLength + cipherLength), mac);
        if (!CryptographicOperations.FixedTimeEquals(mac, data.AsSpan(HeaderLength + cipherLength, MacLength))) return null;

        try
        {
            using var aes = Aes.Create();
            aes.Key = key[16..];
            return aes.DecryptCbc(data.AsSpan(HeaderLength, cipherLength), data.AsSpan(9, 16), PaddingMode.PKCS7);
        }
        catch (CryptographicException)
        {
            return null;
        }
    }
}
