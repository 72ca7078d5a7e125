/*
 * Resolves the data and install folders once to absolute paths and derives every other location
 * from them, so settings, licence, signatures, rules, history, quarantine index and the scratch
 * folder all sit under the data folder. EnsureDirectories creates the folders that others write
 * into, and CleanScratch empties the unpack folder on a best-effort basis.
 */
namespace Tellario.Core.Infrastructure;

/// <summary>Where Tellario keeps its data (machine-wide) and where it is installed.</summary>
public sealed class AppPaths
{
    private AppPaths(string dataDir, string installDir)
    {
        DataDir = dataDir;
        InstallDir = installDir;
    }

    public string DataDir { get; }
    public string InstallDir { get; }
    public string SettingsFile => Path.Combine(DataDir, "settings.json");
    public string LicenseFile => Path.Combine(DataDir, "license.dat");
    public string SignaturesFile => Path.Combine(DataDir, "signatures.json");
    public string RulesDir => Path.Combine(DataDir, "rules");
    public string HistoryFile => Path.Combine(DataDir, "history.json");
    public string QuarantineDir => Path.Combine(DataDir, "quarantine");
    public string QuarantineIndex => Path.Combine(QuarantineDir, "index.json");

    /// <summary>Where archive members are unpacked while they are scanned.</summary>
    public string ScratchDir => Path.Combine(DataDir, "scratch");

    /// <summary>Tellario's own folders, never scanned or quarantined.</summary>
    public IReadOnlyList<string> SelfRoots => [InstallDir, DataDir];

    /// <summary>
    /// A null dataDir means a Tellario folder under the machine-wide common application data
    /// folder, and a null installDir means the process's base directory. GetFullPath turns relative
    /// arguments into absolute paths against the current directory.
    /// </summary>
    public static AppPaths Resolve(string? dataDir, string? installDir) => new(
        Path.GetFullPath(dataDir ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Tellario")),
        Path.GetFullPath(installDir ?? AppContext.BaseDirectory));

    public void EnsureDirectories()
    {
        // The folders are created in this order so that each parent exists first. QuarantineIndex
        // needs no entry of its own because it lives in QuarantineDir.
        foreach (string dir in new[] { DataDir, RulesDir, QuarantineDir, ScratchDir })
        {
            Directory.CreateDirectory(dir);
        }
    }

    /// <summary>Removes whatever an earlier run left unpacked in the scratch folder.</summary>
    public void CleanScratch()
    {
        // When the scratch folder is missing or cannot be listed, the outer catch ends the cleanup
        // silently.
        try
        {
            foreach (string entry in Directory.EnumerateFileSystemEntries(ScratchDir))
            {
                // A file still open or locked is skipped and stays until a later cleanup.
                try
                {
                    // Folders are deleted recursively, and anything else is deleted as a file.
                    if (Directory.Exists(entry)) Directory.Delete(entry, true);
                    else File.Delete(entry);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
