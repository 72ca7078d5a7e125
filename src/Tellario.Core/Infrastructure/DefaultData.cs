namespace Tellario.Core.Infrastructure;

/// <summary>The signature set and YARA rules that ship inside the library, written to the data folder where missing.</summary>
public static class DefaultData
{
    public static void Seed(AppPaths paths)
    {
        Write("signatures.json", paths.SignaturesFile);
        Write("default.yar", Path.Combine(paths.RulesDir, "default.yar"));
    }

    private static void Write(string resource, string target)
    {
        if (File.Exists(target)) return;

        try
        {
            using var source = typeof(DefaultData).Assembly.GetManifestResourceStream("Tellario.Core.Resources." + resource)!;
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            using var file = new FileStream(target, FileMode.CreateNew, FileAccess.Write);
            source.CopyTo(file);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Another instance seeded it first, or the data folder is read-only: the engine loads what is there.
        }
    }
}
