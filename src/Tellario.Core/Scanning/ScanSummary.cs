using Tellario.Core.Engine;

namespace Tellario.Core.Scanning;

public sealed class ScanSummary
{
    public ScanKind Kind { get; init; }
    public int Scanned { get; set; }
    public List<ScanResult> Threats { get; } = [];
    public int Errors { get; set; }
    public bool Cancelled { get; set; }
    public double Seconds { get; set; }
    public string Error { get; set; } = "";
    public bool Pro { get; init; }

    /// <summary>
    /// How many files the scan set out to inspect, or null while that is not yet known.
    /// </summary>
    public int? Total { get; set; }

    public string Status
    {
        get
        {
            if (Cancelled) return "Cancelled";
            if (Errors > 0 && Scanned == 0 && Threats.Count == 0) return "Failed";
            return Threats.Count > 0 ? "Threats Found" : "Clean";
        }
    }
}
