/*
 * Shows the quarantine store's entries and lets the user restore one, delete one, or empty all,
 * each after a confirm dialog. Each successful action is written to history on a best-effort
 * basis. Done then reloads the list and raises Changed, which the main view model turns into an
 * app-wide refresh. When the store throws NeedsElevationException, OfferElevation can relaunch the
 * app elevated with an action flag and the item id. Any other QuarantineException has its message
 * shown to the user.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Tellario.Core.Quarantine;
using Tellario.Core.Services;

namespace Tellario.Core.UI.ViewModels;

public sealed class QuarantineViewModel : PageViewModel
{
    private readonly TellarioCore _core;
    private readonly IDialogService _dialogs;
    private readonly IAppControl _app;
    private readonly IQuarantineStore _store;

    private QuarantineItemViewModel? _selected;

    public ObservableCollection<QuarantineItemViewModel> Items { get; } = new();

    public QuarantineViewModel(TellarioCore core, IDialogService dialogs, IAppControl app, IQuarantineStore? store = null)
        : base("Quarantine", "Files Tellario has locked away")
    {
        _core = core;
        _dialogs = dialogs;
        _app = app;
        // An explicitly passed store replaces the core's quarantine for every list, restore and
        // delete.
        _store = store ?? core.Quarantine;

        // Restore and Delete need a selection, and the SelectedItem setter re-raises their
        // availability. DeleteAll depends on Items, so Refresh re-raises it.
        RestoreCommand = new RelayCommand(Restore, () => SelectedItem is not null);
        DeleteCommand = new RelayCommand(Delete, () => SelectedItem is not null);
        DeleteAllCommand = new RelayCommand(DeleteAll, () => Items.Count > 0);

        Refresh();
    }

    public bool IsEmpty => Items.Count == 0;

    public string SummaryText => Items.Count == 0
        ? "The quarantine is empty."
        : $"{Items.Count} file(s) in quarantine";

    public QuarantineItemViewModel? SelectedItem
    {
        get => _selected;
        set
        {
            if (!SetProperty(ref _selected, value)) return;
            (RestoreCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (DeleteCommand as RelayCommand)?.RaiseCanExecuteChanged();
        }
    }

    public ICommand RestoreCommand { get; }
    public ICommand DeleteCommand { get; }
    public ICommand DeleteAllCommand { get; }

    /// <summary>Raised when the quarantine changes, so the rest of the app can refresh.</summary>
    public event Action? Changed;

    public override void Refresh()
    {
        // Refresh creates new item view models, so the selection is carried over by id. If the
        // entry is gone, the selection becomes null, which also disables Restore and Delete.
        var keepId = SelectedItem?.Id;

        Items.Clear();
        foreach (var entry in _store.List())
        {
            Items.Add(new QuarantineItemViewModel(entry));
        }

        SelectedItem = keepId is null ? null : Items.FirstOrDefault(i => i.Id == keepId);

        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(SummaryText));
        (DeleteAllCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }

    private void Restore()
    {
        var item = SelectedItem;
        if (item is null) return;

        var answer = _dialogs.Confirm(
            "Restore file",
            $"Restore \"{item.FileName}\"?{Environment.NewLine}{Environment.NewLine}" +
            $"It was detected as {item.ThreatName}. " +
            "Restoring puts a possibly harmful file back where it was.");
        if (!answer) return;

        try
        {
            // Restore returns the path the file went back to, which is used both in the dialog and
            // as the exclusion entry.
            var restoredTo = _store.Restore(item.Id);
            // The action is recorded before the exclusion question, so declining the exclusion
            // still leaves a history record.
            Record(item, "restored");

            var addExclusion = _dialogs.Confirm(
                "Exclude from future scans?",
                $"The file was restored to:{Environment.NewLine}{restoredTo}{Environment.NewLine}{Environment.NewLine}" +
                "Add it to the exclusion list so Tellario does not flag it again?");
            if (addExclusion)
            {
                _core.Policy.AddExclusion(restoredTo);
            }

            // Done runs only on success; when either catch below runs, the list is not reloaded.
            Done();
        }
        catch (NeedsElevationException)
        {
            // The elevated copy receives "--restore" followed by the item id.
            OfferElevation(item, "--restore");
        }
        catch (QuarantineException e)
        {
            _dialogs.ShowMessage("Restore", e.Message);
        }
    }

    private void Delete()
    {
        var item = SelectedItem;
        if (item is null) return;

        var answer = _dialogs.Confirm(
            "Delete file",
            $"Delete \"{item.FileName}\" permanently? This cannot be undone.");
        if (!answer) return;

        try
        {
            _store.Delete(item.Id);
            Record(item, "deleted");
            Done();
        }
        catch (NeedsElevationException)
        {
            OfferElevation(item, "--delete");
        }
        catch (QuarantineException e)
        {
            _dialogs.ShowMessage("Delete", e.Message);
        }
    }

    private void DeleteAll()
    {
        if (Items.Count == 0) return;

        var answer = _dialogs.Confirm(
            "Empty quarantine",
            $"Delete all {Items.Count} quarantined file(s) permanently? This cannot be undone.");
        if (!answer) return;

        var deleted = 0;
        var needsElevation = 0;
        var failures = new List<string>();

        // Iterates a copy of Items and tries each entry on its own, so one failure does not stop
        // the remaining deletions.
        foreach (var item in Items.ToList())
        {
            try
            {
                _store.Delete(item.Id);
                Record(item, "deleted");
                deleted++;
            }
            catch (NeedsElevationException)
            {
                // Items that need elevation are only counted; no relaunch is offered here, and the
                // summary asks the user to delete them one by one.
                needsElevation++;
            }
            catch (QuarantineException e)
            {
                failures.Add($"{item.FileName}: {e.Message}");
            }
        }

        // Runs even when nothing was deleted, so the reloaded list shows exactly what remains.
        Done();

        // A summary appears only when something failed. For example, with 5 items where 3 are
        // deleted, 1 needs elevation and 1 throws, the text is "3 file(s) deleted." followed by
        // the elevation line and one "name: message" line.
        if (needsElevation > 0 || failures.Count > 0)
        {
            var text = $"{deleted} file(s) deleted.";
            if (needsElevation > 0)
            {
                text += $"{Environment.NewLine}{needsElevation} file(s) need administrator rights: " +
                        "select them one by one and delete them.";
            }
            if (failures.Count > 0)
            {
                text += Environment.NewLine + string.Join(Environment.NewLine, failures);
            }
            _dialogs.ShowMessage("Empty quarantine", text);
        }
    }

    private void OfferElevation(QuarantineItemViewModel item, string flag)
    {
        // The app is already elevated, so relaunching could not help; the user is told instead.
        if (_app.IsAdministrator)
        {
            _dialogs.ShowMessage("Tellario", "Windows still refuses this change, even with administrator rights.");
            return;
        }

        var answer = _dialogs.Confirm(
            "Administrator rights needed",
            "This can only be done with administrator rights. Open an elevated copy of Tellario to do it now?");
        if (!answer) return;

        // The argument looks like "--delete " plus the id. A false return is reported as a
        // cancelled elevation.
        if (!_app.RelaunchElevated(flag + " " + item.Id))
        {
            _dialogs.ShowMessage("Tellario", "The elevation was cancelled. Nothing was changed.");
        }
    }

    private void Record(QuarantineItemViewModel item, string action)
    {
        try
        {
            // Only IO and access errors are swallowed here; any other exception type still reaches
            // the caller.
            _core.History.AddQuarantineAction(item.Entry, action, "user");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // The history is not worth failing the action over.
        }
    }

    /// <summary>
    /// Reloads this page first, then notifies listeners through Changed.
    /// </summary>
    private void Done()
    {
        Refresh();
        Changed?.Invoke();
    }
}
