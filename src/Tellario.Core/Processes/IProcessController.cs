/*
 * Contract to terminate processes for a path and list running executables.
 */
namespace Tellario.Core.Processes;

public interface IProcessController
{
    IReadOnlyList<int> TerminateForPath(string path);
    IReadOnlyList<string> RunningExecutables();
}
