/*
 * Holds one quarantine record, serialized to JSON under fixed snake_case names set by
 * JsonPropertyName. Renaming a C# property keeps the stored format, but changing an attribute name
 * breaks reading existing records. Strings default to empty and lists to empty, so fields that are
 * absent do not come back as null.
 */
using System.Text.Json.Serialization;

namespace Tellario.Core.Quarantine;

public sealed class QuarantineEntry
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("original_path")] public string OriginalPath { get; set; } = "";
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
    [JsonPropertyName("threat_name")] public string ThreatName { get; set; } = "";
    [JsonPropertyName("yara_rule")] public string YaraRule { get; set; } = "";
    /// <summary>How the threat was detected. Empty when unknown.</summary>
    [JsonPropertyName("detection")] public string Detection { get; set; } = "";
    [JsonPropertyName("score")] public int Score { get; set; }
    [JsonPropertyName("reasons")] public List<string> Reasons { get; set; } = [];
    [JsonPropertyName("timestamp")] public string Timestamp { get; set; } = "";
    [JsonPropertyName("size")] public long Size { get; set; }
    [JsonPropertyName("stored_as")] public string StoredAs { get; set; } = "";
    [JsonPropertyName("terminated_pids")] public List<int> TerminatedPids { get; set; } = [];
}
