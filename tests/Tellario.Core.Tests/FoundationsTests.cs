using Tellario.Core.Policy;
using Tellario.Core.Scanning;
using Tellario.Core.UI.ViewModels;

namespace Tellario.Core.Tests;

public sealed class FoundationsTests
{
    [Fact]
    public void Load_on_an_empty_data_folder_seeds_the_default_signatures_and_rules()
    {
        using var dir = new TempDir();
        using var core = TestCore.Create(dir);

        Assert.True(File.Exists(core.Paths.SignaturesFile));
        Assert.True(File.Exists(Path.Combine(core.Paths.RulesDir, "default.yar")));
        Assert.True(core.Engine.Signatures.Current.TryFind(Convert.FromHexString(
            "275a021bbfb6489e54d471899f7db9d1663fc695ec2fe2a2c4538aabf651fd0f"), out var info));
        Assert.Equal("EICAR-Test-File", info.Name);
    }

    [Fact]
    public async Task Exclusions_set_on_the_settings_page_persist_and_the_scan_skips_them()
    {
        using var dir = new TempDir();
        string excluded = dir.Write(Path.Combine("excluded", "eicar.txt"), TempDir.Eicar);
        string outside = dir.Write("eicar.txt", TempDir.Eicar);
        var ui = new TestUi { Folder = Path.GetDirectoryName(excluded) };
        // The exclusion is added by one core, and the next core reads it back from disk.
        using (var core = TestCore.Create(dir))
        {
            new SettingsViewModel(core, ui, ui, ui).AddFolderExclusionCommand.Execute(null);
        }

        using (var core = TestCore.Create(dir))
        {
            core.Settings.Update(d => d.AutoQuarantine = false);
            var summary = await core.RunScanAsync(ScanKind.Custom, [dir.Files]);
            // Only the file outside the excluded folder is reported.
            Assert.Equal(outside, Assert.Single(summary.Threats).Path);

            var settings = new SettingsViewModel(core, ui, ui, ui) { SelectedExclusion = ui.Folder };
            settings.RemoveExclusionCommand.Execute(null);
            Assert.Empty(settings.Exclusions);
        }

        using (var core = TestCore.Create(dir))
        {
            // The removal is persisted as well.
            Assert.Empty(core.Policy.UserExclusions);
            Assert.False(core.Policy.IsExcluded(excluded));
        }
    }

    [Fact]
    public void Settings_start_from_defaults_on_a_corrupt_file_and_the_page_toggles_persist()
    {
        using var dir = new TempDir();
        Directory.CreateDirectory(dir.Paths.DataDir);
        // An unparsable settings file gives defaults, with every toggle on.
        File.WriteAllText(dir.Paths.SettingsFile, "{ not json");
        var ui = new TestUi();
        using (var core = TestCore.Create(dir))
        {
            var settings = new SettingsViewModel(core, ui, ui, ui);
            Assert.True(settings.AutoQuarantineOn && settings.MinimizeToTrayOn && core.Settings.ProtectionEnabled);
            settings.ToggleAutoQuarantineCommand.Execute(null);
            settings.ToggleMinimizeToTrayCommand.Execute(null);
            // The button offers the opposite of the current state.
            Assert.Equal("Turn on", settings.AutoQuarantineButtonText);
        }

        using var again = TestCore.Create(dir);
        Assert.False(again.Settings.AutoQuarantine);
        Assert.False(again.Settings.Get(d => d.MinimizeToTray));
    }

    [Fact]
    public void Policy_excludes_itself_and_user_files_and_folders_below_them()
    {
        string root = Path.Combine(Path.GetTempPath(), "tellario-policy");
        string self = Path.Combine(root, "app");
        // The own executable is excluded by full path. The directory entry ends with a separator
        // and covers everything below it.
        var policy = new ScanPolicy([self + Path.DirectorySeparatorChar], "", Path.Combine(root, "bin", "Tellario.exe"));
        policy.AddExclusion(Path.Combine(root, "Games") + Path.DirectorySeparatorChar);
        policy.AddExclusion(Path.Combine(root, "tool.exe"));

        Assert.True(policy.IsSelfExcluded(Path.Combine(self, "x.dll")));
        Assert.True(policy.IsExcluded(Path.Combine(root, "bin", "Tellario.exe")));
        // Matching ignores case and reaches any depth below a folder exclusion.
        Assert.True(policy.IsExcluded(Path.Combine(root, "games", "deep", "a.exe")));
        // The folder itself matches without its trailing separator.
        Assert.True(policy.IsExcluded(Path.Combine(root, "GAMES")));
        Assert.True(policy.IsExcluded(Path.Combine(root, "Tool.exe")));
        // Games2 shares the prefix but not the folder boundary.
        Assert.False(policy.IsExcluded(Path.Combine(root, "Games2", "a.exe")));
        Assert.False(policy.IsExcluded(Path.Combine(root, "bin", "other.exe")));
        Assert.False(policy.IsInSystemRoot(Path.Combine(root, "x")));
        // A case variant of an existing exclusion is a duplicate and is not added.
        Assert.False(policy.AddExclusion(Path.Combine(root, "games")));
        // Removal matches ignoring case and the trailing separator.
        Assert.True(policy.RemoveExclusion(Path.Combine(root, "GAMES") + Path.DirectorySeparatorChar));
        Assert.False(policy.IsExcluded(Path.Combine(root, "Games", "a.exe")));
    }

    [Fact]
    public async Task Quick_scan_walks_the_temp_folder_and_the_running_executables()
    {
        using var dir = new TempDir();
        string planted = dir.Write("eicar.com", TempDir.Eicar);
        using var core = TestCore.Create(dir);
        core.Settings.Update(d => d.AutoQuarantine = false); // other tests' files sit in the same temp folder

        // The list holds the test host's own executable.
        var running = new Processes.ProcessController("").RunningExecutables();
        var summary = await core.RunScanAsync(ScanKind.Quick);

        Assert.Contains(summary.Threats, t => t.Path == planted);
        Assert.True(summary.Scanned > summary.Threats.Count);
        Assert.Contains(Environment.ProcessPath!, running);
        // Total counts at least every running executable.
        Assert.True(summary.Total >= running.Count);
        Assert.Equal("scan", core.History.List()[0].Type);
    }

    [Fact]
    public void A_threat_named_like_a_system_process_beside_the_windows_folder_is_stopped()
    {
        using var dir = new TempDir();
        string windows = Path.Combine(dir.Root, "Windows");
        string lookalike = Path.Combine(dir.Root, "Windows2", "svchost.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(lookalike)!);
        // A real executable under a system-process name, in a folder that only shares a prefix
        // with the controller's Windows folder.
        File.Copy("/bin/sleep", lookalike);
        File.SetUnixFileMode(lookalike, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        using var running = System.Diagnostics.Process.Start(lookalike, "30");
        // Gives the process time to start before the controller looks for it.
        Thread.Sleep(200);

        var killed = new Processes.ProcessController(windows).TerminateForPath(lookalike);

        // Exactly the lookalike's process is stopped, nothing else.
        Assert.Equal([running.Id], killed);
        Assert.True(running.HasExited);
    }
}
