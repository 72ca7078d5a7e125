/*
 * A positional record for one scan path, where MaxDepth is nullable, AllTypes defaults to false
 * and Filtered to true.
 */
namespace Tellario.Core.Scanning;

public sealed record ScanTarget(string Path, int? MaxDepth, bool AllTypes = false, bool Filtered = true);
