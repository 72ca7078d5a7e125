/*
 * Follows a detection through the threat pipeline. A custom scan of the temp files folder either
 * quarantines the file at once or, with auto-quarantine off, keeps it pending until the user acts.
 * The quarantine and history pages then restore, delete and list what happened, and
 * elevated-operation arguments delete an item by id. A restore whose target folder has become a
 * file must fail, say why and keep the stored copy locked.
 */
using Tellario.Core.Integration;
using Tellario.Core.Scanning;
using Tellario.Core.UI.ViewModels;

namespace Tellario.Core.Tests;

public sealed class ThreatTests
{
    [Fact]
    public async Task Auto_quarantine_moves_the_file_the_pages_restore_delete_and_list_history()
    {
        using var dir = new TempDir();
        string eicar = dir.Write("eicar.com", TempDir.Eicar);
        using var core = TestCore.Create(dir);
        var ui = new TestUi();

        var summary = await core.RunScanAsync(ScanKind.Custom, [dir.Files]);
        Assert.False(File.Exists(eicar));
        Assert.Equal("quarantined", core.Threats.ActionFor(Assert.Single(summary.Threats)));
        Assert.Empty(core.Threats.Pending);

        var page = new QuarantineViewModel(core, ui, ui);
        page.SelectedItem = Assert.Single(page.Items);
        Assert.Equal(eicar, page.SelectedItem.OriginalPath);
        page.RestoreCommand.Execute(null);
        Assert.Equal(TempDir.Eicar, File.ReadAllText(eicar));
        // Restoring also excludes the path, which is why the next scan leaves the file alone.
        Assert.True(core.Policy.IsExcluded(eicar));
        Assert.Empty(page.Items);

        string second = dir.Write("b.com", TempDir.Eicar);
        await core.RunScanAsync(ScanKind.Custom, [dir.Files]); // the restored file is excluded now
        Assert.True(File.Exists(eicar));
        page.Refresh();
        Assert.Equal(second, Assert.Single(page.Items).OriginalPath);
        page.DeleteAllCommand.Execute(null);
        Assert.Empty(page.Items);
        // Deleting also removes the stored .locked copies from the quarantine folder.
        Assert.Empty(Directory.GetFiles(core.Paths.QuarantineDir, "*.locked"));

        var history = new HistoryViewModel(core, ui);
        // Six entries, newest first: Deleted, the b.com detection, the second scan, Restored, the
        // first detection, the first scan.
        Assert.Equal(6, history.Items.Count);
        Assert.StartsWith("Deleted: EICAR-Test-File", history.Items[0].Title); // newest first
        history.SetFilterCommand.Execute("Scans");
        Assert.All(history.Items, i => Assert.Equal("Custom scan", i.Title));
        // Filtered to scans, two remain; the older one, at index 1, is the first scan with its one
        // file and one threat.
        Assert.Equal(2, history.Items.Count);
        Assert.Contains("Threats Found - 1 files scanned, 1 threat(s)", history.Items[1].Detail);
        history.SetFilterCommand.Execute("Detections");
        Assert.Equal(
            ["Deleted: EICAR-Test-File", "EICAR-Test-File", "Restored: EICAR-Test-File", "EICAR-Test-File"],
            history.Items.Select(i => i.Title));
        // Index 1 among the detections is b.com, quarantined by the second scan.
        Assert.Equal($"{second} - quarantined (custom scan)", history.Items[1].Detail);
        history.ClearCommand.Execute(null);
        Assert.Empty(history.Items);
        Assert.Empty(core.History.List());
    }

    [Fact]
    public async Task Without_auto_quarantine_the_threat_waits_once_and_the_user_quarantines_and_deletes_it()
    {
        using var dir = new TempDir();
        string eicar = dir.Write("eicar.com", TempDir.Eicar);
        using var core = TestCore.Create(dir);
        // Turned off before scanning, so detections stay pending.
        core.Settings.Update(d => d.AutoQuarantine = false);
        int changes = 0;
        core.Threats.PendingChanged += () => changes++;

        await core.RunScanAsync(ScanKind.Custom, [dir.Files]);
        // Scanning twice shows that a repeat detection is matched to the entry already pending.
        var result = Assert.Single((await core.RunScanAsync(ScanKind.Custom, [dir.Files])).Threats);
        Assert.True(File.Exists(eicar));
        Assert.Same(result, Assert.Single(core.Threats.Pending).Result); // seen twice, pending once
        Assert.Equal("pending", core.Threats.ActionFor(result));
        Assert.Equal(2, changes);
        Assert.Contains("1 detected threat(s) need attention", core.Status.Evaluate().Reasons);

        File.Delete(eicar);
        // A failed quarantine leaves the threat pending so the user can try again.
        Assert.Equal("quarantine failed: File no longer exists: " + eicar, core.Threats.Quarantine(result));
        Assert.Single(core.Threats.Pending);

        // Writing the file back lets the same result be quarantined.
        File.WriteAllText(eicar, TempDir.Eicar);
        Assert.Equal("quarantined", core.Threats.Quarantine(result));
        Assert.Empty(core.Threats.Pending);
        Assert.Equal(3, changes);
        Assert.DoesNotContain(core.Status.Evaluate().Reasons, r => r.Contains("threat"));
        Assert.Equal("Quarantined: EICAR-Test-File", core.History.List()[0].Title);

        string id = Assert.Single(core.Quarantine.List()).Id;
        var deleted = ElevatedOperations.Run(core, AppArguments.Parse(["--delete", id]));
        Assert.True(deleted.Success, deleted.Message);
        Assert.Empty(core.Quarantine.List());
        // The elevated delete records itself in history as done by the user as administrator.
        Assert.Equal($"{eicar} - by user (administrator)", core.History.List()[0].Detail);

        // A second delete of the same id finds nothing.
        var unknown = ElevatedOperations.Run(core, AppArguments.Parse(["--delete", id]));
        Assert.Equal(new OperationResult(false, "Quarantine item not found"), unknown);
    }

    [Fact]
    public async Task A_restore_that_cannot_move_the_file_back_says_why_and_keeps_it_locked()
    {
        using var dir = new TempDir();
        string eicar = dir.Write(Path.Combine("sub", "eicar.com"), TempDir.Eicar);
        var locker = new RecordingLocker();
        using var core = TestCore.Create(dir, locker: locker);
        var ui = new TestUi();
        await core.RunScanAsync(ScanKind.Custom, [dir.Files]);
        // Replacing the subfolder with a file of the same name makes the move back impossible.
        Directory.Delete(Path.GetDirectoryName(eicar)!);
        File.WriteAllText(Path.GetDirectoryName(eicar)!, "a file where the folder was");

        var page = new QuarantineViewModel(core, ui, ui);
        page.SelectedItem = Assert.Single(page.Items);
        page.RestoreCommand.Execute(null);

        Assert.StartsWith("Could not restore file: ", Assert.Single(ui.Messages));
        string stored = Assert.Single(Directory.GetFiles(core.Paths.QuarantineDir, "*.locked"));
        // The locker still holds the stored copy and nothing else.
        Assert.Equal([stored], locker.Locked);
        Assert.Single(core.Quarantine.List());
    }
}
