/*
 * These tests drive the main window's view models against a real core whose data lives in a
 * temporary directory, with one TestUi double answering the UI requests. Each test gets a fresh
 * directory, core and MainViewModel from the constructor, and Dispose tears them down. Scans run
 * asynchronously, so Run starts one through a callback and polls the Scan page until it stops,
 * then returns the summary raised by its Finished event.
 */
using Tellario.Core.Scanning;
using Tellario.Core.Services;
using Tellario.Core.UI.ViewModels;

namespace Tellario.Core.Tests;

/// <summary>The main window's view models on a real core, driven the way the window drives them.</summary>
public sealed class ViewModelTests : IDisposable
{
    private readonly TempDir _dir = new();
    private readonly TestUi _ui = new();
    private readonly TellarioCore _core;
    private readonly MainViewModel _main;

    public ViewModelTests()
    {
        _core = TestCore.Create(_dir);
        // One TestUi object fills all three UI slots, so its Folder and Files set-up and its
        // recorded Messages cover every prompt the view models make.
        _main = new MainViewModel(_core, _ui, _ui, _ui);
    }

    /// <summary>
    /// Disposal runs in reverse order of creation, so the core is released before its temporary
    /// directory is deleted.
    /// </summary>
    public void Dispose()
    {
        _main.Dispose();
        _core.Dispose();
        _dir.Dispose();
    }

    /// <summary>Starts a scan and waits until the Scan page is no longer running; returns the finished summary.</summary>
    private async Task<ScanSummary?> Run(Action start)
    {
        ScanSummary? finished = null;
        // The handler is attached before the scan starts so that a fast scan's summary is still
        // caught; if Finished never fires the result stays null, and callers dereference it with
        // !.
        _main.Scan.Finished += s => finished = s;
        start();
        // Polls at most 600 times at 50 ms, about 30 seconds, before the assertion below fails a
        // scan that is still running.
        for (int i = 0; i < 600 && _main.Scan.IsRunning; i++) await Task.Delay(50);
        Assert.False(_main.Scan.IsRunning);
        return finished;
    }

    [Fact]
    public async Task ScanMessageRunsCustomScanAndListsThreatWithItsAction()
    {
        _dir.Write("bad.com", TempDir.Eicar);
        _dir.Write("sub/clean.exe", "MZ clean");
        var summary = await Run(() => _main.HandleInstanceMessage("SCAN\t" + _dir.Files));

        Assert.Equal(ScanKind.Custom, summary!.Kind);
        Assert.Same(_main.ScanNav, _main.SelectedNav);
        var threat = Assert.Single(_main.Scan.Threats);
        Assert.Equal("bad.com", threat.FileName);
        Assert.Equal("quarantined", threat.Action);
        // The count of 2 files includes sub/clean.exe, so the custom scan descends into
        // subfolders.
        Assert.StartsWith("Threats Found - 2 files scanned, 1 threat(s)", _main.Scan.ResultText);
        Assert.NotEqual("Last scan: never", _main.Dashboard.LastScanText);
    }

    [Fact]
    public async Task FullScanWithoutProShowsTheProMessageAndRunsNothing()
    {
        // The cast to AsyncRelayCommand lets the test await the command instead of firing Execute
        // and returning early.
        await ((AsyncRelayCommand)_main.Dashboard.FullScanCommand).ExecuteAsync();
        await ((AsyncRelayCommand)_main.Scan.FullScanCommand).ExecuteAsync();

        // Messages are recorded in call order: the dashboard's ProMessage constant first, then the
        // Scan page's own text.
        Assert.Equal([DashboardViewModel.ProMessage, "Full Scan requires Tellario Pro"], _ui.Messages);
        Assert.Empty(_core.History.List());
        Assert.Equal("Last scan: never", _main.Dashboard.LastScanText);
        Assert.False(_main.Scan.IsRunning);
    }

    [Fact]
    public void DashboardSaysProtectedThenActionRequiredWhenProtectionIsOff()
    {
        var dashboard = _main.Dashboard;
        Assert.Equal("YOUR PC IS PROTECTED", dashboard.Headline);
        Assert.Empty(dashboard.Reasons);

        dashboard.ToggleProtectionCommand.Execute(null);

        Assert.False(_core.Settings.ProtectionEnabled);
        Assert.Equal(ProtectionState.Disabled, dashboard.State);
        Assert.Equal("ACTION REQUIRED", dashboard.Headline);
        Assert.Equal(["Protection is turned off"], dashboard.Reasons);
    }

    [Fact]
    public async Task CancelStopsARunningScan()
    {
        // 300 files spread over folders d0 to d9 keep the scan running long enough for the cancel
        // to arrive mid-run.
        for (int i = 0; i < 300; i++) _dir.Write($"d{i % 10}/f{i}.exe", "MZ " + i);
        _ui.Folder = _dir.Files;
        var summary = await Run(() =>
        {
            _main.Scan.FolderScanCommand.Execute(null);
            Assert.True(_main.Scan.CancelCommand.CanExecute(null));
            Assert.False(_main.Scan.QuickScanCommand.CanExecute(null));
            _main.Scan.CancelCommand.Execute(null);
        });

        Assert.Equal("Cancelled", summary!.Status);
        Assert.StartsWith("Cancelled", _main.Scan.ResultText);
        Assert.True(_main.Dashboard.QuickScanCommand.CanExecute(null));
    }

    [Fact]
    public async Task QuarantineSelectedMovesAPendingThreatToQuarantine()
    {
        // With AutoQuarantine off, the detection stays pending, which is why the dashboard reports
        // ACTION REQUIRED until it is quarantined by hand.
        _core.Settings.Update(d => d.AutoQuarantine = false);
        string bad = _dir.Write("bad.com", TempDir.Eicar);
        _ui.Files = [bad];
        await Run(() => _main.Scan.FilesScanCommand.Execute(null));

        var threat = Assert.Single(_main.Scan.Threats);
        Assert.Equal("pending", threat.Action);
        Assert.Equal("ACTION REQUIRED", _main.Dashboard.Headline);
        bool changed = false;
        _main.Scan.QuarantineChanged += () => changed = true;

        _main.Scan.QuarantineSelectedCommand.Execute(null);

        Assert.True(changed);
        Assert.Equal("quarantined", threat.Action);
        Assert.False(File.Exists(bad));
        Assert.Empty(_core.Threats.Pending);
        Assert.Equal("YOUR PC IS PROTECTED", _main.Dashboard.Headline);
        Assert.False(_main.Scan.QuarantineSelectedCommand.CanExecute(null));
    }

    [Fact]
    public void DashboardAsksForAnUpdateWhenTheSignaturesAreStale()
    {
        using var dir = new TempDir();
        Directory.CreateDirectory(dir.Paths.DataDir);
        // The $$$ raw string keeps single braces as JSON and uses triple braces for interpolation,
        // writing a timestamp 20 days old in round-trip format with an empty hash table.
        File.WriteAllText(dir.Paths.SignaturesFile,
            $$$"""{"version":"old","timestamp":"{{{DateTimeOffset.UtcNow.AddDays(-20):O}}}","hashes":{}}""");
        using var core = TestCore.Create(dir);

        var dashboard = new DashboardViewModel(core, _ui, _ => Task.CompletedTask);
        Assert.Equal("ACTION REQUIRED", dashboard.Headline);
        Assert.Equal(["Signature database is 20 days old - update it"], dashboard.Reasons);
    }
}
