/*
 * Holds the active database, initially Empty. Replace swaps the reference, and volatile publishes
 * the new reference to other threads.
 */
namespace Tellario.Core.Signatures;

/// <summary>The currently active signature set.</summary>
public sealed class SignatureStore
{
    private volatile SignatureDatabase _current = SignatureDatabase.Empty;

    public SignatureDatabase Current => _current;

    public void Replace(SignatureDatabase db) => _current = db;
}
