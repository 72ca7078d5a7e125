/*
 * Contract that answers whether a given path is trusted.
 */
namespace Tellario.Core.Trust;

public interface ITrustVerifier
{
    bool IsTrusted(string path);
}
