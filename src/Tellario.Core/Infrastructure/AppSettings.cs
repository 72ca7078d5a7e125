using System.Text.Json.Serialization;
using Tellario.Core.Policy;

namespace Tellario.Core.Infrastructure;

/// <summary>The user's choices, kept in settings.json. A missing or corrupt file gives the defaults.</summary>
public sealed class AppSettings
{
    public sealed class Data
    {
        [JsonPropertyName("protection_enabled")] public bool ProtectionEnabled { get; set; } = true;
        [JsonPropertyName("auto_quarantine")] public bool AutoQuarantine { get; set; } = true;
        [JsonPropertyName("minimize_to_tray")] public bool MinimizeToTray { get; set; } = true;
        [JsonPropertyName("license_email")] public string LicenseEmail { get; set; } = "";
        [JsonPropertyName("last_scan")] public string LastScan { get; set; } = "";
        [JsonPropertyName("exclusions")] public List<string> Exclusions { get; set; } = [];
        /// <summary>Start with Windows, as the user last set it (re-applied by ShellIntegration.Reconcile).</summary>
        [JsonPropertyName("autostart")] public bool Autostart { get; set; }
        /// <summary>The Explorer menu for this user, as the user last set it.</summary>
        [JsonPropertyName("context_menu")] public bool ContextMenu { get; set; }
    }

    private readonly string _file;
    private readonly object _lock = new();
    private Data _data;

    public AppSettings(string file)
    {
        _file = file;
        _data = JsonStore.Read(file, new Data());
    }

    public bool ProtectionEnabled => Get(d => d.ProtectionEnabled);

    public bool AutoQuarantine => Get(d => d.AutoQuarantine);

    public T Get<T>(Func<Data, T> read)
    {
        lock (_lock) return read(_data);
    }

    /// <summary>Changes the settings and saves them atomically.</summary>
    public void Update(Action<Data> change)
    {
        lock (_lock)
        {
            change(_data);
            try
            {
                JsonStore.WriteAtomic(_file, _data);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // An unwritable data folder keeps the choice for this session.
            }
        }
    }

    /// <summary>Gives the policy the saved exclusions and saves them again whenever the policy's change.</summary>
    public void AttachPolicy(ScanPolicy policy)
    {
        policy.SetExclusions(Get(d => d.Exclusions.ToList()));
        policy.ExclusionsChanged += () => Update(d => d.Exclusions = [.. policy.UserExclusions]);
    }
}
