using System.ComponentModel;
using System.Diagnostics;
using Tellario.Core.Integration;
using Tellario.Core.UI;

namespace Tellario.UI;

/// <summary>Process-level actions: leaving, the elevated copy, the browser and the installer.</summary>
public sealed class WpfAppControl : IAppControl
{
    private readonly Action _shutdown;

    public WpfAppControl(Action shutdown)
    {
        _shutdown = shutdown;
    }

    public bool IsAdministrator => Elevation.IsAdmin();

    public void Shutdown()
    {
        _shutdown();
    }

    /// <summary>Starts this program again through the UAC prompt; false when the user declines it.</summary>
    public bool RelaunchElevated(string arguments)
    {
        // ProcessPath can be null; with no path to start there is no relaunch.
        var exe = Environment.ProcessPath;
        if (exe is null)
        {
            return false;
        }

        try
        {
            // The "runas" verb with shell execute raises the UAC prompt, and declining it throws
            // Win32Exception. The handle is disposed because nothing waits on the process.
            Process.Start(new ProcessStartInfo(exe, arguments) { UseShellExecute = true, Verb = "runas" })?.Dispose();
            return true;
        }
        catch (Win32Exception)
        {
            return false;
        }
    }

    public void OpenUrl(string url)
    {
        try
        {
            // Shell execute opens the URL with the default handler; a failure is only logged.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
        }
        catch (Win32Exception ex)
        {
            Trace.WriteLine("Could not open " + url + ": " + ex.Message, "Tellario");
        }
    }

    /// <summary>Starts the downloaded installer; a refusal throws, so the caller does not shut down.</summary>
    public void LaunchInstaller(string path)
    {
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })?.Dispose();
    }
}
