/*
 * Scores a script file for destructive or evasive behaviour by decoding a capped prefix of its
 * bytes to text and matching it against regex tables. Analyze reads the file, then runs the Common
 * table and one kind-specific table; any kind other than PowerShellLike, None included, gets the
 * WindowsScriptHost table. Each matching pattern adds its points to the returned score and appends
 * its label to the caller's reasons list. KindOf maps an extension to the kind the caller passes
 * in.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Tellario.Core.Analysis;

/// <summary>
/// Heuristics for script-based threats: PowerShell, VBScript/JScript, batch.
/// Abuse is always a combination of signals, but a single "hard" marker can be decisive.
/// </summary>
internal static class ScriptHeuristics
{
    /// <summary>
    /// 2 MiB, i.e. 2,097,152 bytes; in larger files only this prefix is scanned, so anything past
    /// it is never matched.
    /// </summary>
    const int MaxTextRead = 2 * 1024 * 1024;

    sealed record Pattern(string Label, Regex Rx, int Points);

    /// <summary>
    /// Multiline lets ^ match at each line start, which the encoded-command pattern relies on; the
    /// two-second timeout bounds each match.
    /// </summary>
    static Regex R(string pattern, bool ignoreCase = true) =>
        new(pattern, (ignoreCase ? RegexOptions.IgnoreCase : RegexOptions.None) | RegexOptions.Multiline,
            TimeSpan.FromSeconds(2));

    /// <summary>
    /// The match is exact and case-sensitive, so ".PS1" falls through to None.
    /// </summary>
    public static ScriptKind KindOf(string extension) => extension switch
    {
        ".ps1" or ".psm1" or ".bat" or ".cmd" => ScriptKind.PowerShellLike,
        ".vbs" or ".vbe" or ".jse" or ".wsf" or ".hta" or ".js" => ScriptKind.WindowsScriptHost,
        _ => ScriptKind.None,
    };

    public static int Analyze(string path, ScriptKind kind, List<string> reasons)
    {
        string text;
        // An unreadable or locked file scores 0 and adds no reasons; other exceptions propagate to
        // the caller.
        try { text = ReadText(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return 0; }

        var specific = kind == ScriptKind.PowerShellLike ? PowerShellLike : WindowsScriptHost;
        // Common runs first, so its reasons come first; a file can score from both tables.
        return Run(Common, text, reasons) + Run(specific, text, reasons);
    }

    static int Run(Pattern[] patterns, string text, List<string> reasons)
    {
        int score = 0;
        foreach (var p in patterns)
        {
            try
            {
                // A pattern that times out adds no points and no reason, and the loop moves on to
                // the next pattern.
                if (!p.Rx.IsMatch(text)) continue;
                score += p.Points;
                reasons.Add("Script behaviour: " + p.Label);
            }
            catch (RegexMatchTimeoutException) { /* ignore */ }
        }
        return score;
    }

    static string ReadText(string path)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // A 5 MB file yields a 2,097,152-byte buffer; the int cast cannot overflow because the
        // value never exceeds MaxTextRead.
        var bytes = new byte[(int)Math.Min(fs.Length, MaxTextRead)];
        fs.ReadExactly(bytes);

        // The two BOM bytes are skipped so they do not appear in the decoded text.
        if (bytes.Length >= 2 && bytes[0] == 0xFF && bytes[1] == 0xFE) return Encoding.Unicode.GetString(bytes, 2, bytes.Length - 2);
        if (bytes.Length >= 2 && bytes[0] == 0xFE && bytes[1] == 0xFF) return Encoding.BigEndianUnicode.GetString(bytes, 2, bytes.Length - 2);

        int nul = 0;
        // With no BOM, more than 20 zero bytes in the first 200 is taken as UTF-16 little-endian;
        // ASCII stored that way has a zero in every other byte, about 100 per 200.
        for (int i = 0; i < Math.Min(200, bytes.Length); i++) if (bytes[i] == 0) nul++;
        return nul > 20 ? Encoding.Unicode.GetString(bytes) : Encoding.UTF8.GetString(bytes);
    }

    // ---------------------------------------------------------------- all script kinds

    static readonly Pattern[] Common =
    {
        new("shadow copy deletion", R(@"vssadmin(?:\.exe)?\s+delete\s+shadows|wmic\s+shadowcopy\s+delete"), 70),
        new("backup catalog deletion", R(@"wbadmin\s+delete\s+(?:catalog|systemstatebackup)"), 70),
        new("recovery disabled", R(@"bcdedit.*recoveryenabled\s+no"), 60),
        new("Defender tampering", R(@"set-mppreference\s+-disable(?:realtimemonitoring|ioavprotection)"), 50),
    };

    // ---------------------------------------------------------------- PowerShell-like (.ps1 .bat .cmd .psm1)

    static readonly Pattern[] PowerShellLike =
    {
        new("encoded PowerShell command", R(@"(?:^|\s)-(?:enc|encodedcommand|ec)\b"), 25),
        new("base64 decoding", R(@"FromBase64String"), 20),
        new("hidden window", R(@"-w(?:indowstyle)?\s+hidden"), 20),
        new("execution policy bypass", R(@"-ep\s+bypass|executionpolicy\s+bypass"), 15),
        new("no-profile non-interactive", R(@"-nop(?:rofile)?\b"), 5),
        new("invoke-expression", R(@"\binvoke-expression\b|\biex\b[\s(]"), 20),
        new("remote download", R(@"downloadstring|downloadfile|invoke-webrequest|net\.webclient|bitsadmin\s+/transfer"), 20),
        new("large base64 blob", R(@"[A-Za-z0-9+/]{300,}={0,2}", ignoreCase: false), 20),
    };

    // ---------------------------------------------------------------- VBS/JS/WSF/HTA

    static readonly Pattern[] WindowsScriptHost =
    {
        new("launches hidden PowerShell", R(@"powershell[^\r\n]{0,200}-w(?:indowstyle)?\s+hidden"), 25),
        new("launches encoded PowerShell", R(@"powershell[^\r\n]{0,200}\s-(?:enc|encodedcommand|ec)\b"), 25),
        new("downloads a file via COM objects", R(@"(?:msxml2\.(?:server)?xmlhttp|winhttp\.winhttprequest)[\s\S]{0,400}adodb\.stream"), 30),
        new("obfuscated eval", R(@"eval\s*\(\s*(?:unescape|atob|String\.fromCharCode)"), 25),
    };
}
