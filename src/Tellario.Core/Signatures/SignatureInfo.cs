namespace Tellario.Core.Signatures;

/// <summary>One known-bad thing, as published in a signature database revision.</summary>
public sealed record SignatureInfo(string Name, string Family, int Severity);
