namespace Tellario.Core.Yara;

/// <summary>One matching YARA rule, by its identifier.</summary>
public sealed record YaraHit(string Rule);
