/*
 * Disposable source of change, overflow and failure events; Start takes folders and returns an
 * int.
 */
namespace Tellario.Core.Protection;

internal interface IFileEventSource : IDisposable
{
    event Action<string, FileEventKind> PathChanged;
    event Action<string> Overflow;
    event Action<string, string> Failed;

    int Start(IEnumerable<string> folders);
    void Stop();
}
