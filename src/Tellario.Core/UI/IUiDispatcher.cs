/*
 * Takes actions to run later; ScanViewModel posts each scan progress report through it.
 */
namespace Tellario.Core.UI;

public interface IUiDispatcher
{
    void Post(Action action);
}
