/*
 * Builds the default folder lists for Quick Scan and real-time protection from the current user's
 * and the machine's special folders. Both lists go through the same filter, which drops folders
 * that resolve to "" or do not exist and keeps one target per normalized path, so a missing
 * Startup folder or a Desktop that resolves to the same path as another entry appears at most
 * once.
 */
using Tellario.Core.Scanning;

namespace Tellario.Core.Policy;

/// <summary>The folders where malware usually lands: what Quick Scan walks and real-time protection watches.</summary>
public static class Locations
{
    /// <summary>
    /// Downloads gets 3, the two Startup folders 1 and the rest 2 as the second ScanTarget
    /// argument.
    /// </summary>
    public static IReadOnlyList<ScanTarget> QuickTargets() => Existing(
    [
        new(Folder(Environment.SpecialFolder.DesktopDirectory), 2),
        new(Downloads(), 3),
        new(Folder(Environment.SpecialFolder.MyDocuments), 2),
        new(Path.GetTempPath(), 2),
        new(Folder(Environment.SpecialFolder.ApplicationData), 2),
        new(Folder(Environment.SpecialFolder.Startup), 1),
        new(Folder(Environment.SpecialFolder.CommonStartup), 1),
    ]);

    /// <summary>The folders real-time protection watches by default.</summary>
    public static IReadOnlyList<string> WatchedFolders() => [.. Existing(
    [
        new(Downloads(), null),
        new(Folder(Environment.SpecialFolder.DesktopDirectory), null),
        new(Path.GetTempPath(), null),
        new(Folder(Environment.SpecialFolder.Startup), null),
    ]).Select(t => t.Path)];

    private static string Folder(Environment.SpecialFolder folder) => Environment.GetFolderPath(folder);

    private static string Downloads()
    {
        string profile = Folder(Environment.SpecialFolder.UserProfile);
        // An empty profile yields "" rather than a relative "Downloads", and Existing then drops
        // it.
        return profile.Length == 0 ? "" : Path.Combine(profile, "Downloads");
    }

    /// <summary>
    /// DistinctBy keeps the first target for each normalized path, so list order decides which
    /// second argument survives a duplicate.
    /// </summary>
    private static IReadOnlyList<ScanTarget> Existing(IEnumerable<ScanTarget> targets) =>
        [.. targets.Where(t => t.Path.Length > 0 && Directory.Exists(t.Path))
                   .DistinctBy(t => ScanPolicy.Normalize(t.Path), StringComparer.OrdinalIgnoreCase)];
}
