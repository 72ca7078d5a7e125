using System.Globalization;
using System.Text.Json.Serialization;
using Tellario.Core.Infrastructure;
using Tellario.Core.Quarantine;
using Tellario.Core.Scanning;
using Tellario.Core.Services;

namespace Tellario.Core.History;

/// <summary>One row of the history: a finished scan, a detection or a quarantine action.</summary>
public sealed class HistoryEntry
{
    public const string ScanType = "scan";
    public const string DetectionType = "detection";
    public const string QuarantineType = "quarantine";

    [JsonPropertyName("type")] public string Type { get; set; } = "";
    [JsonPropertyName("time")] public DateTimeOffset Time { get; set; }
    [JsonPropertyName("title")] public string Title { get; set; } = "";
    [JsonPropertyName("detail")] public string Detail { get; set; } = "";
}

/// <summary>
/// The history file (JSON, oldest first on disk), kept to the newest <c>maxEntries</c>. Every call re-reads the file, so
/// an elevated copy of Tellario writing to it at the same time is not overwritten by a stale copy.
/// Writes throw <see cref="IOException"/>/<see cref="UnauthorizedAccessException"/>; callers decide whether that matters.
/// </summary>
public sealed class ScanHistory
{
    private readonly string _file;
    private readonly int _maxEntries;
    private readonly object _lock = new();

    public ScanHistory(string file, int maxEntries)
    {
        _file = file;
        _maxEntries = Math.Max(1, maxEntries);
    }

    public void AddScan(ScanSummary summary)
    {
        string kind = summary.Kind switch
        {
            ScanKind.RootsScan => "Drive",
            _ => summary.Kind.ToString(),
        };
        string detail = string.Create(CultureInfo.InvariantCulture,
            $"{summary.Status} - {summary.Scanned:N0} files scanned, {summary.Threats.Count} threat(s)");
        if (summary.Errors > 0) detail += string.Create(CultureInfo.InvariantCulture, $", {summary.Errors} error(s)");
        detail += string.Create(CultureInfo.InvariantCulture, $", {summary.Seconds:0.0} s");
        if (summary.Error.Length > 0) detail += " - " + summary.Error;
        Add(HistoryEntry.ScanType, kind + " scan", detail);
    }

    public void AddDetection(ThreatEvent threat)
    {
        var result = threat.Result;
        string path = result.Inner.Length > 0 ? result.Path + " -> " + result.Inner : result.Path;
        Add(HistoryEntry.DetectionType, NameOf(result.ThreatName), $"{path} - {threat.Action} ({threat.Source})");
    }

    public void AddQuarantineAction(QuarantineEntry entry, string action, string actor)
    {
        string title = action.Length == 0 ? "" : char.ToUpperInvariant(action[0]) + action[1..];
        Add(HistoryEntry.QuarantineType, $"{title}: {NameOf(entry.ThreatName)}", $"{entry.OriginalPath} - by {actor}");
    }

    /// <summary>Newest first.</summary>
    public IReadOnlyList<HistoryEntry> List()
    {
        lock (_lock)
        {
            var entries = Load();
            entries.Reverse();
            return entries;
        }
    }

    /// <summary>Empties the history. An unwritable history file is left as it was (the page then still lists it).</summary>
    public void Clear()
    {
        lock (_lock)
        {
            try
            {
                JsonStore.WriteAtomic(_file, new List<HistoryEntry>());
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    private static string NameOf(string threatName) => threatName.Length == 0 ? "Unknown threat" : threatName;

    private List<HistoryEntry> Load() => JsonStore.Read(_file, new List<HistoryEntry>());

    private void Add(string type, string title, string detail)
    {
        lock (_lock)
        {
            var entries = Load();
            entries.Add(new HistoryEntry { Type = type, Time = DateTimeOffset.Now, Title = title, Detail = detail });
            if (entries.Count > _maxEntries)
            {
                entries.RemoveRange(0, entries.Count - _maxEntries);
            }
            JsonStore.WriteAtomic(_file, entries);
        }
    }
}
