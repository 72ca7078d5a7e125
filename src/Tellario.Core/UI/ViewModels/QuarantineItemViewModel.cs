/*
 * Wraps a quarantine entry for the quarantine list, passing its identifiers through and turning
 * raw fields into readable text. Missing or unrecognised values fall back to a fixed label or to
 * the raw value. Subtitle joins the formatted date, the file size and the detection label into one
 * line.
 */
using Tellario.Core.Quarantine;

namespace Tellario.Core.UI.ViewModels;

/// <summary>One quarantined file, as shown in the quarantine list.</summary>
public sealed class QuarantineItemViewModel
{
    public QuarantineItemViewModel(QuarantineEntry entry)
    {
        Entry = entry;
    }

    public QuarantineEntry Entry { get; }

    public string Id => Entry.Id;

    /// <summary>
    /// An empty threat name is shown as "Unknown threat".
    /// </summary>
    public string ThreatName => Entry.ThreatName.Length == 0 ? "Unknown threat" : Entry.ThreatName;

    public string OriginalPath => Entry.OriginalPath;

    public string FileName => System.IO.Path.GetFileName(Entry.OriginalPath);

    public string DateText
    {
        get
        {
            // The timestamp is parsed with the invariant culture and rewritten to minute
            // precision; if it cannot be parsed, the stored string is shown unchanged.
            return DateTime.TryParse(
                Entry.Timestamp,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None,
                out var d)
                ? d.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture)
                : Entry.Timestamp;
        }
    }

    /// <summary>
    /// Any other detection string, including an empty one, reads "detected".
    /// </summary>
    public string DetectionText => Entry.Detection switch
    {
        "signature" => "known threat",
        "yara" => "detection rule",
        "heuristic" => "behaviour analysis",
        _ => "detected",
    };

    public string Subtitle => $"Quarantined {DateText} - {Format.Bytes(Entry.Size)} - {DetectionText}";
}
