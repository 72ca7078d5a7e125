/*
 * Public enum of app operations; None, listed first, is the default.
 */
namespace Tellario.Core.Integration;

public enum AppOperation
{
    None,
    RestoreQuarantined,
    DeleteQuarantined,
    RegisterMenuAllUsers,
    UnregisterMenuAllUsers
}
