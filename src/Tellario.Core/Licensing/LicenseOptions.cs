namespace Tellario.Core.Licensing;

/// <summary>Timings of the licence check.</summary>
public sealed class LicenseOptions
{
    /// <summary>How long one verification request may take before it counts as offline.</summary>
    public TimeSpan VerifyTimeout { get; init; } = TimeSpan.FromSeconds(15);

    /// <summary>The wait after start-up before the first background verification.</summary>
    public TimeSpan InitialDelay { get; init; } = TimeSpan.FromMinutes(2);

    /// <summary>The wait between background verifications.</summary>
    public TimeSpan CheckInterval { get; init; } = TimeSpan.FromHours(12);
}
