namespace Tellario.Core.Scanning;

public enum ScanKind { Quick, Full, Custom }
