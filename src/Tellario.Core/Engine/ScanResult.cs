namespace Tellario.Core.Engine;

/// <summary>What <see cref="DetectionEngine.ScanFile"/> found out about one file.</summary>
public sealed class ScanResult
{
    public string Path { get; set; } = "";

    /// <summary>The member inside an archive that the verdict is about; "" for the file itself.</summary>
    public string Inner { get; set; } = "";

    public string Sha256 { get; set; } = "";
    public string ThreatName { get; set; } = "";
    public string YaraRule { get; set; } = "";
    public DetectionKind Detection { get; set; }
    public Verdict Verdict { get; set; }
    public int Score { get; set; }
    public List<string> Reasons { get; set; } = [];

    /// <summary>Why the file could not be read; "" when it was.</summary>
    public string Error { get; set; } = "";

    /// <summary>Why the file was not scanned (excluded, cancelled); "" when it was.</summary>
    public string Skipped { get; set; } = "";

    /// <summary>How many archive members were scanned along with the file.</summary>
    public int Members { get; set; }

    public bool IsThreat => Verdict != Verdict.Clean;
}
