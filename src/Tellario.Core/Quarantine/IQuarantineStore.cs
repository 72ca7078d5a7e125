/*
 * Contracts for listing, getting, restoring and deleting quarantine entries, plus locking and
 * unlocking paths.
 */
namespace Tellario.Core.Quarantine;

public interface IQuarantineStore
{
    IReadOnlyList<QuarantineEntry> List();
    QuarantineEntry? Get(string id);
    string Restore(string id);
    void Delete(string id);
}

public interface IAclLocker
{
    bool LockDown(string path);
    bool Unlock(string path);
}
