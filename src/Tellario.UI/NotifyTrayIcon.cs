using System.Drawing;
using System.Windows.Forms;
using Tellario.Core.UI;

namespace Tellario.UI;

/// <summary>The notification-area icon: a system icon per state, a context menu and balloon notifications.</summary>
public sealed class NotifyTrayIcon : ITrayIcon
{
    private readonly NotifyIcon _icon = new();
    private readonly ContextMenuStrip _menu = new();

    public NotifyTrayIcon()
    {
        // The protected shield shows until the first SetState.
        _icon.Icon = SystemIcons.Shield;
        _icon.Text = "Tellario";
        _icon.ContextMenuStrip = _menu;
        _icon.DoubleClick += (_, _) => OpenRequested?.Invoke();
        _icon.BalloonTipClicked += (_, _) => NotificationClicked?.Invoke();
    }

    public event Action? OpenRequested;
    public event Action<string>? MenuItemClicked;
    public event Action? NotificationClicked;

    public bool Visible
    {
        get => _icon.Visible;
        set => _icon.Visible = value;
    }

    public void SetState(TrayState state, string tooltip)
    {
        // Any state other than Protected or Warning shows the error icon.
        _icon.Icon = state switch
        {
            TrayState.Protected => SystemIcons.Shield,
            TrayState.Warning => SystemIcons.Warning,
            _ => SystemIcons.Error,
        };
        // The notification area refuses tooltips longer than 127 characters.
        _icon.Text = tooltip.Length > 127 ? tooltip[..127] : tooltip;
    }

    public void SetMenu(IReadOnlyList<TrayMenuItem> items)
    {
        _menu.Items.Clear();
        foreach (var item in items)
        {
            // The id is read once here, so the handler raises the id the item had when it was
            // added.
            var id = item.Id;
            _menu.Items.Add(item.Text, null, (_, _) => MenuItemClicked?.Invoke(id));
        }
    }

    public void ShowNotification(string title, string text, NotificationKind kind)
    {
        // ShowBalloonTip throws on empty text, so an empty notification is dropped.
        if (text.Length == 0)
        {
            return;
        }

        var icon = kind switch
        {
            NotificationKind.Warning => ToolTipIcon.Warning,
            NotificationKind.Error => ToolTipIcon.Error,
            _ => ToolTipIcon.Info,
        };
        _icon.ShowBalloonTip(5000, title, text, icon);
    }

    public void Dispose()
    {
        // Hiding before disposing takes the icon out of the notification area right away.
        _icon.Visible = false;
        _icon.Dispose();
        _menu.Dispose();
    }
}
