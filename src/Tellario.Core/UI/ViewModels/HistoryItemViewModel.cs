/*
 * Wraps one history entry for display, showing its time in local time with a fixed invariant
 * pattern and mapping known entry types to labels.
 */
using System.Globalization;
using Tellario.Core.History;

namespace Tellario.Core.UI.ViewModels;

/// <summary>One row of the History page.</summary>
public sealed class HistoryItemViewModel
{
    public HistoryItemViewModel(HistoryEntry entry)
    {
        Entry = entry;
    }

    public HistoryEntry Entry { get; }

    public string Title => Entry.Title;

    public string Detail => Entry.Detail;

    public string TimeText => Entry.Time.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);

    /// <summary>
    /// Any other type shows its raw type string.
    /// </summary>
    public string KindText => Entry.Type switch
    {
        HistoryEntry.ScanType => "Scan",
        HistoryEntry.DetectionType => "Detection",
        HistoryEntry.QuarantineType => "Quarantine",
        _ => Entry.Type,
    };
}
