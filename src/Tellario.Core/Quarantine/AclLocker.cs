/*
 * Two interchangeable ways to restrict and restore a file's access rights: one reports success
 * without acting, the other runs the Windows icacls tool through a shared helper that treats exit
 * code zero as success.
 */
using System.Diagnostics;

namespace Tellario.Core.Quarantine;

public sealed class NoopAclLocker : IAclLocker
{
    public bool LockDown(string path) => true;
    public bool Unlock(string path) => true;
}

public sealed class IcaclsAclLocker : IAclLocker
{
    public bool LockDown(string path)
    {
        // Removes inherited entries and replaces grants so that only LocalSystem and
        // Administrators keep full control.
        bool granted = Run(path, "/inheritance:r", "/grant:r", "*S-1-5-18:(F)", "*S-1-5-32-544:(F)");
        // Runs even if the grant step failed, and denies execute to Everyone.
        bool denied = Run(path, "/deny", "*S-1-1-0:(X)");
        return granted && denied;
    }

    public bool Unlock(string path) => Run(path, "/reset");

    private static bool Run(string path, params string[] args)
    {
        try
        {
            var psi = new ProcessStartInfo("icacls")
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            psi.ArgumentList.Add(path);
            foreach (string a in args) psi.ArgumentList.Add(a);

            using Process? p = Process.Start(psi);
            if (p is null) return false;
            // Both streams are drained asynchronously before waiting, so a full output pipe cannot
            // stall the child process.
            var stdout = p.StandardOutput.ReadToEndAsync();
            var stderr = p.StandardError.ReadToEndAsync();
            if (!p.WaitForExit(30_000))
            {
                try { p.Kill(); } catch (InvalidOperationException) { }
                return false;
            }
            stdout.Wait(1000);
            stderr.Wait(1000);
            return p.ExitCode == 0;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return false;
        }
    }
}
