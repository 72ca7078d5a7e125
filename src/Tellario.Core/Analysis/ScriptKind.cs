/*
 * Internal enum of script kinds; None is its zero default.
 */
namespace Tellario.Core.Analysis;

internal enum ScriptKind
{
    None,
    PowerShellLike,
    WindowsScriptHost
}
