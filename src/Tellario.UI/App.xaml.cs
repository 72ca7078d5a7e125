using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using Tellario.Core.Integration;
using Tellario.Core.Scanning;
using Tellario.Core.Services;
using Tellario.Core.UI;
using Tellario.Core.UI.ViewModels;

namespace Tellario.UI;

/// <summary>
/// The program start: an elevated operation, a hand-over to the running instance, or the window and tray icon over a
/// started <see cref="TellarioCore"/>.
/// </summary>
public partial class App : Application
{
    private TellarioAppInstance? _instance;
    private TellarioCore? _core;
    private MainViewModel? _viewModel;
    private MainWindow? _window;
    private ITrayIcon? _tray;
    /// <summary>
    /// The pending count seen last, so a notification fires only when the count grows and not when
    /// threats are resolved.
    /// </summary>
    private int _lastPending;
    /// <summary>
    /// Set once by ExitApp; it lets the window close for real instead of hiding to the tray, and it
    /// stops ShowWindow from reopening it.
    /// </summary>
    private bool _exiting;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var args = AppArguments.Parse(e.Args);

        // An elevated operation runs alone, without the instance check, window or tray, and the
        // process ends after its message box.
        if (args.Operation != AppOperation.None)
        {
            RunOperation(args);
            return;
        }

        var ui = new WpfUiDispatcher(Dispatcher);
        // Lines can arrive before the view model exists; posting them runs them after this method has built it.
        _instance = TellarioAppInstance.TryStart(TellarioAppInstance.DefaultName,
            line => ui.Post(() => _viewModel?.HandleInstanceMessage(line)));
        // Null means another instance already holds the name: hand the arguments to it and leave.
        if (_instance is null)
        {
            ForwardToRunningInstance(args);
            Shutdown();
            return;
        }

        _core = TellarioCore.Create();
        _core.Log += message => Trace.WriteLine(message, "Tellario");
        _core.Start();

        _viewModel = new MainViewModel(_core, ui, new WpfDialogService(), new WpfAppControl(ExitApp));
        _viewModel.ShowWindowRequested += ShowWindow;

        _window = new MainWindow { DataContext = _viewModel };
        _window.Closing += OnWindowClosing;
        // Closing the window for good ends the whole program, tray icon included.
        _window.Closed += (_, _) => ExitApp();

        _tray = new NotifyTrayIcon();
        _tray.SetMenu([new TrayMenuItem("open", "Open Tellario"), new TrayMenuItem("quick", "Quick Scan"), new TrayMenuItem("exit", "Exit")]);
        _tray.MenuItemClicked += OnTrayMenu;
        _tray.OpenRequested += ShowWindow;
        _tray.NotificationClicked += ShowWindow;
        _tray.Visible = true;

        // The dashboard re-evaluates the status on every change that matters (scans, pending threats, licence,
        // the protection toggle); the tray icon follows it.
        _viewModel.Dashboard.PropertyChanged += OnDashboardChanged;
        UpdateTray();
        // Starts at the current count, so threats already pending at start raise no notification.
        _lastPending = _core.Threats.Pending.Count;
        // These handlers touch the tray and the view model, so they run through the dispatcher.
        _core.ScanFinished += summary => ui.Post(() => OnScanFinished(summary));
        _core.Threats.PendingChanged += () => ui.Post(OnPendingChanged);

        if (!args.Minimized)
        {
            ShowWindow();
        }

        if (args.ScanPaths.Count > 0)
        {
            // Fire and forget: the scan reports through the view model and startup does not wait
            // for it.
            _ = _viewModel.StartScanAsync(ScanKind.Custom, args.ScanPaths);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The instance goes first, so no forwarded line is posted to a view model that is being
        // disposed.
        _instance?.Dispose();
        _tray?.Dispose();
        _viewModel?.Dispose();
        _core?.Dispose();
        base.OnExit(e);
    }

    private void RunOperation(AppArguments args)
    {
        using (var core = TellarioCore.Create())
        {
            core.Log += message => Trace.WriteLine(message, "Tellario");
            core.Load();
            var result = ElevatedOperations.Run(core, args);
            MessageBox.Show(result.Message, "Tellario", MessageBoxButton.OK,
                result.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }

        Shutdown();
    }

    private static void ForwardToRunningInstance(AppArguments args)
    {
        // Scan paths take precedence; with none, a minimized start sends nothing and any other
        // start asks for the window.
        var lines = args.ScanPaths.Count > 0
            ? args.ScanPaths.Select(InstanceMessage.ForScan).ToList()
            : args.Minimized ? [] : [InstanceMessage.ForShow()];
        foreach (var line in lines)
        {
            if (!TellarioAppInstance.Send(TellarioAppInstance.DefaultName, line))
            {
                Trace.WriteLine("The running instance did not take: " + line, "Tellario");
            }
        }
    }

    private void ShowWindow()
    {
        if (_window is null || _exiting)
        {
            return;
        }

        _window.Show();
        // Show alone does not restore a minimized window.
        if (_window.WindowState == WindowState.Minimized)
        {
            _window.WindowState = WindowState.Normal;
        }
        _window.Activate();
    }

    private void OnWindowClosing(object? sender, CancelEventArgs e)
    {
        // Hide instead of closing only when minimize-to-tray is on; during ExitApp the close goes
        // through.
        if (_exiting || _core is null || !_core.Settings.Get(d => d.MinimizeToTray))
        {
            return;
        }

        e.Cancel = true;
        _window!.Hide();
    }

    private void OnTrayMenu(string id)
    {
        switch (id)
        {
            case "open":
                ShowWindow();
                break;
            case "quick":
                ShowWindow();
                _ = _viewModel!.StartScanAsync(ScanKind.Quick);
                break;
            case "exit":
                ExitApp();
                break;
        }
    }

    private void OnDashboardChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(DashboardViewModel.State))
        {
            UpdateTray();
        }
    }

    private void UpdateTray()
    {
        if (_core is null || _tray is null)
        {
            return;
        }

        var status = _core.Status.Evaluate();
        // Any state other than Active or Warning shows as Off.
        var state = status.State switch
        {
            ProtectionState.Active => TrayState.Protected,
            ProtectionState.Warning => TrayState.Warning,
            _ => TrayState.Off,
        };
        _tray.SetState(state, "Tellario - " + status.Headline);
    }

    private void OnScanFinished(ScanSummary summary)
    {
        // Clean scans raise no notification.
        if (summary.Threats.Count == 0 || _tray is null)
        {
            return;
        }

        _tray.ShowNotification("Threats found",
            $"The {summary.Kind.ToString().ToLowerInvariant()} scan found {summary.Threats.Count} threat(s).", NotificationKind.Warning);
    }

    private void OnPendingChanged()
    {
        if (_core is null || _tray is null)
        {
            return;
        }

        var count = _core.Threats.Pending.Count;
        // Only growth notifies; resolving threats lowers the count silently.
        var grew = count > _lastPending;
        _lastPending = count;
        if (grew)
        {
            _tray.ShowNotification("Threat detected", $"{count} detected threat(s) wait for your decision.", NotificationKind.Warning);
        }
    }

    private void ExitApp()
    {
        // Shutdown closes the window, whose Closed handler calls ExitApp again; the flag stops a
        // second Shutdown.
        if (_exiting)
        {
            return;
        }

        _exiting = true;
        Shutdown();
    }
}
