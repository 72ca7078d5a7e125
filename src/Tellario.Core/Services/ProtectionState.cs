namespace Tellario.Core.Services;

public enum ProtectionState
{
    Ok,
    Warning,
    Disabled
}
