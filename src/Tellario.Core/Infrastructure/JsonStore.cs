using System.Text.Json;

namespace Tellario.Core.Infrastructure;

/// <summary>Small JSON files: read with a fallback, written atomically.</summary>
public static class JsonStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>The file's content, or <paramref name="fallback"/> when it is missing, unreadable or corrupt.</summary>
    public static T Read<T>(string path, T fallback)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return JsonSerializer.Deserialize<T>(stream, Options) ?? fallback;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return fallback;
        }
    }

    /// <summary>Writes a temp file beside the target, then replaces the target with it.</summary>
    public static void WriteAtomic<T>(string path, T value) => WriteBytesAtomic(path, JsonSerializer.SerializeToUtf8Bytes(value, Options));

    /// <summary>Writes a temp file beside the target, then replaces the target with it.</summary>
    public static void WriteBytesAtomic(string path, byte[] content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temp, content);
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
}
