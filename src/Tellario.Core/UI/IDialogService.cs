/*
 * Pickers, confirmations and messages; ScanViewModel treats a null or empty folder as no choice.
 */
namespace Tellario.Core.UI;

public interface IDialogService
{
    IReadOnlyList<string> PickFiles();
    string? PickFolder();
    bool Confirm(string title, string message);
    void ShowMessage(string title, string message);
}
