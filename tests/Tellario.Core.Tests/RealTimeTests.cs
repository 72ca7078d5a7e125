/*
 * Tests real-time protection on the free and Pro paths. On free it stays locked and watches no
 * folders. With Pro forced on, a watcher over the temp files folder quarantines a detected file
 * until protection is switched off.
 */
using Tellario.Core.Protection;
using Tellario.Core.Services;

namespace Tellario.Core.Tests;

public sealed class RealTimeTests
{
    [Fact]
    public void FreePlanIsLockedAndWatchesNothing()
    {
        using var dir = new TempDir();
        using var core = TestCore.Create(dir);
        core.RealTime.Apply();
        Assert.Equal("locked", core.RealTime.State);
        Assert.False(core.RealTime.IsRunning);
        Assert.Equal(0, core.RealTime.WatchedFolderCount);
    }

    [Fact]
    public void BadFileInWatchedFolderIsQuarantinedUntilProtectionIsTurnedOff()
    {
        using var dir = new TempDir();
        using var core = TestCore.Create(dir);
        // Timings of 50 ms keep the debounce, the stability poll and the tick short enough for the
        // test's waits.
        var fast = TimeSpan.FromMilliseconds(50);
        var options = new RealTimeOptions { Debounce = fast, StablePoll = fast, Tick = fast };
        using var realTime = new RealTimeProtection(core.Engine, core.Threats, core.Settings, isPro: () => true,
            onFile => new RealTimeWatcher(core.Policy, onFile, () => [dir.Files], options));

        realTime.Apply();
        Assert.Equal("active", realTime.State);
        Assert.Equal(1, realTime.WatchedFolderCount);

        string bad = dir.Write("eicar.com", TempDir.Eicar);
        Assert.True(SpinWait.SpinUntil(() => core.Quarantine.List().Any(e => e.OriginalPath == bad), TimeSpan.FromSeconds(10)));
        Assert.False(File.Exists(bad));

        realTime.SetProtection(false);
        Assert.Equal("off", realTime.State);
        Assert.Equal(0, realTime.WatchedFolderCount);
        string later = dir.Write("later.com", TempDir.Eicar);
        // Half a second is ten debounce periods, long enough for a live watcher to have moved the
        // file.
        Thread.Sleep(500);
        Assert.True(File.Exists(later));
    }
}
