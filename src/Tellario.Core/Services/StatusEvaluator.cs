/*
 * Builds a displayable protection status by collecting one reason string per failing check and
 * deriving a state from them. The checks are toggle off, pending threats, stale signatures and
 * expired licence.
 */
using Tellario.Core.Engine;
using Tellario.Core.Infrastructure;

namespace Tellario.Core.Services;

/// <summary>
/// Numeric values are explicit and do not follow declaration order.
/// </summary>
public enum ProtectionState
{
    Warning = 1,
    Active = 0,
    Disabled = 2
}

/// <summary>The protection status as decided by <see cref="StatusEvaluator.Evaluate"/>.</summary>
public sealed record ProtectionStatus(ProtectionState State, string Headline, IReadOnlyList<string> Reasons);

public sealed class StatusEvaluator
{
    /// <summary>
    /// The comparison is strictly greater: a database 14 days old passes, and one 15 days old is
    /// reported as stale.
    /// </summary>
    public const int SignatureStaleDays = 14;

    private readonly AppSettings _settings;
    private readonly ThreatHandler _handler;
    private readonly DetectionEngine _engine;
    private readonly Func<bool> _isLicenseExpired;

    public StatusEvaluator(AppSettings settings, ThreatHandler handler, DetectionEngine engine, Func<bool> isLicenseExpired)
    {
        _settings = settings;
        _handler = handler;
        _engine = engine;
        _isLicenseExpired = isLicenseExpired;
    }

    public ProtectionStatus Evaluate(DateTimeOffset? now = null)
    {
        var reasons = new List<string>();
        bool enabled = _settings.ProtectionEnabled;
        if (!enabled)
        {
            reasons.Add("Protection is turned off");
        }

        int pending = _handler.Pending.Count;
        if (pending > 0)
        {
            reasons.Add($"{pending} detected threat(s) need attention");
        }

        // A null age adds no reason. The optional now is passed through unchanged.
        int? ageDays = _engine.SignatureAgeDays(now);
        if (ageDays is int days && days > SignatureStaleDays)
        {
            reasons.Add($"Signature database is {days} days old - update it");
        }

        if (_isLicenseExpired())
        {
            reasons.Add("Pro license expired");
        }

        // Disabled wins over any other reason; any other reason (pending threat/stale/expired) turns Active into Warning.
        var state = !enabled ? ProtectionState.Disabled : reasons.Count > 0 ? ProtectionState.Warning : ProtectionState.Active;
        // Example: enabled with 2 pending threats gives Warning, the headline "ACTION REQUIRED"
        // and one reason. Disabled gives Disabled with the same headline.
        return new ProtectionStatus(state, state == ProtectionState.Active ? "YOUR PC IS PROTECTED" : "ACTION REQUIRED", reasons);
    }
}
