/*
 * Compiles rule files into disposable rules, each scanning one path for hits.
 */
namespace Tellario.Core.Yara;

internal interface IYaraBackend : IDisposable
{
    IYaraRules Compile(IReadOnlyList<string> files);
}

internal interface IYaraRules : IDisposable
{
    IReadOnlyList<YaraHit> Scan(string path);
}
