namespace Tellario.Core.UI.ViewModels;

/// <summary>A single page that can be shown in the main window.</summary>
public abstract class PageViewModel : ObservableObject
{
    protected PageViewModel(string title, string subtitle = "")
    {
        Title = title;
        Subtitle = subtitle;
    }

    public string Title { get; protected set; }

    public string Subtitle { get; }

    /// <summary>Reloads the page from the services underneath.</summary>
    public virtual void Refresh()
    {
    }
}

/// <summary>An entry in the left navigation pane.</summary>
public sealed class NavItem
{
    public NavItem(string title, string glyph, PageViewModel page)
    {
        Title = title;
        Glyph = glyph;
        Page = page;
    }

    public string Title { get; }

    /// <summary>Segoe Fluent Icons / Segoe MDL2 glyph.</summary>
    public string Glyph { get; }

    public PageViewModel Page { get; }
}
