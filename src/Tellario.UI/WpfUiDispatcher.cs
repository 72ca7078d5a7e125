using System.Windows.Threading;
using Tellario.Core.UI;

namespace Tellario.UI;

/// <summary>Runs view-model work on the WPF thread.</summary>
public sealed class WpfUiDispatcher : IUiDispatcher
{
    private readonly Dispatcher _dispatcher;

    public WpfUiDispatcher(Dispatcher dispatcher)
    {
        _dispatcher = dispatcher;
    }

    public void Post(Action action)
    {
        // BeginInvoke queues the action and returns at once, so Post never runs it inline, even on
        // the UI thread.
        _dispatcher.BeginInvoke(action);
    }
}
