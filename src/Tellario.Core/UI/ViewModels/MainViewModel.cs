/*
 * Creates the five page view models over one shared core, wraps each in a navigation entry, and
 * starts on the dashboard. Events from the scan page, the quarantine page, the pending-threat
 * service and the license service are turned into page refreshes. Each of these refreshes is
 * posted through the UI dispatcher rather than run inline. Messages from another instance can
 * bring the window forward and start a custom scan on a path. Dispose unhooks the core events and
 * detaches the scan page.
 */
using System.Collections.ObjectModel;
using Tellario.Core.Scanning;
using Tellario.Core.Services;

namespace Tellario.Core.UI.ViewModels;

/// <summary>
/// The root of the main window. Owns the page view models and keeps them in
/// sync with the services underneath.
/// </summary>
public sealed class MainViewModel : ObservableObject, IDisposable
{
    private readonly TellarioCore _core;
    private readonly IUiDispatcher _ui;
    private NavItem _selected;

    public MainViewModel(
        TellarioCore core,
        IUiDispatcher ui,
        IDialogService dialogs,
        IAppControl app,
        ScanRunner? scanRunner = null)
    {
        _core = core;
        _ui = ui;

        Scan = new ScanViewModel(core, ui, dialogs, scanRunner);
        // The dashboard's scan requests go through StartScanAsync, so they get the same running
        // check and page switch.
        Dashboard = new DashboardViewModel(core, dialogs, kind => StartScanAsync(kind));
        Quarantine = new QuarantineViewModel(core, dialogs, app);
        History = new HistoryViewModel(core, dialogs);
        Settings = new SettingsViewModel(core, ui, dialogs, app);

        DashboardNav = new NavItem("Dashboard", "\uE80F", Dashboard);
        ScanNav = new NavItem("Scan", "\uE721", Scan);
        QuarantineNav = new NavItem("Quarantine", "\uE72E", Quarantine);
        HistoryNav = new NavItem("History", "\uE81C", History);
        SettingsNav = new NavItem("Settings", "\uE713", Settings);

        Navigation = new ObservableCollection<NavItem>
        {
            DashboardNav, ScanNav, QuarantineNav, HistoryNav, SettingsNav,
        };

        // Sets the field directly, so no property change or page Refresh fires during
        // construction.
        _selected = DashboardNav;

        Scan.RunningChanged += running => _ui.Post(() =>
        {
            Dashboard.SetScanRunning(running);
            OnPropertyChanged(nameof(IsScanRunning));
        });
        // A finished scan or a quarantine change reruns RefreshAll, reloading the dashboard, the
        // scan page and the visible page.
        Scan.Finished += _ => _ui.Post(RefreshAll);
        Scan.QuarantineChanged += () => _ui.Post(RefreshAll);

        Quarantine.Changed += () => _ui.Post(RefreshAll);

        _core.Threats.PendingChanged += OnPendingChanged;
        _core.License.Changed += OnLicenseChanged;
    }

    public ScanViewModel Scan { get; }
    public DashboardViewModel Dashboard { get; }
    public QuarantineViewModel Quarantine { get; }
    public HistoryViewModel History { get; }
    public SettingsViewModel Settings { get; }

    public NavItem DashboardNav { get; }
    public NavItem ScanNav { get; }
    public NavItem QuarantineNav { get; }
    public NavItem HistoryNav { get; }
    public NavItem SettingsNav { get; }

    public ObservableCollection<NavItem> Navigation { get; }

    /// <summary>
    /// The selected navigation entry; changing it switches the current page.
    /// </summary>
    public NavItem SelectedNav
    {
        get => _selected;
        set
        {
            // A null assignment is ignored, so CurrentPage never becomes null. The newly shown
            // page refreshes because hidden pages are skipped by RefreshAll.
            if (value is null || !SetProperty(ref _selected, value)) return;
            OnPropertyChanged(nameof(CurrentPage));
            value.Page.Refresh();
        }
    }

    public PageViewModel CurrentPage => _selected.Page;

    public bool IsScanRunning => Scan.IsRunning;

    public string WindowTitle => _core.License.IsPro() ? "Tellario Pro" : "Tellario";
    public string LicenseBadge => _core.License.IsPro() ? "PRO" : "FREE";

    /// <summary>
    /// Raised when the window should be brought to the front.
    /// </summary>
    public event Action? ShowWindowRequested;

    public void RequestShowWindow()
    {
        _ui.Post(() => ShowWindowRequested?.Invoke());
    }

    public void RefreshAll()
    {
        Dashboard.Refresh();
        Scan.Refresh();
        // Dashboard and Scan were just refreshed. Any other page is reloaded only while visible; a
        // hidden page catches up when SelectedNav shows it.
        if (!ReferenceEquals(CurrentPage, Dashboard) && !ReferenceEquals(CurrentPage, Scan))
        {
            CurrentPage.Refresh();
        }
        // The title and badge depend on the license, which is why a license change routes here.
        OnPropertyChanged(nameof(WindowTitle));
        OnPropertyChanged(nameof(LicenseBadge));
    }

    /// <summary>Starts a scan and switches to the Scan page.</summary>
    public async Task StartScanAsync(ScanKind kind, IReadOnlyList<string>? paths = null)
    {
        // A request made while a scan runs is dropped without switching pages.
        if (Scan.IsRunning) return;
        SelectedNav = ScanNav;
        await Scan.StartAsync(kind, paths).ConfigureAwait(true);
    }

    /// <summary>
    /// Handles a command received from another instance of Tellario, such as
    /// "SCAN &lt;path&gt;".
    /// </summary>
    public void HandleInstanceMessage(string line)
    {
        // Parse returns null for lines it does not understand; those are ignored and the window is
        // not shown.
        var message = InstanceMessage.Parse(line);
        if (message is null) return;

        _ui.Post(() =>
        {
            ShowWindowRequested?.Invoke();
            // A recognised command other than Scan only brings the window forward. The scan task
            // is discarded, and StartScanAsync returns early if a scan is already running.
            if (message.Command == InstanceMessage.Scan)
            {
                _ = StartScanAsync(ScanKind.Custom, new[] { message.Argument });
            }
        });
    }

    /// <summary>
    /// Pending-threat changes reload only the dashboard.
    /// </summary>
    private void OnPendingChanged() => _ui.Post(Dashboard.Refresh);
    private void OnLicenseChanged() => _ui.Post(RefreshAll);

    public void Dispose()
    {
        // Removing these handlers stops the long-lived core from keeping this instance reachable
        // through its events.
        _core.Threats.PendingChanged -= OnPendingChanged;
        _core.License.Changed -= OnLicenseChanged;
        Scan.Detach();
    }
}
