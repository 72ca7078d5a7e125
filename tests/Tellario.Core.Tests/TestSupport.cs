/*
 * Shared fixtures that build the core the way the program does, but on a throwaway temp folder,
 * with the network, registry, ACL locking, UI and machine id supplied as in-memory test types the
 * tests can inspect. TestCore.Create wires them through the core options and loads the core by
 * default. Tests declare the TempDir first, so it is deleted after the core is disposed.
 */
using System.Net;
using Tellario.Core.Infrastructure;
using Tellario.Core.Integration;
using Tellario.Core.Licensing;
using Tellario.Core.Quarantine;
using Tellario.Core.Services;
using Tellario.Core.UI;

namespace Tellario.Core.Tests;

/// <summary>A temp folder with a data dir, an install dir and room for files to scan; deleted on dispose.</summary>
public sealed class TempDir : IDisposable
{
    /// <summary>
    /// The EICAR test string, which the scan engine reports as EICAR-Test-File in these tests.
    /// </summary>
    public const string Eicar = @"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";

    public TempDir()
    {
        // A GUID in the folder name keeps parallel tests apart; creating Files also creates Root.
        Root = Path.Combine(Path.GetTempPath(), "tellario-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Files);
    }

    public string Root { get; }
    public string Files => Path.Combine(Root, "files");
    /// <summary>
    /// Recomputed on each read from the data and app subfolders; nothing is created there at this
    /// point.
    /// </summary>
    public AppPaths Paths => AppPaths.Resolve(Path.Combine(Root, "data"), Path.Combine(Root, "app"));

    /// <summary>Writes a file under <see cref="Files"/> and returns its full path.</summary>
    public string Write(string relative, string content)
    {
        string path = Path.Combine(Files, relative);
        // Creates any subfolders the relative path names, so a path such as sub\eicar.com works.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    public void Dispose()
    {
        // Cleanup is best effort: a file still held open or read-only leaves the folder behind
        // instead of failing the test.
        try { Directory.Delete(Root, true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}

/// <summary>An HttpMessageHandler that answers from the test's own function; with none, every request fails as offline.</summary>
public sealed class StubHttp(Func<HttpRequestMessage, HttpResponseMessage>? answer = null) : HttpMessageHandler
{
    public List<HttpRequestMessage> Requests { get; } = [];

    public static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json") };

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Each request is recorded before it is answered, so tests can read bodies and counts even
        // for failed requests.
        Requests.Add(request);
        return answer is null
            ? Task.FromException<HttpResponseMessage>(new HttpRequestException("offline"))
            : Task.FromResult(answer(request));
    }
}

/// <summary>The in-memory registry the tests hand in through TellarioCoreOptions.Registry.</summary>
internal sealed class MemoryRegistry : IRegistry
{
    /// <summary>
    /// Maps "Hive\path" to that key's values; both levels ignore case, as the Windows registry
    /// does.
    /// </summary>
    public Dictionary<string, Dictionary<string, string>> Keys { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Example: User with Software\Run\ gives User\Software\Run; trailing backslashes are dropped
    /// so both spellings find one key.
    /// </summary>
    private static string KeyOf(RegistryHiveKind hive, string path) => hive + "\\" + path.TrimEnd('\\');

    public void SetString(RegistryHiveKind hive, string path, string valueName, string value)
    {
        string key = KeyOf(hive, path);
        // Adds every ancestor key, for example User and User\Software for User\Software\Run, so
        // KeyExists and DeleteKeyIfEmpty can see the parents.
        for (int i = key.IndexOf('\\'); i > 0; i = key.IndexOf('\\', i + 1))
            Keys.TryAdd(key[..i], new(StringComparer.OrdinalIgnoreCase));
        if (!Keys.TryGetValue(key, out var values)) Keys[key] = values = new(StringComparer.OrdinalIgnoreCase);
        // A null value name means the default value, stored under "".
        values[valueName ?? ""] = value;
    }

    public string? GetString(RegistryHiveKind hive, string path, string valueName) =>
        Keys.TryGetValue(KeyOf(hive, path), out var values) && values.TryGetValue(valueName ?? "", out var v) ? v : null;

    public bool DeleteValue(RegistryHiveKind hive, string path, string valueName) =>
        Keys.TryGetValue(KeyOf(hive, path), out var values) && values.Remove(valueName ?? "");

    public bool KeyExists(RegistryHiveKind hive, string path) => Keys.ContainsKey(KeyOf(hive, path));

    public bool DeleteKeyTree(RegistryHiveKind hive, string path)
    {
        string key = KeyOf(hive, path);
        // Matches the key itself and anything under "key\", so a sibling such as Tellario2
        // survives.
        var doomed = Keys.Keys.Where(k => k.Equals(key, StringComparison.OrdinalIgnoreCase)
                                          || k.StartsWith(key + "\\", StringComparison.OrdinalIgnoreCase)).ToList();
        doomed.ForEach(k => Keys.Remove(k));
        // Returns true only if at least one key was removed.
        return doomed.Count > 0;
    }

    public void DeleteKeyIfEmpty(RegistryHiveKind hive, string path)
    {
        string key = KeyOf(hive, path);
        // Removes the key only when it has no values and no subkeys.
        if (Keys.TryGetValue(key, out var values) && values.Count == 0
            && !Keys.Keys.Any(k => k.StartsWith(key + "\\", StringComparison.OrdinalIgnoreCase)))
            Keys.Remove(key);
    }
}

/// <summary>Keeps the set of files locked down, as icacls would leave them on Windows.</summary>
internal sealed class RecordingLocker : IAclLocker
{
    public HashSet<string> Locked { get; } = [];
    /// <summary>
    /// Reports success in every case; the set just records which paths are locked at the moment.
    /// </summary>
    public bool LockDown(string path) => Locked.Add(path) || true;
    public bool Unlock(string path) => Locked.Remove(path) || true;
}

/// <summary>The UI a host hands in: runs posted work at once, answers dialogs from the test's settings, records messages.</summary>
public sealed class TestUi : IUiDispatcher, IDialogService, IAppControl
{
    public bool ConfirmAnswer { get; set; } = true;
    public string? Folder { get; set; }
    public List<string> Files { get; set; } = [];
    public List<string> Messages { get; } = [];
    public List<string> Opened { get; } = [];
    public bool IsAdministrator { get; set; }

    /// <summary>
    /// Runs posted work at once, so view-model updates are finished before the test's next
    /// assertion.
    /// </summary>
    public void Post(Action action) => action();
    public IReadOnlyList<string> PickFiles() => Files;
    public string? PickFolder() => Folder;
    public bool Confirm(string title, string message) => ConfirmAnswer;
    public void ShowMessage(string title, string message) => Messages.Add(message);
    public void Shutdown() => Opened.Add("shutdown");
    /// <summary>
    /// Records the request and reports that no elevated copy was started.
    /// </summary>
    public bool RelaunchElevated(string arguments) { Opened.Add("runas " + arguments); return false; }
    public void OpenUrl(string url) => Opened.Add(url);
    public void LaunchInstaller(string path) => Opened.Add(path);
}

internal static class TestCore
{
    /// <summary>TellarioCore as the program builds it, on the temp folder's paths, loaded (seeded signatures and rules).</summary>
    public static TellarioCore Create(TempDir dir, StubHttp? http = null, Func<DateTimeOffset>? clock = null,
        IRegistry? registry = null, string machineId = "test-machine", bool load = true, IAclLocker? locker = null)
    {
        // Without a stub, the default StubHttp fails every request as offline.
        var core = TellarioCore.Create(new TellarioCoreOptions
        {
            Paths = dir.Paths,
            Http = new HttpClient(http ?? new StubHttp()),
            MachineId = new FixedMachineId(machineId),
            Clock = clock,
            Registry = registry,
            AclLocker = locker,
            WatchedFolders = () => [dir.Files],
        });
        // Passing load: false leaves the core unloaded, for tests that need only its settings and
        // registry.
        if (load) core.Load();
        return core;
    }
}
