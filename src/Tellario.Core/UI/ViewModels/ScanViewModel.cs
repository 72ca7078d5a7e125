using Tellario.Core.Scanning;

namespace Tellario.Core.UI.ViewModels;

public delegate Task<ScanSummary> ScanRunner(ScanKind kind, IReadOnlyList<string> paths, IProgress<ScanProgress> progress, CancellationToken ct);
