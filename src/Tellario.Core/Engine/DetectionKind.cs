/*
 * Four detection kinds; None comes first, so it is the enum's default value.
 */
namespace Tellario.Core.Engine;

public enum DetectionKind
{
    None,
    Signature,
    Yara,
    Heuristic
}
