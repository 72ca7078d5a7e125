/*
 * Checks the Windows shell entries against an in-memory registry. Autostart lives under the user
 * Run key, and a "Scan with Tellario" verb lives under the file, folder and drive class keys. The
 * tests turn these on and off from the settings page, register the menu machine-wide only when
 * elevated, and repoint the entries at the running executable. The stored command is also split
 * the way Windows does it, to prove each path survives the round trip.
 */
using System.Text;
using Tellario.Core.Integration;
using Tellario.Core.UI.ViewModels;

namespace Tellario.Core.Tests;

public sealed class ShellTests
{
    private const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private static readonly string[] Verbs = [@"Software\Classes\*", @"Software\Classes\Directory", @"Software\Classes\Drive"];

    /// <summary>
    /// Reads the default value, named by the empty string, of the verb's command key.
    /// </summary>
    private static string? Command(MemoryRegistry reg, RegistryHiveKind hive, string verb) =>
        reg.GetString(hive, verb + @"\shell\Tellario\command", "");

    [Fact]
    public void SettingsPageTurnsAutostartAndTheUserMenuOnAndOff()
    {
        using var dir = new TempDir();
        var reg = new MemoryRegistry();
        using var core = TestCore.Create(dir, registry: reg);
        var ui = new TestUi();
        var page = new SettingsViewModel(core, ui, ui, ui);
        string exe = ShellIntegration.ResolveOwnExecutable();

        page.ToggleAutostartCommand.Execute(null);
        Assert.Equal($"\"{exe}\" --minimized", reg.GetString(RegistryHiveKind.User, Run, "Tellario"));
        Assert.True(page.AutostartOn);
        page.ToggleAutostartCommand.Execute(null);
        Assert.Null(reg.GetString(RegistryHiveKind.User, Run, "Tellario"));

        page.ToggleExplorerMenuCommand.Execute(null);
        Assert.Equal("On for this user", page.ExplorerMenuStateText);
        // Each of the three class keys gets the same command, with %V quoted so paths containing
        // blanks stay one argument.
        Assert.All(Verbs, v => Assert.Equal($"\"{exe}\" --scan \"%V\"", Command(reg, RegistryHiveKind.User, v)));
        Assert.Equal("Scan with Tellario", reg.GetString(RegistryHiveKind.User, Verbs[1] + @"\shell\Tellario", ""));
        page.ToggleExplorerMenuCommand.Execute(null);
        Assert.Equal("Off", page.ExplorerMenuStateText);
        // Turning the menu off leaves no key whose path mentions Tellario.
        Assert.DoesNotContain(reg.Keys.Keys, k => k.Contains("Tellario"));
        Assert.Empty(ui.Messages);
    }

    [Fact]
    public void MenuForAllUsersNeedsAdministratorRights()
    {
        using var dir = new TempDir();
        var reg = new MemoryRegistry();
        using var core = TestCore.Create(dir, registry: reg);
        var register = AppArguments.Parse(["--register-menu-all"]);

        // The delegate reports whether the process is elevated; without elevation the machine-wide
        // register fails and the machine menu stays off.
        Assert.False(ElevatedOperations.Run(core, register, () => false).Success);
        Assert.False(core.Shell.GetContextMenuState().Machine);

        Assert.True(ElevatedOperations.Run(core, register, () => true).Success);
        Assert.Equal(new ContextMenuState(false, true), core.Shell.GetContextMenuState());
        Assert.NotNull(Command(reg, RegistryHiveKind.Machine, Verbs[2]));

        var result = ElevatedOperations.Run(core, AppArguments.Parse(["--unregister-menu-all"]), () => true);
        Assert.True(result.Success, result.Message);
        Assert.False(core.Shell.GetContextMenuState().Any);
        Assert.DoesNotContain(reg.Keys.Keys, k => k.Contains("Tellario"));
    }

    [Theory]
    [InlineData(@"C:\Users\A B\bad file.exe", @"C:\Users\A B\bad file.exe")]
    [InlineData("C:", @"C:\")]
    [InlineData(@"C:\", @"C:\")]
    public void ExplorerCommandParsesBackToThePath(string v, string expected)
    {
        using var dir = new TempDir();
        var reg = new MemoryRegistry();
        using var core = TestCore.Create(dir, registry: reg, load: false);
        const string exe = @"C:\Program Files\Tellario\Tellario.exe";
        Assert.True(new ShellIntegration(reg, exe, core.Settings, true).SetContextMenu(true));

        // Example: for C:\ the command ends in --scan "C:\"; the split sees one backslash before
        // the closing quote, appends a literal quote and yields C:" , so the test expects the
        // argument parser to turn that back into C:\ .
        var argv = Split(Command(reg, RegistryHiveKind.User, Verbs[2])!.Replace("%V", v));
        Assert.Equal(exe, argv[0]);
        Assert.Equal([expected], AppArguments.Parse(argv[1..]).ScanPaths);
    }

    [Fact]
    public void ReconcileRepointsEntriesLeftByAnotherExe()
    {
        using var dir = new TempDir();
        var reg = new MemoryRegistry();
        using var core = TestCore.Create(dir, registry: reg, load: false);
        var moved = new ShellIntegration(reg, @"C:\Old\Tellario.exe", core.Settings, true);
        // Plants both entries as if an executable at another path had written them.
        Assert.True(moved.SetAutostart(true) && moved.SetContextMenu(true));
        string exe = ShellIntegration.ResolveOwnExecutable();

        core.Shell.Reconcile();

        Assert.Equal($"\"{exe}\" --minimized", reg.GetString(RegistryHiveKind.User, Run, "Tellario"));
        Assert.All(Verbs, v => Assert.Equal($"\"{exe}\" --scan \"%V\"", Command(reg, RegistryHiveKind.User, v)));
    }

    /// <summary>CommandLineToArgvW: blanks split outside quotes; 2n backslashes + quote give n and toggle quoting,
    /// 2n+1 give n and a literal quote; other backslashes are literal.</summary>
    private static List<string> Split(string s)
    {
        // quoted tracks whether blanks are inside quotes; open records that a quote was seen, so
        // an empty "" still yields an argument.
        var args = new List<string>();
        var a = new StringBuilder();
        bool quoted = false, open = false;
        for (int i = 0; i < s.Length; i++)
        {
            int n = 0;
            // Counts a run of backslashes so their meaning can be decided by the character after
            // them.
            while (i < s.Length && s[i] == '\\') { n++; i++; }
            if (i < s.Length && s[i] == '"')
            {
                a.Append('\\', n / 2);
                if (n % 2 == 1) a.Append('"'); else quoted = !quoted;
                open = true;
                continue;
            }
            // Backslashes not followed by a quote are kept as they are; if they end the string
            // there is nothing left to read.
            a.Append('\\', n);
            if (i == s.Length) break;
            if (!quoted && s[i] is ' ' or '\t')
            {
                if (open || a.Length > 0) args.Add(a.ToString());
                a.Clear();
                open = false;
            }
            else a.Append(s[i]);
        }
        if (open || a.Length > 0) args.Add(a.ToString());
        return args;
    }
}
