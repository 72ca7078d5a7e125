using System.Text.RegularExpressions;

namespace Tellario.Core.Integration;

/// <summary>
/// The command-line parameters the tool understands.
///
/// It is handed folders and files from Explorer, the Send To list or a shortcut. Separately,
/// the self-elevated child can be asked for a privileged operation.
/// </summary>
public sealed record AppArguments(
    /// <summary>A registration or autorun asked for a tray-only start.</summary>
    bool Minimized,
    /// <summary>Files, folders and drives to scan, in the order they were given.</summary>
    IReadOnlyList<string> ScanPaths,
    AppOperation Operation = AppOperation.None,
    string OperationArgument = "")
{
    /// <summary>
    /// Reads a command line. A drive letter is given without a backslash after it
    /// (<c>C:</c>), and <c>Path.GetFullPath</c> reads that as the folder the process happened
    /// to be started in on that drive, so the trailing separator we gave it by hand is what
    /// makes it mean the drive.
    /// </summary>
    public static AppArguments Parse(IReadOnlyList<string> args)
    {
        var minimized = false;
        var paths = new List<string>();
        var operation = AppOperation.None;
        var operationArgument = "";

        for (var index = 0; index < args.Count; index++)
        {
            var argument = args[index];

            if (argument.Equals("--minimized", StringComparison.OrdinalIgnoreCase))
            {
                minimized = true;
            }
            else if (argument.Equals("--scan", StringComparison.OrdinalIgnoreCase))
            {
                if (index + 1 < args.Count) AddPath(args[++index], paths, ref minimized);
            }
            else if (argument.StartsWith("--scan=", StringComparison.OrdinalIgnoreCase))
            {
                AddPath(argument["--scan=".Length..], paths, ref minimized);
            }
            else if (argument.Equals("--restore", StringComparison.OrdinalIgnoreCase)
                     || argument.Equals("--delete", StringComparison.OrdinalIgnoreCase))
            {
                if (index + 1 < args.Count
                    && Regex.IsMatch(args[index + 1].Trim(), @"^[0-9a-fA-F\-]{8,40}$"))
                {
                    operation = argument.Equals("--restore", StringComparison.OrdinalIgnoreCase)
                        ? AppOperation.RestoreQuarantined
                        : AppOperation.DeleteQuarantined;
                    operationArgument = args[++index].Trim();
                }
            }
            else if (argument.Equals("--register-menu-all", StringComparison.OrdinalIgnoreCase))
            {
                operation = AppOperation.RegisterMenuAllUsers;
            }
            else if (argument.Equals("--unregister-menu-all", StringComparison.OrdinalIgnoreCase))
            {
                operation = AppOperation.UnregisterMenuAllUsers;
            }
        }

        return new AppArguments(minimized, paths, operation, operationArgument);
    }

    private static void AddPath(string value, List<string> paths, ref bool minimized)
    {
        // Explorer's registered command appends a stray quote after %V.
        var quote = value.IndexOf('"');
        if (quote >= 0)
        {
            if (value[(quote + 1)..].Contains("--minimized", StringComparison.OrdinalIgnoreCase))
                minimized = true;
            value = value[..quote];
        }
        value = value.Trim();

        if (Regex.IsMatch(value, @"^[A-Za-z]:$"))
            value += "\\";

        if (value.Length > 0) paths.Add(value);
    }
}
