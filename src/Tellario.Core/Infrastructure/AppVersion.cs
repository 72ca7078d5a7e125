/*
 * Reports the running assembly's version as major.minor.build, dropping the revision, or "0.0.0"
 * when the assembly carries none.
 */
namespace Tellario.Core.Infrastructure;

public static class AppVersion
{
    /// <summary>This build's version, e.g. "1.0.0".</summary>
    public static string Current { get; } =
        typeof(AppVersion).Assembly.GetName().Version is { } v ? $"{v.Major}.{v.Minor}.{v.Build}" : "0.0.0";
}
