using System.Windows;
using Microsoft.Win32;
using Tellario.Core.UI;

namespace Tellario.UI;

/// <summary>File and folder pickers and message boxes; each is owned by the active window.</summary>
public sealed class WpfDialogService : IDialogService
{
    public IReadOnlyList<string> PickFiles()
    {
        var dialog = new OpenFileDialog { Title = "Choose files", Multiselect = true };
        // A cancelled dialog yields an empty list, never null.
        return dialog.ShowDialog() == true ? dialog.FileNames : [];
    }

    public string? PickFolder()
    {
        var dialog = new OpenFolderDialog { Title = "Choose a folder" };
        // A cancelled dialog yields null.
        return dialog.ShowDialog() == true ? dialog.FolderName : null;
    }

    public bool Confirm(string title, string message)
    {
        // Only Yes confirms; any other result counts as no.
        return MessageBox.Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
    }

    public void ShowMessage(string title, string message)
    {
        MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Information);
    }
}
