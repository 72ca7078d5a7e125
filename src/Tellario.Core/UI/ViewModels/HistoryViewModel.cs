/*
 * Lists the core's history entries as item view models, filtered to scans, detections or
 * everything, and offers a confirmed clear of the whole history. The filter can be set directly or
 * through SetFilterCommand. Either way the Filter setter calls Refresh, which rebuilds Items from
 * a fresh read of the history and then re-raises the derived count properties and the clear
 * command's availability.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Tellario.Core.History;

namespace Tellario.Core.UI.ViewModels;

public sealed class HistoryViewModel : PageViewModel
{
    private readonly Tellario.Core.Services.TellarioCore _core;
    private readonly IDialogService _dialogs;
    private HistoryFilter _filter;

    public ObservableCollection<HistoryItemViewModel> Items { get; } = new();

    public HistoryViewModel(Tellario.Core.Services.TellarioCore core, IDialogService dialogs)
        : base("History", "Scans and detections")
    {
        _core = core;
        _dialogs = dialogs;
        // The parameter must be a string naming a HistoryFilter member, matched
        // case-insensitively, so "scans" selects Scans. Any other parameter, or an unknown name,
        // leaves the filter unchanged.
        SetFilterCommand = new RelayCommand(p => { if (p is string key && Enum.TryParse<HistoryFilter>(key, true, out var f)) Filter = f; });
        // Availability checks the service's full list rather than Items, so Clear stays enabled
        // even when the current filter hides every entry.
        ClearCommand = new RelayCommand(Clear, () => _core.History.List().Count > 0);
        Refresh();
    }

    public bool IsEmpty => Items.Count == 0;

    public string CountText => Items.Count == 1 ? "1 entry" : $"{Items.Count} entries";

    public HistoryFilter Filter
    {
        get => _filter;
        set
        {
            // SetProperty returns false for an unchanged value, so choosing the current filter
            // again skips the rebuild.
            if (!SetProperty(ref _filter, value)) return;
            OnPropertyChanged(nameof(FilterText));
            Refresh();
        }
    }

    public string FilterText => _filter switch
    {
        HistoryFilter.Scans => "Showing scans",
        HistoryFilter.Detections => "Showing detections",
        _ => "Showing everything",
    };

    public ICommand SetFilterCommand { get; }
    public ICommand ClearCommand { get; }

    public override void Refresh()
    {
        Items.Clear();
        foreach (var entry in _core.History.List())
        {
            // An entry whose type is not ScanType counts as a detection. Any filter value other
            // than Scans or Detections lets every entry through.
            var isScan = entry.Type == HistoryEntry.ScanType;
            if (_filter == HistoryFilter.Scans && !isScan) continue;
            if (_filter == HistoryFilter.Detections && isScan) continue;

            Items.Add(new HistoryItemViewModel(entry));
        }

        // Changing Items does not raise these derived properties, so they are raised by hand after
        // each rebuild.
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(CountText));
        (ClearCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }

    private void Clear()
    {
        if (!_dialogs.Confirm("Clear history", "Delete the whole history? The quarantine is not affected."))
        {
            return;
        }
        _core.History.Clear();
        // Reloading after the clear empties Items and disables ClearCommand.
        Refresh();
    }
}
