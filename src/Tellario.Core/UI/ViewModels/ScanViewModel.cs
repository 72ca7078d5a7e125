using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Input;
using Tellario.Core.Scanning;
using Tellario.Core.Services;

namespace Tellario.Core.UI.ViewModels;

public delegate Task<ScanSummary> ScanRunner(ScanKind kind, IReadOnlyList<string> paths, IProgress<ScanProgress> progress, CancellationToken ct);

/// <summary>The Scan page: starts scans, shows their progress and result, and quarantines the threats the user picks.</summary>
public sealed class ScanViewModel : PageViewModel
{
    private readonly TellarioCore _core;
    private readonly IUiDispatcher _ui;
    private readonly IDialogService _dialogs;
    private readonly ScanRunner _runner;
    private readonly AsyncRelayCommand[] _scanCommands;
    private readonly RelayCommand _cancelCommand;
    private readonly RelayCommand _quarantineCommand;
    private volatile CancellationTokenSource? _cts;
    private volatile bool _detached;
    private bool _running;
    private string _progressText = "";
    private string _currentFile = "";
    private double _percent;
    private bool _indeterminate;
    private string _resultText = "No scan run yet.";

    public ScanViewModel(TellarioCore core, IUiDispatcher ui, IDialogService dialogs, ScanRunner? runner = null)
        : base("Scan", "Look for threats on this PC")
    {
        _core = core;
        _ui = ui;
        _dialogs = dialogs;
        _runner = runner ?? ((kind, paths, progress, ct) => core.RunScanAsync(kind, paths, progress, ct));

        _scanCommands =
        [
            new AsyncRelayCommand(() => StartAsync(ScanKind.Quick, null), CanStart) { Error = ShowError },
            new AsyncRelayCommand(() => StartAsync(ScanKind.Full, null), CanStart) { Error = ShowError },
            new AsyncRelayCommand(ScanFolderAsync, CanStart) { Error = ShowError },
            new AsyncRelayCommand(ScanFilesAsync, CanStart) { Error = ShowError },
        ];
        _cancelCommand = new RelayCommand(Cancel, () => IsRunning);
        _quarantineCommand = new RelayCommand(QuarantineSelected, () => !IsRunning && Threats.Any(t => t.IsSelected && t.CanQuarantine));
    }

    /// <summary>Raised with true when a scan starts and false when it ends; fires on the thread that changed it.</summary>
    public event Action<bool>? RunningChanged;

    /// <summary>Raised after a scan completed, with its summary.</summary>
    public event Action<ScanSummary>? Finished;

    /// <summary>Raised after threats were quarantined from this page.</summary>
    public event Action? QuarantineChanged;

    public ObservableCollection<ThreatItemViewModel> Threats { get; } = new();

    public bool HasThreats => Threats.Count > 0;

    public bool IsRunning
    {
        get => _running;
        private set
        {
            if (!SetProperty(ref _running, value)) return;
            foreach (var command in _scanCommands) command.RaiseCanExecuteChanged();
            _cancelCommand.RaiseCanExecuteChanged();
            _quarantineCommand.RaiseCanExecuteChanged();
            RunningChanged?.Invoke(value);
        }
    }

    /// <summary>The phase line: "Collecting files - 120 found", "Scanning - 80 files scanned - 1 threat(s) - 42%".</summary>
    public string ProgressText { get => _progressText; private set => SetProperty(ref _progressText, value); }

    public string CurrentFile { get => _currentFile; private set => SetProperty(ref _currentFile, value); }

    /// <summary>0 to 100.</summary>
    public double Percent { get => _percent; private set => SetProperty(ref _percent, value); }

    /// <summary>True while the scan cannot say how far it is (still collecting files).</summary>
    public bool IsIndeterminate { get => _indeterminate; private set => SetProperty(ref _indeterminate, value); }

    public string ResultText { get => _resultText; private set => SetProperty(ref _resultText, value); }

    public ICommand QuickScanCommand => _scanCommands[0];
    public ICommand FullScanCommand => _scanCommands[1];
    public ICommand FolderScanCommand => _scanCommands[2];
    public ICommand FilesScanCommand => _scanCommands[3];
    public ICommand CancelCommand => _cancelCommand;
    public ICommand QuarantineSelectedCommand => _quarantineCommand;

    private bool CanStart() => !IsRunning;

    private void ShowError(Exception ex) => _dialogs.ShowMessage("Scan", ex.Message);

    private Task ScanFolderAsync()
    {
        string? folder = _dialogs.PickFolder();
        return string.IsNullOrEmpty(folder) ? Task.CompletedTask : StartAsync(ScanKind.Folder, [folder]);
    }

    private Task ScanFilesAsync()
    {
        IReadOnlyList<string> files = _dialogs.PickFiles();
        return files.Count == 0 ? Task.CompletedTask : StartAsync(ScanKind.Custom, files);
    }

    /// <summary>Runs one scan; call on the UI thread. Does nothing while a scan runs. The threat list is replaced
    /// only when a scan completes, so a refused scan leaves the last one's threats to act on.</summary>
    public async Task StartAsync(ScanKind kind, IReadOnlyList<string>? paths)
    {
        if (IsRunning || _detached) return;

        using var cts = new CancellationTokenSource();
        _cts = cts;
        ProgressText = "Starting the scan...";
        CurrentFile = "";
        Percent = 0;
        IsIndeterminate = true;
        ResultText = "";
        IsRunning = true;
        try
        {
            var progress = new UiProgress(p => _ui.Post(() =>
            {
                if (!_detached && ReferenceEquals(_cts, cts)) ShowProgress(p);
            }));
            ScanSummary summary = await _runner(kind, paths ?? [], progress, cts.Token).ConfigureAwait(true);
            _cts = null;
            if (!_detached) ShowSummary(summary);
        }
        catch (Exception ex) when (ex is ProRequiredException or ScanAlreadyRunningException)
        {
            ProgressText = "";
            ResultText = ex.Message;
            _dialogs.ShowMessage(kind == ScanKind.Full ? "Full Scan" : "Scan", ex.Message);
        }
        finally
        {
            _cts = null;
            IsIndeterminate = false;
            CurrentFile = "";
            IsRunning = false;
        }
    }

    private void ShowProgress(ScanProgress p)
    {
        CurrentFile = p.Current;
        IsIndeterminate = p.Fraction is null;
        Percent = (p.Fraction ?? 0) * 100;
        ProgressText = p.Phase switch
        {
            ScanPhase.Collecting => $"Collecting files - {Format.Number(p.Found)} found",
            ScanPhase.Scanning => $"Scanning - {Format.Number(p.Scanned)} files scanned - {p.Threats} threat(s)"
                                  + (p.Fraction is { } f ? FormattableString.Invariant($" - {f * 100:0}%") : ""),
            _ => "Finishing...",
        };
    }

    private void ShowSummary(ScanSummary summary)
    {
        if (!summary.Cancelled) Percent = 100;
        ProgressText = "";
        ResultText = string.Create(CultureInfo.InvariantCulture,
            $"{summary.Status} - {Format.Number(summary.Scanned)} files scanned, {summary.Threats.Count} threat(s), {summary.Seconds:0.0} s")
            + (summary.Error.Length > 0 ? " - " + summary.Error : "");
        Threats.Clear();
        foreach (var result in summary.Threats)
        {
            var item = new ThreatItemViewModel(result, _core.Threats.ActionFor(result));
            item.PropertyChanged += (_, _) => _quarantineCommand.RaiseCanExecuteChanged();
            Threats.Add(item);
        }
        OnPropertyChanged(nameof(HasThreats));
        Finished?.Invoke(summary);
    }

    private void Cancel()
    {
        CancelOwn();
        _core.Scans.Cancel();
    }

    private void CancelOwn()
    {
        try { _cts?.Cancel(); }
        catch (ObjectDisposedException) { /* the scan just ended */ }
    }

    private void QuarantineSelected()
    {
        bool changed = false;
        foreach (var item in Threats.Where(t => t.IsSelected && t.CanQuarantine).ToList())
        {
            item.Action = _core.Threats.Quarantine(item.Result);
            changed = true;
        }
        if (changed) QuarantineChanged?.Invoke();
    }

    /// <summary>Re-reads the action each listed threat got (the quarantine page or real-time may have changed it).</summary>
    public override void Refresh()
    {
        foreach (var item in Threats)
        {
            item.Action = _core.Threats.ActionFor(item.Result);
        }
        _quarantineCommand.RaiseCanExecuteChanged();
    }

    /// <summary>Stops a running scan and ignores whatever it still reports; the window calls this when it goes away.</summary>
    public void Detach()
    {
        _detached = true;
        CancelOwn();
    }

    /// <summary>Hands progress straight on (Progress&lt;T&gt; would capture whichever context the scan started on).</summary>
    private sealed class UiProgress(Action<ScanProgress> report) : IProgress<ScanProgress>
    {
        public void Report(ScanProgress value) => report(value);
    }
}
