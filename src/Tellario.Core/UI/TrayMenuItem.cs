namespace Tellario.Core.UI;

/// <summary>One entry of the tray icon's menu; <see cref="ITrayIcon.MenuItemClicked"/> reports its <see cref="Id"/>.</summary>
public sealed record TrayMenuItem(string Id, string Text);
