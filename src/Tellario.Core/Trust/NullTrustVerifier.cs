namespace Tellario.Core.Trust;

/// <summary>Treats nothing as trusted. For platforms without an Authenticode equivalent.</summary>
public sealed class NullTrustVerifier : ITrustVerifier
{
    public bool IsTrusted(string path) => false;
}
