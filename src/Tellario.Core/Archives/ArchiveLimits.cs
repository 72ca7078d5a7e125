namespace Tellario.Core.Archives;

/// <summary>How far the engine goes into an archive before it stops unpacking (zip bombs, deep nesting).</summary>
public sealed class ArchiveLimits
{
    public int MaxDepth { get; init; } = 3;
    public int MaxEntries { get; init; } = 1000;
    public long MaxTotalBytes { get; init; } = 200L * 1024 * 1024;
    public int MaxRatio { get; init; } = 100;
}
