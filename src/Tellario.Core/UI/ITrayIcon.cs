/*
 * Tray icon contract: state, tooltip, menu and notifications go in, and user actions come back as
 * events.
 */
namespace Tellario.Core.UI;

/// <summary>
/// Protected is the zero value, so a default TrayState reads as Protected.
/// </summary>
public enum TrayState { Protected, Warning, Off }

public enum NotificationKind { Info, Warning, Error }

public interface ITrayIcon : IDisposable
{
    bool Visible { get; set; }
    void SetState(TrayState state, string tooltip);
    void SetMenu(IReadOnlyList<TrayMenuItem> items);
    void ShowNotification(string title, string text, NotificationKind kind);

    event Action OpenRequested;
    event Action<string> MenuItemClicked;
    event Action NotificationClicked;
}
