/*
 * Checks two entry points of the app shell: a named single-instance channel, where a first
 * instance claims a name and receives each line a later process sends, and command-line parsing
 * that yields either scan paths or an elevated operation such as restoring a quarantined file.
 */
using System.Collections.Concurrent;
using Tellario.Core.Integration;
using Tellario.Core.Scanning;
using Tellario.Core.UI;

namespace Tellario.Core.Tests;

public sealed class InstanceTests
{
    [Fact]
    public void SecondStartForwardsScanToFirst()
    {
        // A fresh GUID per run keeps this name from meeting an instance left by another test.
        var name = "Tellario.Test." + Guid.NewGuid().ToString("N");
        var lines = new BlockingCollection<string>();
        using var first = TellarioAppInstance.TryStart(name, lines.Add);
        Assert.NotNull(first);

        // While the first instance holds the name, a second start gets null and has to send
        // instead.
        Assert.Null(TellarioAppInstance.TryStart(name, _ => { }));
        Assert.True(TellarioAppInstance.Send(name, InstanceMessage.ForScan("/tmp/some file")));
        Assert.True(TellarioAppInstance.Send(name, InstanceMessage.ForShow()));

        // Lines arrive in send order, so the scan comes before the show; each wait gives up after
        // five seconds.
        Assert.True(lines.TryTake(out var scan, 5000));
        Assert.Equal(new InstanceMessage("SCAN", "/tmp/some file"), InstanceMessage.Parse(scan));
        Assert.True(lines.TryTake(out var show, 5000));
        Assert.Equal(InstanceMessage.Show, show);
    }

    [Fact]
    public async Task Arguments_route_to_scan_paths_minimized_and_the_restore_operation()
    {
        // An id that is not a quarantine id leaves the operation at None, while the other flags
        // still parse.
        var start = AppArguments.Parse(["--scan", "/tmp/a b", "--minimized", "--delete", "not-an-id"]);
        Assert.True(start.Minimized);
        Assert.Equal(["/tmp/a b"], start.ScanPaths);
        Assert.Equal(AppOperation.None, start.Operation);

        using var dir = new TempDir();
        string eicar = dir.Write("eicar.com", TempDir.Eicar);
        using var core = TestCore.Create(dir);
        await core.RunScanAsync(ScanKind.Custom, [dir.Files]);
        var restored = ElevatedOperations.Run(core, AppArguments.Parse(["--restore", core.Quarantine.List()[0].Id]));
        Assert.Equal(new OperationResult(true, "Restored to " + eicar), restored);
        Assert.True(File.Exists(eicar));
    }
}
