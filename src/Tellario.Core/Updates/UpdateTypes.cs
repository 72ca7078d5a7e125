namespace Tellario.Core.Updates;

/// <summary>Where the updater looks and how often the background cycle runs.</summary>
public sealed class UpdaterOptions
{
    /// <summary>The signature document: signatures.json plus optional <c>"rules": { "name.yar": "rule text" }</c>.</summary>
    public string SignaturesUrl { get; init; } = "https://tellario.example/updates/signatures.json";

    /// <summary>The version document: <c>{ "version", "url", "sha256", "release_notes" }</c>.</summary>
    public string VersionUrl { get; init; } = "https://tellario.example/updates/version.json";

    public TimeSpan InitialDelay { get; init; } = TimeSpan.FromMinutes(2);
    public TimeSpan Interval { get; init; } = TimeSpan.FromHours(6);

    /// <summary>How long checks that are not forced wait after a failed one.</summary>
    public TimeSpan Backoff { get; init; } = TimeSpan.FromHours(1);
}

public sealed record UpdateResult(UpdateOutcome Outcome, string Message, AppUpdateInfo? App = null);

/// <summary>A published program version and where its installer is.</summary>
public sealed record AppUpdateInfo(string Version, string Url, string Sha256, string ReleaseNotes);

/// <summary>An installer download that was refused or failed; the message is for the user.</summary>
public sealed class UpdateException : Exception
{
    public UpdateException(string message) : base(message) { }

    public UpdateException(string message, Exception inner) : base(message, inner) { }
}
