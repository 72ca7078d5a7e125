namespace Tellario.Core.Scanning;

public enum ScanPhase { Enumerating, Scanning }
