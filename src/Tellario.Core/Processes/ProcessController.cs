/*
 * Lists the executables behind running processes and kills the processes running a given file.
 * Before killing, it refuses the program's own executable and any protected system process name
 * inside the Windows folder, and it always skips the current process by id. Both operations read
 * each executable through ExecutableOf, which yields null for a process whose main module cannot
 * be read, and dispose each Process object after use.
 */
using System.ComponentModel;
using System.Diagnostics;
using Tellario.Core.Policy;

namespace Tellario.Core.Processes;

/// <summary>The running processes: their executables (for Quick Scan) and stopping the ones that run a threat.</summary>
public sealed class ProcessController : IProcessController
{
    private readonly string _systemRoot;
    private readonly string? _ownExecutable;

    public ProcessController(string systemRoot, string? ownExecutable = null)
    {
        _systemRoot = systemRoot;
        _ownExecutable = ownExecutable;
    }

    public IReadOnlyList<string> RunningExecutables()
    {
        var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                if (ExecutableOf(process) is { } path) found.Add(path);
            }
        }
        return [.. found];
    }

    /// <summary>Kills the processes running this file, never this process nor a protected system process.</summary>
    public IReadOnlyList<int> TerminateForPath(string path)
    {
        // Paths are compared as normalized full paths, case-insensitively; a protected name
        // outside the Windows folder, such as a copied svchost.exe in Downloads, can still be
        // killed.
        string target = ScanPolicy.Normalize(path);
        string name = Path.GetFileName(target);
        if (_ownExecutable is not null && string.Equals(target, ScanPolicy.Normalize(_ownExecutable), StringComparison.OrdinalIgnoreCase))
            return [];
        if (ProtectedProcesses.Names.Contains(name) && _systemRoot.Length > 0
            && ScanPolicy.IsUnder(target, ScanPolicy.Normalize(_systemRoot)))
            return [];

        var killed = new List<int>();
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                // Skips the current process by id even when no own executable was given.
                if (process.Id == Environment.ProcessId) continue;
                if (ExecutableOf(process) is not { } exe
                    || !string.Equals(ScanPolicy.Normalize(exe), target, StringComparison.OrdinalIgnoreCase)) continue;
                try
                {
                    process.Kill();
                    // Waits up to five seconds for the exit; the id is recorded whether or not the
                    // process ended in that time.
                    process.WaitForExit(5000);
                    killed.Add(process.Id);
                }
                catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or NotSupportedException)
                {
                    // Gone already, or not ours to stop.
                }
            }
        }
        return killed;
    }

    private static string? ExecutableOf(Process process)
    {
        try
        {
            // An empty file name counts as unknown, the same as a module that cannot be read.
            return process.MainModule?.FileName is { Length: > 0 } file ? file : null;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or NotSupportedException)
        {
            return null;
        }
    }
}
