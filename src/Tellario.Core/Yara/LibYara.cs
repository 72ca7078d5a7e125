/*
 * Wraps libyara through P/Invoke to compile rule files into one native rule set and to scan files
 * with it. The constructor initialises the library under a shared lock and, on first use, compiles
 * and matches a probe rule to learn where a rule's name sits in the native rule record;
 * ScanMessage later reads names at that offset. Compile feeds each file to a native compiler,
 * whose error callback fills a managed list reached through a GCHandle, and hands the result to
 * the nested Rules type, which owns it until disposed. Rules.Scan passes an open OS file handle
 * and collects matched rule names the same way. Dispose balances the constructor's yr_initialize
 * with yr_finalize under the same lock.
 */
using System.Runtime.InteropServices;

namespace Tellario.Core.Yara;

/// <summary>The real YARA engine: libyara 4.x (yara.dll beside the program on Windows, libyara.so on Linux).</summary>
internal sealed class LibYara : IYaraBackend
{
    private const string Library = "yara";
    private const int ErrorLevelError = 0;          // YARA_ERROR_LEVEL_ERROR
    private const int MsgRuleMatching = 1;          // CALLBACK_MSG_RULE_MATCHING
    private const int CallbackContinue = 0;         // CALLBACK_CONTINUE
    private const int ScanFlags = 1 | 8;            // SCAN_FLAGS_FAST_MODE | SCAN_FLAGS_REPORT_RULES_MATCHING
    /// <summary>
    /// Passed to every scan, including the probe, as libyara's timeout argument.
    /// </summary>
    private const int ScanTimeoutSeconds = 60;
    /// <summary>
    /// Name of the probe rule; FindRuleIdentifierOffset compares the string it reads at each
    /// candidate offset against this text.
    /// </summary>
    private const string ProbeRule = "tellario_layout_probe";

    // YR_RULE: int32 flags, int32 num_atoms, then the identifier at 8; libyara 4.3 and later put two more int32
    // fields before it, at 16. The constructor finds which by matching a one-rule probe.
    private static int _ruleIdentifierOffset;

    // yr_initialize/yr_finalize keep a plain counter inside libyara: serialise them.
    private static readonly object InitLock = new();
    /// <summary>
    /// Static fields keep these delegates alive for the whole process, so the function pointers
    /// libyara holds during compilation or a scan never refer to a collected delegate.
    /// </summary>
    private static readonly CompilerCallback OnCompilerMessage = CompilerMessage;
    private static readonly ScanCallback OnScanMessage = ScanMessage;
    private static readonly ScanCallback OnProbeMessage = ProbeMessage;
    private bool _disposed;

    public LibYara()
    {
        lock (InitLock)
        {
            Check(yr_initialize(), "yr_initialize");
            // Zero means not yet found; the probe returns 8 or 16, so it runs at most until one
            // probe succeeds, and the lock stops two constructors probing at once. It needs
            // yr_initialize to have succeeded first.
            if (_ruleIdentifierOffset == 0) _ruleIdentifierOffset = FindRuleIdentifierOffset();
        }
    }

    /// <summary>Compiles the files into one rule set, each file in its own namespace; a rule that does not compile
    /// throws <see cref="InvalidDataException"/> naming the file, line and compiler message.</summary>
    public IYaraRules Compile(IReadOnlyList<string> files)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        Check(yr_compiler_create(out IntPtr compiler), "yr_compiler_create");
        var errors = new List<string>();
        // The GCHandle lets the static CompilerMessage callback reach this call's list through
        // libyara's userData pointer; it is freed in finally.
        var errorsHandle = GCHandle.Alloc(errors);
        try
        {
            yr_compiler_set_callback(compiler, OnCompilerMessage, GCHandle.ToIntPtr(errorsHandle));
            foreach (string file in files)
            {
                string source = File.ReadAllText(file);
                if (yr_compiler_add_string(compiler, source, Path.GetFileNameWithoutExtension(file)) > 0)
                {
                    throw new InvalidDataException(Path.GetFileName(file) + ": " + string.Join("; ", errors));
                }
            }

            Check(yr_compiler_get_rules(compiler, out IntPtr rules), "yr_compiler_get_rules");
            // The native rules pointer now belongs to Rules, which frees it in Dispose; the
            // compiler itself is destroyed in finally.
            return new Rules(rules);
        }
        finally
        {
            yr_compiler_destroy(compiler);
            errorsHandle.Free();
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Taken under InitLock so this decrement cannot interleave with a constructor's
        // yr_initialize.
        lock (InitLock) yr_finalize();
    }

    private static void Check(int code, string call)
    {
        if (code != 0) throw new InvalidOperationException($"{call} failed (error {code})");
    }

    /// <summary>Compiles a rule that matches anything, matches it and sees which offset holds its name.</summary>
    private static int FindRuleIdentifierOffset()
    {
        Check(yr_compiler_create(out IntPtr compiler), "yr_compiler_create");
        IntPtr rules;
        try
        {
            // A null namespace leaves the probe rule in libyara's default namespace; with the
            // condition always true, the probe matches any input.
            Check(yr_compiler_add_string(compiler, $"rule {ProbeRule} {{ condition: true }}", null), "yr_compiler_add_string");
            Check(yr_compiler_get_rules(compiler, out rules), "yr_compiler_get_rules");
        }
        finally
        {
            yr_compiler_destroy(compiler);
        }

        var matched = new List<IntPtr>();
        var matchedHandle = GCHandle.Alloc(matched);
        try
        {
            // A one-byte buffer is enough to trigger one match callback, whose messageData is the
            // probe's YR_RULE. If the string at offset 16 equals the probe name the offset is 16;
            // otherwise, including when nothing matched, it is 8.
            Check(yr_rules_scan_mem(rules, [0], 1, ScanFlags, OnProbeMessage, GCHandle.ToIntPtr(matchedHandle),
                ScanTimeoutSeconds), "yr_rules_scan_mem");
            // Before 4.3 the field at 16 is the tags pointer, which never points at the probe's name.
            return matched.Count > 0 && Marshal.PtrToStringUTF8(Marshal.ReadIntPtr(matched[0], 16)) == ProbeRule ? 16 : 8;
        }
        finally
        {
            matchedHandle.Free();
            yr_rules_destroy(rules);
        }
    }

    private static int ProbeMessage(IntPtr context, int message, IntPtr messageData, IntPtr userData)
    {
        // Only rule-matching messages record a pointer; every message returns continue so the scan
        // runs on.
        if (message == MsgRuleMatching) ((List<IntPtr>)GCHandle.FromIntPtr(userData).Target!).Add(messageData);
        return CallbackContinue;
    }

    private static void CompilerMessage(int level, IntPtr fileName, int line, IntPtr rule, IntPtr message, IntPtr userData)
    {
        // Warnings and other levels are dropped; only errors reach the list, each as "line N:
        // message".
        if (level != ErrorLevelError) return;
        var errors = (List<string>)GCHandle.FromIntPtr(userData).Target!;
        errors.Add($"line {line}: {Marshal.PtrToStringUTF8(message)}");
    }

    private static int ScanMessage(IntPtr context, int message, IntPtr messageData, IntPtr userData)
    {
        if (message == MsgRuleMatching)
        {
            var hits = (List<YaraHit>)GCHandle.FromIntPtr(userData).Target!;
            // The name is read through the offset found at construction; a null string becomes an
            // empty rule name.
            hits.Add(new YaraHit(Marshal.PtrToStringUTF8(Marshal.ReadIntPtr(messageData, _ruleIdentifierOffset)) ?? ""));
        }

        return CallbackContinue;
    }

    /// <summary>A compiled rule set; scanning it from several threads at once is safe.</summary>
    private sealed class Rules(IntPtr rules) : IYaraRules
    {
        private IntPtr _rules = rules;

        public IReadOnlyList<YaraHit> Scan(string path)
        {
            // A zero pointer marks a disposed set, since Dispose clears it.
            ObjectDisposedException.ThrowIf(_rules == IntPtr.Zero, this);
            var hits = new List<YaraHit>();
            var hitsHandle = GCHandle.Alloc(hits);
            try
            {
                // Scanning the open handle (a HANDLE on Windows, a descriptor elsewhere) rather than the path keeps
                // non-ASCII paths working: yr_rules_scan_file opens paths with the ANSI API on Windows.
                using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                // The raw handle is used without extra reference counting; the using declaration
                // keeps the stream, and so the handle, open until the native scan returns.
                IntPtr handle = file.SafeFileHandle.DangerousGetHandle();
                IntPtr userData = GCHandle.ToIntPtr(hitsHandle);
                // The same native entry point is bound twice; on Unix the descriptor is narrowed
                // to the int that the Unix binding declares.
                int code = OperatingSystem.IsWindows()
                    ? yr_rules_scan_fd_windows(_rules, handle, ScanFlags, OnScanMessage, userData, ScanTimeoutSeconds)
                    : yr_rules_scan_fd_unix(_rules, (int)handle, ScanFlags, OnScanMessage, userData, ScanTimeoutSeconds);
                // Any nonzero result, whatever libyara reports, becomes an IOException naming the
                // path.
                if (code != 0) throw new IOException($"YARA could not scan {path} (error {code})");
            }
            finally
            {
                // Freed only after the scan has returned, so no callback can use a freed handle.
                hitsHandle.Free();
            }

            return hits;
        }

        public void Dispose()
        {
            // Repeated calls do nothing, and clearing the field afterwards makes a later Scan
            // throw ObjectDisposedException.
            if (_rules == IntPtr.Zero) return;
            yr_rules_destroy(_rules);
            _rules = IntPtr.Zero;
        }
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void CompilerCallback(int errorLevel, IntPtr fileName, int lineNumber, IntPtr rule, IntPtr message,
        IntPtr userData);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int ScanCallback(IntPtr context, int message, IntPtr messageData, IntPtr userData);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern int yr_initialize();

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern int yr_finalize();

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern int yr_compiler_create(out IntPtr compiler);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern void yr_compiler_destroy(IntPtr compiler);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern void yr_compiler_set_callback(IntPtr compiler, CompilerCallback callback, IntPtr userData);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern int yr_compiler_add_string(IntPtr compiler, [MarshalAs(UnmanagedType.LPUTF8Str)] string rules,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? ns);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern int yr_compiler_get_rules(IntPtr compiler, out IntPtr rules);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern int yr_rules_destroy(IntPtr rules);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern int yr_rules_scan_mem(IntPtr rules, byte[] buffer, nuint bufferSize, int flags,
        ScanCallback callback, IntPtr userData, int timeout);

    // YR_FILE_DESCRIPTOR is a HANDLE on Windows and an int elsewhere.
    [DllImport(Library, EntryPoint = "yr_rules_scan_fd", CallingConvention = CallingConvention.Cdecl)]
    private static extern int yr_rules_scan_fd_windows(IntPtr rules, IntPtr handle, int flags, ScanCallback callback,
        IntPtr userData, int timeout);

    /// <summary>
    /// Unix form of yr_rules_scan_fd, taking an int descriptor; Scan picks between this and the
    /// Windows form at run time.
    /// </summary>
    [DllImport(Library, EntryPoint = "yr_rules_scan_fd", CallingConvention = CallingConvention.Cdecl)]
    private static extern int yr_rules_scan_fd_unix(IntPtr rules, int fd, int flags, ScanCallback callback,
        IntPtr userData, int timeout);
}
