/*
 * Contract that maps a file path and size to one RuleMatch.
 */
namespace Tellario.Core.Engine;

public interface IRuleScanner
{
    RuleMatch Match(string path, long size);
}
