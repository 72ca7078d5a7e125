/*
 * Backs the Dashboard page from the core's status, real-time, signature, settings and licence
 * state. Refresh re-evaluates the status, rebuilds Reasons and raises change notifications for
 * every computed property, so bound text updates only when Refresh runs. Both scan commands go
 * through the caller's start function, are disabled while SetScanRunning(true) is in force, and
 * show any exception as a "Scan" message. Full Scan checks the licence first and shows ProMessage
 * instead of scanning when it is not Pro.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Tellario.Core.Scanning;
using Tellario.Core.Services;

namespace Tellario.Core.UI.ViewModels;

/// <summary>The Dashboard: the protection status, what it rests on, and the ways to start a scan.</summary>
public sealed class DashboardViewModel : PageViewModel
{
    public const string ProMessage = "Full Scan is part of Tellario Pro. Activate your licence in Settings to scan every drive.";

    private readonly TellarioCore _core;
    private readonly IDialogService _dialogs;
    private readonly Func<ScanKind, Task> _startScan;
    private readonly AsyncRelayCommand _quickScanCommand;
    private readonly AsyncRelayCommand _fullScanCommand;
    private ProtectionStatus _status;
    private bool _scanRunning;

    public DashboardViewModel(TellarioCore core, IDialogService dialogs, Func<ScanKind, Task> startScan)
        : base("Dashboard", "Your protection at a glance")
    {
        _core = core;
        _dialogs = dialogs;
        _startScan = startScan;
        _status = core.Status.Evaluate();

        _quickScanCommand = new AsyncRelayCommand(() => _startScan(ScanKind.Quick), () => !_scanRunning) { Error = ShowError };
        _fullScanCommand = new AsyncRelayCommand(FullScanAsync, () => !_scanRunning) { Error = ShowError };
        ToggleProtectionCommand = new RelayCommand(() =>
        {
            // Flips the saved setting rather than reading RealTime.State, so the toggle still
            // works while real-time protection is locked; Refresh then updates the button text and
            // status.
            _core.RealTime.SetProtection(!_core.Settings.ProtectionEnabled);
            Refresh();
        });
        Refresh();
    }

    public ProtectionState State => _status.State;

    /// <summary>"YOUR PC IS PROTECTED" or "ACTION REQUIRED".</summary>
    public string Headline => _status.Headline;

    public ObservableCollection<string> Reasons { get; } = new();

    /// <summary>
    /// Changes only through Refresh, which raises its notification after rebuilding Reasons.
    /// </summary>
    public bool HasReasons => Reasons.Count > 0;

    /// <summary>
    /// Any state other than "locked" or "active" reads as off.
    /// </summary>
    public string RealTimeText => _core.RealTime.State switch
    {
        "locked" => "Real-time protection needs Tellario Pro",
        "active" => "Real-time protection is active",
        _ => "Real-time protection is off",
    };

    public string ProtectionButtonText => _core.Settings.ProtectionEnabled ? "Turn protection off" : "Turn protection on";

    public string SignatureText
    {
        get
        {
            Signatures.SignatureDatabase db = _core.Engine.Signatures.Current;
            int? age = _core.Engine.SignatureAgeDays();
            // With no known age the age part is left out; an age of 3 appends " - 3 day(s) old".
            return $"{Format.Number(db.Count)} known threats - version {db.Version}" + (age is null ? "" : $" - {age} day(s) old");
        }
    }

    public string LastScanText
    {
        get
        {
            // An empty saved value shows as "never".
            string last = _core.Settings.Get(d => d.LastScan);
            return "Last scan: " + (last.Length > 0 ? last : "never");
        }
    }

    public ICommand QuickScanCommand => _quickScanCommand;
    public ICommand FullScanCommand => _fullScanCommand;
    public ICommand ToggleProtectionCommand { get; }

    private void ShowError(Exception ex) => _dialogs.ShowMessage("Scan", ex.Message);

    private Task FullScanAsync()
    {
        if (!_core.License.IsPro())
        {
            _dialogs.ShowMessage("Full Scan", ProMessage);
            // Returning a finished task keeps the command from reporting the licence refusal as an
            // error.
            return Task.CompletedTask;
        }
        return _startScan(ScanKind.Full);
    }

    /// <summary>Disables the scan buttons while a scan runs.</summary>
    public void SetScanRunning(bool running)
    {
        // The commands read this flag in their CanExecute, so it is set before they raise
        // CanExecuteChanged.
        _scanRunning = running;
        _quickScanCommand.RaiseCanExecuteChanged();
        _fullScanCommand.RaiseCanExecuteChanged();
    }

    public override void Refresh()
    {
        _status = _core.Status.Evaluate();
        Reasons.Clear();
        foreach (string reason in _status.Reasons)
        {
            Reasons.Add(reason);
        }
        foreach (string name in new[]
        {
            nameof(State), nameof(Headline), nameof(HasReasons), nameof(RealTimeText), nameof(ProtectionButtonText),
            nameof(SignatureText), nameof(LastScanText),
        })
        {
            OnPropertyChanged(name);
        }
    }
}
