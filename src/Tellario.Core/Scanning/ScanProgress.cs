/*
 * Enums name a scan's kind and phase, and a positional record holds one progress snapshot. Total,
 * Fraction and EtaSeconds are nullable, and the last two default to null.
 */
using Tellario.Core.Engine;

namespace Tellario.Core.Scanning;

public enum ScanKind { Quick, Full, Folder, Custom, RootsScan }

public enum ScanPhase { Collecting, Scanning, Finished }

/// <summary>
/// An immutable snapshot of scan progress.
/// </summary>
public sealed record ScanProgress(
    ScanPhase Phase,
    ScanKind Kind,
    int Found,
    int Processed,
    int? Total,
    int Scanned,
    int Threats,
    string Current,
    double ElapsedSeconds,
    double? Fraction = null,
    double? EtaSeconds = null);
