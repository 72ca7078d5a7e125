/*
 * Three verdicts; Clean comes first, so it is the enum's default value.
 */
namespace Tellario.Core.Engine;

public enum Verdict
{
    Clean,
    Suspicious,
    Malware
}
