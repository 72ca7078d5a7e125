/*
 * Backs one settings page by reading live state from the core's license, shell, settings, policy,
 * engine and updater services and exposing it as bindable properties and commands. Most computed
 * properties have no backing field, so each command calls into the core and then Refresh, which
 * raises PropertyChanged for every computed property so bindings re-read current state. The busy
 * fields _activating, _checkingUpdates and _downloading gate the async commands' CanExecute. Each
 * long operation sets its flag, raises CanExecuteChanged and clears the flag in a finally block.
 * An app update runs check, then confirm, then InstallAsync, which downloads with progress posted
 * to the UI dispatcher, launches the installer and shuts down.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Tellario.Core.Infrastructure;
using Tellario.Core.Integration;
using Tellario.Core.Licensing;
using Tellario.Core.Services;
using Tellario.Core.Updates;

namespace Tellario.Core.UI.ViewModels;

/// <summary>License, start-up, the Explorer menu, exclusions and updates — all in one page.</summary>
public sealed class SettingsViewModel : PageViewModel
{
    private readonly TellarioCore _core;
    private readonly IUiDispatcher _ui;
    private readonly IDialogService _dialogs;
    private readonly IAppControl _app;

    /// <summary>
    /// Seeded from the saved LicenseEmail, while the key always starts empty and is never saved
    /// here.
    /// </summary>
    private string _email;
    private string _licenseKey = "";
    private bool _activating;
    private string _activationMessage = "";

    /// <summary>
    /// Shared by both update checks, so while either runs both commands are disabled; _downloading
    /// additionally disables only the app update check.
    /// </summary>
    private bool _checkingUpdates;
    private bool _downloading;
    private string _updateMessage = "";
    private double _downloadProgress;

    private string? _selectedExclusion;

    public SettingsViewModel(TellarioCore core, IUiDispatcher ui, IDialogService dialogs, IAppControl app)
        : base("Settings", "License, start-up and updates")
    {
        _core = core;
        _ui = ui;
        _dialogs = dialogs;
        _app = app;
        _email = core.Settings.Get(d => d.LicenseEmail);

        // Enabled only when no activation is running and both fields are non-blank after trimming,
        // so an Email of "  " trims to length 0 and disables the command.
        ActivateCommand = new AsyncRelayCommand(ActivateAsync, () => !_activating && _email.Trim().Length > 0 && _licenseKey.Trim().Length > 0) { Error = ShowError };
        // Status can change outside this command's inputs, so Refresh re-raises CanExecuteChanged
        // for it.
        DeactivateCommand = new RelayCommand(Deactivate, () => _core.License.State.Status != LicenseStatus.Free);
        // Both links go through OpenTrusted, so a URL that fails Updater.IsTrustedUrl is silently
        // ignored.
        GetProCommand = new RelayCommand(() => OpenTrusted("https://tellario.example"));
        RenewCommand = new RelayCommand(() => OpenTrusted("https://tellario.example/renew.php"));

        ToggleAutostartCommand = new RelayCommand(ToggleAutostart);
        ToggleExplorerMenuCommand = new RelayCommand(ToggleExplorerMenu);
        ToggleAllUsersMenuCommand = new RelayCommand(ToggleAllUsersMenu);
        // The delegate reads the current value and stores its negation, then Refresh makes the
        // matching On and ButtonText properties re-read it.
        ToggleAutoQuarantineCommand = new RelayCommand(() => { _core.Settings.Update(d => d.AutoQuarantine = !d.AutoQuarantine); Refresh(); });
        ToggleMinimizeToTrayCommand = new RelayCommand(() => { _core.Settings.Update(d => d.MinimizeToTray = !d.MinimizeToTray); Refresh(); });

        AddFolderExclusionCommand = new RelayCommand(AddFolderExclusion);
        AddFileExclusionCommand = new RelayCommand(AddFileExclusions);
        // The SelectedExclusion setter raises CanExecuteChanged so this predicate is re-evaluated
        // on every selection change.
        RemoveExclusionCommand = new RelayCommand(RemoveExclusion, () => SelectedExclusion is not null);

        // Exceptions escaping the async command are shown as a message box with ex.Message.
        CheckSignaturesCommand = new AsyncRelayCommand(CheckSignaturesAsync, () => !_checkingUpdates) { Error = ShowError };
        CheckAppUpdateCommand = new AsyncRelayCommand(CheckAppUpdateAsync, () => !_checkingUpdates && !_downloading) { Error = ShowError };

        // Fills Exclusions and notifies every computed property so the page starts with current
        // values.
        Refresh();
    }

    private void ShowError(Exception ex) => _dialogs.ShowMessage("Tellario", ex.Message);

    public ObservableCollection<string> Exclusions { get; } = new();

    public string Email
    {
        get => _email;
        // Null is coerced to "" so the Trim in the Activate predicate never sees null, and any
        // real change re-evaluates that predicate.
        set { if (SetProperty(ref _email, value ?? "")) (ActivateCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged(); }
    }

    public string LicenseKey
    {
        get => _licenseKey;
        set { if (SetProperty(ref _licenseKey, value ?? "")) (ActivateCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged(); }
    }

    public string LicenseStatusText => _core.License.Describe();

    public string LicenseBannerText => _core.License.Banner();

    /// <summary>
    /// The banner is shown only when Banner() returns non-empty text.
    /// </summary>
    public bool HasLicenseBanner => LicenseBannerText.Length > 0;

    public bool IsPro => _core.License.IsPro();

    public string ActivationMessage { get => _activationMessage; private set => SetProperty(ref _activationMessage, value); }

    public ICommand ActivateCommand { get; }

    public ICommand DeactivateCommand { get; }

    public ICommand GetProCommand { get; }

    public ICommand RenewCommand { get; }

    private async Task ActivateAsync()
    {
        // Setting the flag and raising CanExecuteChanged before the first await disables the
        // button, so a second click cannot start a concurrent activation.
        _activating = true;
        (ActivateCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        ActivationMessage = "Checking your license...";
        try
        {
            // The raw Email and LicenseKey are sent as typed; only the saved email is trimmed.
            // ConfigureAwait(true) resumes on the captured context so the property setters below
            // run there.
            ActivationResult result = await _core.License.ActivateAsync(Email, LicenseKey).ConfigureAwait(true);
            ActivationMessage = result.Message;
            if (result.Success)
            {
                string email = Email.Trim();
                _core.Settings.Update(d => d.LicenseEmail = email);
                // Clearing the key also raises CanExecuteChanged, disabling Activate until a new
                // key is typed; on failure the key is kept so it can be corrected.
                LicenseKey = "";
            }
        }
        finally
        {
            // Runs even if ActivateAsync throws; the exception then reaches ShowError through the
            // command.
            _activating = false;
            (ActivateCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
            Refresh();
        }
    }

    private void Deactivate()
    {
        // Declining leaves the license and the message untouched.
        if (!_dialogs.Confirm("Deactivate Pro", "Go back to the Free plan on this PC? Real-time protection and Full Scan will stop working."))
        {
            return;
        }
        _core.License.Deactivate();
        ActivationMessage = "Back on the Free plan.";
        Refresh();
    }

    private void OpenTrusted(string url)
    {
        // Only ever open a host on the updater's allow-list.
        if (Updater.IsTrustedUrl(url))
        {
            _app.OpenUrl(url);
        }
    }
    /// <summary>
    /// These properties query the shell or settings on every read, so the values come from the
    /// Refresh notifications rather than any cache.
    /// </summary>
    public bool AutostartOn => _core.Shell.IsAutostartEnabled();

    public string AutostartButtonText => AutostartOn ? "Turn off" : "Turn on";

    public bool ExplorerMenuOn => _core.Shell.GetContextMenuState().User;

    public string ExplorerMenuStateText
    {
        get
        {
            ContextMenuState state = _core.Shell.GetContextMenuState();
            // Maps the two registration flags to a label; User=true with Machine=true falls
            // through to the discard arm.
            return (state.User, state.Machine) switch
            {
                (false, false) => "Off",
                (true, false) => "On for this user",
                (false, true) => "On for all users",
                _ => "On for this user and all users",
            };
        }
    }

    public string ExplorerMenuButtonText => ExplorerMenuOn ? "Turn off" : "Turn on";

    public bool ExplorerMenuAllUsersOn => _core.Shell.GetContextMenuState().Machine;

    public string AllUsersButtonText => ExplorerMenuAllUsersOn ? "Remove for all users" : "Add for all users";

    public bool AutoQuarantineOn => _core.Settings.AutoQuarantine;

    public string AutoQuarantineButtonText => AutoQuarantineOn ? "Turn off" : "Turn on";

    public bool MinimizeToTrayOn => _core.Settings.Get(d => d.MinimizeToTray);

    public string MinimizeToTrayButtonText => MinimizeToTrayOn ? "Turn off" : "Turn on";

    public ICommand ToggleAutostartCommand { get; }

    public ICommand ToggleExplorerMenuCommand { get; }

    public ICommand ToggleAllUsersMenuCommand { get; }

    public ICommand ToggleAutoQuarantineCommand { get; }

    public ICommand ToggleMinimizeToTrayCommand { get; }

    private void ToggleAutostart()
    {
        // Requests the opposite of the current state; a false return means the change was refused,
        // and Refresh runs either way so the page shows the state as it now reads.
        if (!_core.Shell.SetAutostart(!AutostartOn))
        {
            _dialogs.ShowMessage("Start with Windows", "Windows would not let Tellario change this setting.");
        }
        Refresh();
    }

    private void ToggleExplorerMenu()
    {
        if (!_core.Shell.SetContextMenu(!ExplorerMenuOn))
        {
            _dialogs.ShowMessage("Explorer menu", "Windows would not let Tellario change this setting.");
        }
        Refresh();
    }

    private void ToggleAllUsersMenu()
    {
        // The current machine-level state picks the direction: if it is on, the operation
        // unregisters.
        AppOperation operation = ExplorerMenuAllUsersOn ? AppOperation.UnregisterMenuAllUsers : AppOperation.RegisterMenuAllUsers;
        if (_app.IsAdministrator)
        {
            // When already elevated the operation runs in this process, and its result message is
            // shown whether it succeeded or not.
            OperationResult result = ElevatedOperations.Run(_core, new AppArguments(false, Array.Empty<string>(), operation, ""), () => true);
            _dialogs.ShowMessage("Explorer menu", result.Message);
        }
        else
        {
            if (!_dialogs.Confirm("Administrator rights needed", "The Explorer menu for all users can only be changed with administrator rights. Open an elevated copy of Tellario to do it now?"))
            {
                return;
            }
            // Without elevation an elevated copy is started with the command-line verb matching
            // the operation; a false return from RelaunchElevated is reported as a cancelled
            // elevation.
            string verb = operation == AppOperation.RegisterMenuAllUsers ? "--register-menu-all" : "--unregister-menu-all";
            if (!_app.RelaunchElevated(verb))
            {
                _dialogs.ShowMessage("Tellario", "The elevation was cancelled. Nothing was changed.");
            }
        }
        Refresh();
    }

    public bool HasExclusions => Exclusions.Count > 0;

    public string? SelectedExclusion
    {
        get => _selectedExclusion;
        set { if (SetProperty(ref _selectedExclusion, value)) (RemoveExclusionCommand as RelayCommand)?.RaiseCanExecuteChanged(); }
    }

    public ICommand AddFolderExclusionCommand { get; }

    public ICommand AddFileExclusionCommand { get; }

    public ICommand RemoveExclusionCommand { get; }

    private void AddFolderExclusion()
    {
        string? folder = _dialogs.PickFolder();
        // A cancelled picker yields null or empty and adds nothing, but Refresh still runs.
        if (!string.IsNullOrEmpty(folder))
        {
            _core.Policy.AddExclusion(folder);
        }
        Refresh();
    }

    private void AddFileExclusions()
    {
        // Each picked file becomes its own exclusion; an empty selection only refreshes.
        foreach (string file in _dialogs.PickFiles())
        {
            _core.Policy.AddExclusion(file);
        }
        Refresh();
    }

    private void RemoveExclusion()
    {
        if (SelectedExclusion is not null)
        {
            _core.Policy.RemoveExclusion(SelectedExclusion);
        }
        // Clearing the selection disables the Remove command through the setter.
        SelectedExclusion = null;
        Refresh();
    }
    public string SignaturesInfoText
    {
        get
        {
            Signatures.SignatureDatabase db = _core.Engine.Signatures.Current;
            int? age = _core.Engine.SignatureAgeDays();
            string last = _core.Updater.LastSignatureCheck.Length > 0 ? _core.Updater.LastSignatureCheck : "never";
            // If SignatureAgeDays returns null the age part is left out, and an empty
            // LastSignatureCheck is shown as "never".
            return Format.Number(db.Count) + " known threats - version " + db.Version + (age is null ? "" : $" ({age} day(s) old)") + " - last checked: " + last;
        }
    }

    public string UpdateMessage { get => _updateMessage; private set => SetProperty(ref _updateMessage, value); }

    public bool IsDownloading { get => _downloading; private set => SetProperty(ref _downloading, value); }

    public double DownloadProgress { get => _downloadProgress; private set => SetProperty(ref _downloadProgress, value); }

    public ICommand CheckSignaturesCommand { get; }

    public ICommand CheckAppUpdateCommand { get; }

    private void RaiseUpdateCommands()
    {
        (CheckSignaturesCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (CheckAppUpdateCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
    }

    private async Task CheckSignaturesAsync()
    {
        _checkingUpdates = true;
        RaiseUpdateCommands();
        UpdateMessage = "Checking for new signatures...";
        try
        {
            UpdateResult result = await _core.Updater.CheckSignaturesAsync(true).ConfigureAwait(true);
            UpdateMessage = result.Message;
        }
        finally
        {
            _checkingUpdates = false;
            RaiseUpdateCommands();
            // Refresh lets SignaturesInfoText re-read the new count, version and last-check time.
            Refresh();
        }
    }

    private async Task CheckAppUpdateAsync()
    {
        _checkingUpdates = true;
        RaiseUpdateCommands();
        UpdateMessage = "Checking for a new version...";
        try
        {
            UpdateResult result = await _core.Updater.CheckAppUpdateAsync(true).ConfigureAwait(true);
            UpdateMessage = result.Message;
            // Only an Available outcome that carries App info goes on; the early return still runs
            // the finally block, so the flag is always cleared.
            if (result.Outcome != UpdateOutcome.Available || result.App is null)
            {
                return;
            }
            AppUpdateInfo info = result.App;
            // The notes block, preceded by a blank line, appears only when ReleaseNotes is
            // non-empty.
            string notes = info.ReleaseNotes.Length > 0 ? Environment.NewLine + Environment.NewLine + info.ReleaseNotes : "";
            if (!_dialogs.Confirm("Update to " + info.Version, $"Version {info.Version} is available.{notes}{Environment.NewLine}{Environment.NewLine}Download and install it now? Tellario will close and start again."))
            {
                return;
            }
            // Awaited inside the try, so _checkingUpdates stays true through the whole download,
            // keeping both update commands disabled alongside IsDownloading.
            await InstallAsync(info).ConfigureAwait(true);
        }
        finally
        {
            _checkingUpdates = false;
            RaiseUpdateCommands();
        }
    }

    private async Task InstallAsync(AppUpdateInfo info)
    {
        IsDownloading = true;
        // Reset so a bar from an earlier attempt does not show.
        DownloadProgress = 0;
        RaiseUpdateCommands();
        UpdateMessage = "Downloading the update...";
        try
        {
            string installer = await _core.Updater.DownloadInstallerAsync(info, new ProgressSink(this)).ConfigureAwait(true);
            UpdateMessage = "The download is verified. Starting the installer...";
            // The installer is started before Shutdown is requested.
            _app.LaunchInstaller(installer);
            _app.Shutdown();
        }
        catch (UpdateException ex)
        {
            // Only UpdateException is shown here; other exceptions pass up through
            // CheckAppUpdateAsync to the command's Error handler.
            UpdateMessage = ex.Message;
        }
        finally
        {
            IsDownloading = false;
            RaiseUpdateCommands();
        }
    }

    private sealed class ProgressSink : IProgress<double>
    {
        private readonly SettingsViewModel _owner;
        public ProgressSink(SettingsViewModel owner) => _owner = owner;
        /// <summary>
        /// Report may be called off the UI thread, so the update is posted through the dispatcher;
        /// a fraction of 0.42 becomes 42 and 1.3 is clamped to 100.
        /// </summary>
        public void Report(double value) => _owner._ui.Post(() => _owner.DownloadProgress = Math.Clamp(value * 100, 0, 100));
    }

    public string VersionText => "Tellario " + AppVersion.Current;

    public string DataFolderText => _core.Paths.DataDir;

    /// <summary>
    /// Rebuilds Exclusions from Policy.UserExclusions, then notifies each computed property, since
    /// none of them raises PropertyChanged on its own.
    /// </summary>
    public override void Refresh()
    {
        Exclusions.Clear();
        foreach (string path in _core.Policy.UserExclusions)
        {
            Exclusions.Add(path);
        }
        // A selection whose path is no longer listed is dropped, so Remove cannot act on a stale
        // entry.
        if (SelectedExclusion is not null && !Exclusions.Contains(SelectedExclusion))
        {
            SelectedExclusion = null;
        }
        // Any new computed property must be added to this list, or its binding will not update
        // after a command runs.
        foreach (string name in new[]
        {
            nameof(LicenseStatusText), nameof(LicenseBannerText), nameof(HasLicenseBanner), nameof(IsPro),
            nameof(AutostartOn), nameof(AutostartButtonText), nameof(ExplorerMenuOn), nameof(ExplorerMenuStateText),
            nameof(ExplorerMenuButtonText), nameof(ExplorerMenuAllUsersOn), nameof(AllUsersButtonText),
            nameof(AutoQuarantineOn), nameof(AutoQuarantineButtonText), nameof(MinimizeToTrayOn), nameof(MinimizeToTrayButtonText),
            nameof(HasExclusions), nameof(SignaturesInfoText),
        })
        {
            OnPropertyChanged(name);
        }
        (DeactivateCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }
}
