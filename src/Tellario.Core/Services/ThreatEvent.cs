/*
 * Bundles a scan result with an action string and a source string.
 */
using Tellario.Core.Engine;

namespace Tellario.Core.Services;

public sealed record ThreatEvent(ScanResult Result, string Action, string Source);
