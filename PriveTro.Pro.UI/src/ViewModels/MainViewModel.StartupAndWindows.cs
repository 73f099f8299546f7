/*
 * Wires up the main window's view model when it is built, then handles its safety, connection and
 * window state. The constructor gets the shared services and applies saved config to them. It
 * hands one license object to the services that need it and registers input providers for routing.
 * It sets up language and power limits, subscribes to input events and starts three loops: a
 * 5-second usage timer, a background UI update task and a 500 ms dispatcher timer. Status setters
 * can be called from any thread; they queue property writes to the UI dispatcher when needed.
 * Commands open single-instance tool windows, run license activation, and run the calibration
 * wizard with live input paused.
 */
using CommunityToolkit.Mvvm.Input;
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.IO.Ports;
using System.Globalization;
using System.Windows.Threading;
using PriveTro.Pro.Core.Models;
using PriveTro.Pro.Core.Services;
using PriveTro.Pro.Core.Services.Telemetry;
using PriveTro.Pro.Core.Services.Routing;
using PriveTro.Pro.UI.Services;
using PriveTro.Pro.UI.Views;
using System.Linq;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace PriveTro.Pro.UI.ViewModels;

public partial class MainViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    /// <summary>
    /// Order matters here: IsPro and IsTrueFeelUnlocked are set before the usage timer ticks,
    /// before the bridge starts and before the power clamp that reads them.
    /// </summary>
    public MainViewModel(LocalizationService localizationService)
    {
        _localizationService = localizationService;
        // Prefers the informational version and falls back to the assembly version, then to an
        // empty string; the split drops build metadata, so "2.3.0+build5" becomes "2.3.0".
        AppVersion = (System.Reflection.Assembly.GetExecutingAssembly().GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion
                      ?? System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString()
                      ?? "").Split('+')[0];

        _configService = App.GetService<ConfigService>();
        _config = _configService.Config;
        // Captured before anything else runs so ShowWhatsNewIfUpdated can tell an upgrading user
        // (notice already accepted) from a fresh install.
        _hadPriorUseAtStartup = _config.LegalNoticeAccepted;
        _elrs = App.GetService<ElrsService>();
        _elrs.SetDirectUsbMode(_config.ElrsDirectUsbMode);
        ApplyElrsBaud();
        _input = App.GetService<DirectInputService>();
        _input.SetMozaFfbInvert(_config.MozaFfbInvert);
        _physics = App.GetService<PhysicsService>();
        // One license object is shared by physics, _elrs, VTX provisioning, the demo limiter and
        // the usage monitor, so they all see the same Pro state.
        _license = new LicenseService(_config, _configService);
        _physics.SetLicenseState(_license);
        _elrs.SetLicenseState(_license);
        _vtxProvisioning.SetLicenseState(_license);
        _trueFeelLicense = new TrueFeelLicenseService(_config, _configService);
        _commercialLicense = new CommercialLicenseService();
        // The limiter gets the Save delegate, not the service, so it can persist its own state
        // through the same config instance.
        _demoLimiter = new DemoLimiterService(_config, _configService.Save, _license);
        _inputReading = App.GetService<InputReadingService>();
        _connectionStatusService = App.GetService<ConnectionStatusService>();
        // These two services are optional: if resolving one throws, the field stays null and any
        // later use must check for null.
        try { _videoLink = App.GetService<VideoLinkStatusService>(); }
        catch { _videoLink = null; }
        try { _telemetry = App.GetService<TelemetryReceiverService>(); }
        catch { _telemetry = null; }

        // Providers must be registered before the routing engine is built from the registry; the
        // template layout is then created, listed and the active template applied.
        _inputRegistry.Register(new DirectInputProvider(_input));
        _inputRegistry.Register(new KeyboardProvider());
        _routingEngine = new RoutingEngine(_inputRegistry);
        _routingStore.EnsureLayout();
        RefreshRoutingTemplates();
        ApplyActiveRoutingTemplate();

        // Update license status and demo mode before refreshing the UI
        IsPro = _license.IsProVersion;
        IsTrueFeelUnlocked = _trueFeelLicense.IsTrueFeelUnlocked;
        _demoLimiter.LoadStateFromConfig();

        // Commercial status is passed as a lambda, so the monitor reads the current value on each
        // check instead of a snapshot.
        _usageMonitor = new UsageMonitorService(_config, _configService.Save, _license, () => _commercialLicense.IsCommercialActive);
        _usageMonitor.WarningRequested += OnUsageWarningRequested;
        RefreshCommercialLicenseState();
        // Re-render the "expires on …" line whenever the periodic verification pass refreshes the
        // cached expiry — otherwise a long-open window keeps the activation-time timestamp forever.
        _commercialLicense.ExpiryRefreshed += () => Application.Current?.Dispatcher?.BeginInvoke(
            new Action(RefreshCommercialLicenseState));

        // Each tick is 5 s, so the tick counter also serves as a coarse clock for usage reporting.
        _usageTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        ElrsPhrase = _elrsPairing.GeneratePhrase();
        StartWifiSsidWatch();
        RefreshVtxPorts();
        _usageTimer.Tick += (s, e) =>
        {
            // Polled every tick as well as on ExpiryRefreshed, so an activation-state change
            // reaches the bound properties within about 5 s.
            if (_commercialLicense.IsCommercialActive != IsCommercialActive)
            {
                RefreshCommercialLicenseState();
            }

            _usageMonitor.Tick();
            _usageReportCounter++;
            if (IsPro)
            {
                // Shortly after startup, then refresh status every ~30 min.
                if (_usageReportCounter == 2 || _usageReportCounter % 360 == 0)
                {
                    // Counter value 2 is about 10 s after start; every 360th tick is 360 × 5 s =
                    // 1800 s, the 30-minute refresh. The call is not awaited.
                    _usageMonitor.ReportAsync(_license.CurrentLicenseKey, _license.CurrentMachineId, 0, AppVersion);
                }
            }

            // Reset the idle baseline while NOT connected so reconnecting always starts a fresh idle period.
            if (!IsConnected)
            {
                // Returning here skips the idle check entirely while disconnected.
                _lastInputActivityUtc = DateTime.UtcNow;
                return;
            }

            if (_config.AutoDisconnectIdleEnabled)
            {
                // For example, with AutoDisconnectIdleMinutes = 10 and the last input 10.2 minutes
                // ago, the baseline is reset first and ToggleConnection is called; the reset makes
                // the following ticks measure a new idle period instead of firing again at once.
                var idleMinutes = (DateTime.UtcNow - _lastInputActivityUtc).TotalMinutes;
                if (idleMinutes >= _config.AutoDisconnectIdleMinutes)
                {
                    _lastInputActivityUtc = DateTime.UtcNow;
                    ToggleConnection();
                }
            }
        };
        _usageTimer.Start();
        // Depends on IsTrueFeelUnlocked, set above; if the feature is locked nothing starts.
        EnsureTrueFeelBridgeStarted();

        // Pre-fill VTXHub video key from a previous EXE fingerprint scan
        PrefillVideoKeyFromExe();

        // Setup Localization — use the saved preference when set; otherwise the OS culture.
        // An unknown saved value falls back to the first supported culture.
        foreach (var culture in LocalizationService.SupportedCultures)
            AvailableLanguages.Add(culture);

        // A saved name that matches no supported culture gives null and falls back to the first
        // entry; with no saved name the OS UI culture is used as is, without checking it against
        // the list.
        var savedLanguage = !string.IsNullOrEmpty(_config.Language)
            ? LocalizationService.SupportedCultures.FirstOrDefault(c => c.Name == _config.Language)
            : CultureInfo.CurrentUICulture;
        SelectedLanguage = savedLanguage ?? LocalizationService.SupportedCultures[0];

        // The culture is set before the title is built so the title uses the chosen language.
        _localizationService.SetCulture(SelectedLanguage);
        WindowTitle = _localizationService["MainWindow_Title"] + "  v" + AppVersion;

        // UI refresh when language changes
        _localizationService.CultureChanged += (culture) =>
        {
            // Invoke blocks the raising thread until the UI has raised the change and rebuilt the
            // title.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                // Raises a change for the name LocalizationService so bindings through that
                // property re-read their localized strings.
                OnPropertyChanged(nameof(LocalizationService));
                WindowTitle = _localizationService["MainWindow_Title"] + "  v" + AppVersion;
                return;
            });
        };

        // Free users are capped at 20 %; clamp any higher saved value.
        if (!IsPro && _config.CurrentInputProfile.MaxPowerPercentage > 20)
        {
            // Saved at once so the clamped value persists even if nothing else saves the config
            // this session.
            _config.CurrentInputProfile.MaxPowerPercentage = 20;
            _configService.Save();
        }

        // Display current limit
        var maxPower = _config.CurrentInputProfile.MaxPowerPercentage;
        // A 20 % limit shows as "20%".
        CurrentPowerMode = maxPower + "%";
        _useImperialUnits = _config.UseImperialUnits;
        RefreshBuggyProfiles();
        CurrentBuggyProfileName = _config.CurrentBuggyProfile.Name;

        // Setup reading events
        _inputReading.InputsUpdated += OnInputsUpdated;
        _inputReading.InputHealthChanged += OnInputHealthChanged;
        // IsConnected is read when each shift press fires, not when the handler is attached.
        _inputReading.ShiftUpPressed += () => _physics.ShiftUp(IsConnected);
        _inputReading.ShiftDownPressed += () => _physics.ShiftDown(IsConnected);
        // Starts from the Disconnected state; the dedupe check in SetSafetyState compares against
        // this.
        SetSafetyState(SafetyState.Disconnected, "DISCONNECTED");

        // Each device step has its own catch, so a failure in one is logged and does not stop the
        // other or the input reading that follows.
        try { RefreshPorts(); }  // May throw if no COM ports
        catch (Exception ex) { LogService.LogError("Error refreshing COM ports", ex); }
        
        try { InitializeDevices(); }
        catch (Exception ex) { LogService.LogError("Error initializing DirectInput devices", ex); }
        
        _inputReading.StartReading();

        
        // Start UI update loop (High Performance)
        _uiUpdateCts = new System.Threading.CancellationTokenSource();
        // The loop runs on the thread pool; the token source is kept in a field so the loop can be
        // cancelled later.
        System.Threading.Tasks.Task.Run(() => UiUpdateLoop(_uiUpdateCts.Token));

        // The SimHub source and video receiver lines refresh twice a second on the UI thread.
        _uiTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        // Runs on the UI thread, unlike the pool-based loop above.
        _uiTimer.Tick += UiTimer_Tick;
        _uiTimer.Start();
    }

    /// <summary>
    /// Skips only when both the state and the displayed text are unchanged. The field and the
    /// status service update on the caller's thread at once, while the bound SafetyStatus may lag
    /// until the queued Background write runs.
    /// </summary>
    private void SetSafetyState(SafetyState state, string statusText)
    {
        if (_safetyState == state && SafetyStatus == statusText)
        {
            return;
        }

        _safetyState = state;
        _connectionStatusService.SafetyStatus = statusText;
        // With no current Application the comparison is not true and the queued write is skipped,
        // so only the field and the service change.
        if (System.Windows.Application.Current?.Dispatcher.CheckAccess() == true)
        {
            SafetyStatus = statusText;
        }
        else
        {
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Background,
                new Action(() => SafetyStatus = statusText));
        }
    }

    /// <summary>
    /// The same marshalling pattern as SetSafetyState, applied to the demo throttle flag.
    /// </summary>
    private void SetDemoThrottleLimited(bool limited)
    {
        // The check compares against the bound property, which may not yet hold a value still
        // queued on the dispatcher.
        if (DemoThrottleLimited == limited)
        {
            return;
        }

        if (System.Windows.Application.Current?.Dispatcher.CheckAccess() == true)
        {
            DemoThrottleLimited = limited;
        }
        else
        {
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Background,
                new Action(() => DemoThrottleLimited = limited));
        }
    }

    /// <summary>
    /// Applies connection state on the UI thread, directly or by queueing. Reading wasConnected
    /// before the write means the overlay opens only on a false-to-true change, and at most once
    /// per connection.
    /// </summary>
    private void UpdateConnectionState(bool connected, string statusText)
    {
        if (IsConnected == connected && ConnectionStatus == statusText)
        {
            return;
        }

        if (System.Windows.Application.Current?.Dispatcher.CheckAccess() == true)
        {
            var wasConnected = IsConnected;
            IsConnected = connected;
            _connectionStatusService.IsConnected = connected;
            _usageMonitor?.SetConnected(connected);
            ConnectionStatus = statusText;
            if (!connected)
            {
                // Clearing the flag on disconnect lets the next connection open the overlay again.
                _overlayAutoOpenedForCurrentConnection = false;
                return;
            }

            if (!wasConnected && !_overlayAutoOpenedForCurrentConnection)
            {
                _overlayAutoOpenedForCurrentConnection = true;
                EnsureBuggyOverlayVisible();
            }
            return;
        }

        // On the queued path, wasConnected is read when the action runs, not when this method was
        // called.
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Background,
            new Action(() =>
            {
                var wasConnected = IsConnected;
                IsConnected = connected;
                _connectionStatusService.IsConnected = connected;
                _usageMonitor?.SetConnected(connected);
                ConnectionStatus = statusText;
                if (!connected)
                {
                    _overlayAutoOpenedForCurrentConnection = false;
                    return;
                }

                if (!wasConnected && !_overlayAutoOpenedForCurrentConnection)
                {
                    _overlayAutoOpenedForCurrentConnection = true;
                    EnsureBuggyOverlayVisible();
                }
            }));
    }

    /// <summary>
    /// Ignored while sending is off. Lost propulsion input always forces failsafe; healthy input
    /// returns to Live only if the link is up, otherwise the current state stays.
    /// </summary>
    private void OnInputHealthChanged()
    {
        if (!_sendToComEnabled)
        {
            return;
        }

        if (!_inputReading.IsPropulsionInputHealthy)
        {
            SetSafetyState(SafetyState.PropulsionFailsafe, "FAILSAFE - PROPULSION INPUT LOST");
        }
        else if (_elrs.IsConnected)
        {
            SetSafetyState(SafetyState.Live, "LIVE");
        }
    }

    public void SetWindowFocusState(bool hasFocus)
    {
        if (IsWindowFocused == hasFocus)
        {
            return;
        }

        IsWindowFocused = hasFocus;
        // Unfocused means background mode; per the log line, control loops keep running.
        _inputReading.SetBackgroundMode(!hasFocus);
        if (!hasFocus)
        {
            LogService.LogInfo("Main window lost focus. Control loops continue in background mode.");
        }
    }

    public void SetInputWindowHandle(IntPtr windowHandle)
    {
        // A zero handle is ignored, so devices are not re-initialized without a real window.
        if (windowHandle == IntPtr.Zero)
        {
            return;
        }

        _input.SetCooperativeWindowHandle(windowHandle);
        // Devices are re-initialized so they pick up the new cooperative window handle.
        InitializeDevices();
    }

    /// <summary>
    /// Throttled by ElrsReconnectIntervalMs. The timestamp is updated before connecting, so failed
    /// attempts are throttled too. The port chosen in the UI wins over the saved config port, and
    /// with neither set nothing is tried.
    /// </summary>
    private void TryAutoReconnectElrs()
    {
        if ((DateTime.UtcNow - _lastElrsReconnectAttemptUtc).TotalMilliseconds < ElrsReconnectIntervalMs)
        {
            return;
        }
        _lastElrsReconnectAttemptUtc = DateTime.UtcNow;

        var port = !string.IsNullOrEmpty(SelectedComPort)
            ? SelectedComPort
            : _config.ComPort;

        if (string.IsNullOrEmpty(port))
        {
            return;
        }

        try
        {
            _elrs.Connect(port);
            // Reached only if Connect did not throw; the safety state then depends on current
            // propulsion input health.
            UpdateConnectionState(true, "CONNECTED - LIVE");
            SetSafetyState(
                _inputReading.IsPropulsionInputHealthy ? SafetyState.Live : SafetyState.PropulsionFailsafe,
                _inputReading.IsPropulsionInputHealthy ? "LIVE" : "FAILSAFE - PROPULSION INPUT LOST");
        }
        catch
        {
            // Any exception from Connect puts both safety and connection status into the
            // recovering state until a later attempt succeeds.
            SetSafetyState(SafetyState.LinkRecovering, "RECOVERING LINK");
            UpdateConnectionState(false, "RECOVERING LINK");
        }
    }

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void OpenSimHubDebug()
    {
        // Blocked while connected; the user must disconnect before opening this window.
        if (IsConnected)
        {
            MessageBox.Show(_localizationService["SimHubDebug_DisconnectFirstMessage"], _localizationService["SimHubDebug_Title"], MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            // Single instance: an open window is restored if minimized and brought forward instead
            // of creating a second one.
            if (_simHubDebugWindow is not null)
            {
                if (_simHubDebugWindow.WindowState == WindowState.Minimized)
                {
                    _simHubDebugWindow.WindowState = WindowState.Normal;
                }

                _simHubDebugWindow.Activate();
                _simHubDebugWindow.Focus();
                return;
            }

            // A new view model is built for each new window, with the shared physics, config and
            // localization services.
            var vm = new SimHubDebugViewModel(_physics, _config, _configService, _localizationService);
            var window = new SimHubDebugWindow(vm);
            if (Application.Current?.MainWindow is not null)
            {
                window.Owner = Application.Current.MainWindow;
            }
            // Clearing the field on close lets the next call create a fresh window.
            window.Closed += (_, _) => _simHubDebugWindow = null;
            _simHubDebugWindow = window;
            window.Show();
        }
        catch (Exception ex)
        {
            LogService.LogError("Failed to open SimHub Debug window", ex);
        }
    }

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void OpenTrueFeelDebug()
    {
        if (!IsTrueFeelUnlocked)
        {
            // While locked, the user is offered the product page instead; OK opens it and Cancel
            // does nothing.
            if (MessageBox.Show(
                    _localizationService["TrueFeelLockedMessage"],
                    _localizationService["TrueFeelLockedTitle"],
                    MessageBoxButton.OKCancel,
                    MessageBoxImage.Information) == MessageBoxResult.OK)
            {
               try
                {
                    // UseShellExecute is needed on .NET Core for a URL to open in the default
                    // browser.
                    Process.Start(new ProcessStartInfo("https://shop.example/product/privetro-pro-truefeel/") { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    LogService.LogError("Failed to open TrueFeel product page", ex);
                }
            }

            return;
        }

        try
        {
            if (_trueFeelDebugWindow is not null)
            {
                if (_trueFeelDebugWindow.WindowState == WindowState.Minimized)
                {
                    _trueFeelDebugWindow.WindowState = WindowState.Normal;
                }

                _trueFeelDebugWindow.Activate();
                _trueFeelDebugWindow.Focus();
                return;
            }

            // Here the view model comes from the service container rather than being built
            // directly.
            var vm = App.GetService<TrueFeelDebugViewModel>();
            var window = new TrueFeelDebugWindow(vm);
            if (Application.Current?.MainWindow is not null)
            {
                window.Owner = Application.Current.MainWindow;
            }
            window.Closed += (_, _) => _trueFeelDebugWindow = null;
            _trueFeelDebugWindow = window;
            window.Show();
        }
        catch (Exception ex)
        {
            LogService.LogError("Failed to open TrueFeel Debug window", ex);
        }
    }

    private void EnsureTrueFeelBridgeStarted()
    {
        if (!IsTrueFeelUnlocked)
        {
            return;
        }

        try
        {
            // The bridge is resolved only once and then reused, but Start is called on every call
            // of this method.
            _trueFeelBridge ??= App.GetService<TrueFeelSimHubBridge>();
            _trueFeelBridge.Start();
        }
        catch (Exception ex)
        {
            LogService.LogError("Failed to start TrueFeel SimHub bridge", ex);
        }
    }

    [RelayCommand]
    private void OpenTelemetryHud()
    {
        if (!IsTrueFeelUnlocked)
        {
            ShowTrueFeelLockedAndOfferPage();
            return;
        }

        try
        {
            // Unlike the monitor window, the HUD gets no owner and is only activated if already
            // open, with no restore from minimized.
            if (_telemetryHudWindow is not null)
            {
                _telemetryHudWindow.Activate();
                return;
            }

            var vm = App.GetService<TelemetryMonitorViewModel>();
            var window = new TelemetryHudWindow(vm);
            window.Closed += (_, _) => _telemetryHudWindow = null;
            _telemetryHudWindow = window;
            window.Show();
        }
        catch (Exception ex)
        {
            LogService.LogError("Failed to open Telemetry HUD window", ex);
        }
    }

    /// <summary>
    /// Shows the locked prompt and opens the product page only when the user clicks OK.
    /// </summary>
    private void ShowTrueFeelLockedAndOfferPage()
    {
        // Same prompt and product page as OpenTrueFeelDebug.
        if (MessageBox.Show(
                _localizationService["TrueFeelLockedMessage"],
                _localizationService["TrueFeelLockedTitle"],
                MessageBoxButton.OKCancel,
                MessageBoxImage.Information) != MessageBoxResult.OK)
        {
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo("https://shop.example/product/privetro-pro-truefeel/") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            LogService.LogError("Failed to open TrueFeel product page", ex);
        }
    }

    [RelayCommand]
    private void OpenTelemetryMonitor()
    {
        if (!IsTrueFeelUnlocked)
        {
            ShowTrueFeelLockedAndOfferPage();
            return;
        }

        try
        {
            if (_telemetryMonitorWindow is not null)
            {
                if (_telemetryMonitorWindow.WindowState == WindowState.Minimized)
                {
                    _telemetryMonitorWindow.WindowState = WindowState.Normal;
                }

                _telemetryMonitorWindow.Activate();
                _telemetryMonitorWindow.Focus();
                return;
            }

            // The HUD and this monitor both resolve TelemetryMonitorViewModel from the container.
            var vm = App.GetService<TelemetryMonitorViewModel>();
            var window = new TelemetryMonitorWindow(vm);
            if (Application.Current?.MainWindow is not null)
            {
                window.Owner = Application.Current.MainWindow;
            }
            window.Closed += (_, _) => _telemetryMonitorWindow = null;
            _telemetryMonitorWindow = window;
            window.Show();
        }
        catch (Exception ex)
        {
            LogService.LogError("Failed to open Telemetry Monitor window", ex);
        }
    }

    /// <summary>
    /// Maps license state to one status line: active with expiry date, active without expiry,
    /// expired with date, or empty. The date is shown in the user's local time and short format for
    /// the current UI culture.
    /// </summary>
    private void RefreshCommercialLicenseState()
    {
        var wasActive = _commercialLicense.IsCommercialActive;
        IsCommercialActive = wasActive;
        IsCommercialExpired = _commercialLicense.IsExpired;
        // Empty when there is no expiry, so the expired message then gets no date.
        var date = _commercialLicense.ExpiresUtc?.ToLocalTime().ToString("d", _localizationService.CurrentCulture) ?? string.Empty;

        if (wasActive)
        {
            CommercialStatusText = _commercialLicense.ExpiresUtc.HasValue
                ? _localizationService["CommercialActiveUntil", date]
                : _localizationService["CommercialActiveNoExpiry"];
        }
        else if (IsCommercialExpired)
        {
            CommercialStatusText = _localizationService["CommercialExpiredMessage", date];
        }
        else
        {
            CommercialStatusText = string.Empty;
        }
    }

    /// <summary>
    /// Shows release notes after an update of the installed app. The last-seen version is recorded
    /// first, so a later failure never shows the same notes twice. Notes come from an embedded JSON
    /// map from version to culture to text. Versions without text for the culture are skipped, and
    /// each shown block is the version line followed by its text.
    /// </summary>
    public void ShowWhatsNewIfUpdated()
    {
        try
        {
            var installed = UpdateService.IsInstalledApp();
            var currentVersion = AppVersion;
            var lastSeen = WhatsNew.ReadLastSeen();
            LogService.LogInfo($"What's new: installed={installed}, last seen '{lastSeen ?? "(none)"}', current '{currentVersion}'.");

            // For example, "2.3.0" parses and continues; a non-installed run or a version that
            // does not parse returns before anything is recorded.
            if (!installed || !Version.TryParse(currentVersion, out _))
            {
                return;   // dev build or unparseable version — no tracking, no popup
            }

            // Always record the new version before deciding what to show.
            WhatsNew.WriteLastSeen(currentVersion);

            using var stream = typeof(MainViewModel).Assembly.GetManifestResourceStream("PriveTro.WhatsNew.json");
            if (stream is null) return;
            using var reader = new StreamReader(stream);
            var allNotes = JsonConvert.DeserializeObject<System.Collections.Generic.Dictionary<string,
                System.Collections.Generic.Dictionary<string, string>>>(reader.ReadToEnd());
            if (allNotes is null) return;

            // WhatsNew decides which versions lie between the last-seen and current versions.
            var versionsToShow = WhatsNew.VersionsToShow(allNotes.Keys, lastSeen, currentVersion);
            // Upgraders from a build that predates version tracking have no record: show the current
            // version's notes. Fresh installs (no prior use) stay quiet.
            if (lastSeen is null && _hadPriorUseAtStartup && allNotes.ContainsKey(currentVersion))
            {
                versionsToShow = new[] { currentVersion };
            }
            LogService.LogInfo($"What's new: {versionsToShow.Count} version(s) to show.");
            if (versionsToShow.Count == 0) return;

            var culture = _localizationService.CurrentCulture.Name;
            var sb = new StringBuilder();
            foreach (var v in versionsToShow)
            {
                var text = WhatsNew.PickText(allNotes[v], culture);
                if (string.IsNullOrWhiteSpace(text)) continue;
                if (sb.Length > 0) sb.AppendLine();
                sb.AppendLine(v);
                sb.AppendLine(text);
            }
            if (sb.Length == 0) return;

            System.Windows.MessageBox.Show(
                sb.ToString().TrimEnd(),
                _localizationService["WhatsNewTitle", currentVersion],
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            LogService.LogError("What's new popup failed (non-fatal)", ex);
        }
    }

    public void ShowCommercialRenewalReminderIfDue()
    {
        try
        {
            // Only for Pro users who hold a commercial license, and only while disconnected.
            if (!IsPro || !_commercialLicense.HasLicense || IsConnected) return;
            var expires = _commercialLicense.ExpiresUtc;
            if (expires is null) return;

            var now = DateTime.UtcNow;
            var daysLeft = (expires.Value - now).TotalDays;
            // The reminder window runs from 7 days before expiry to 30 days after: 8.0 days left
            // or 31 days past returns quietly.
            if (daysLeft > 7 || daysLeft < -30) return;

            var date = expires.Value.ToLocalTime().ToString("d", _localizationService.CurrentCulture);
            // Remaining days round up: 2.3 days left shows 3, and 0.2 shows 1. At zero or below,
            // the expired wording is used.
            var message = daysLeft > 0
                ? _localizationService["CommercialRenewSoonMessage", Math.Max(1, (int)Math.Ceiling(daysLeft)), date]
                : _localizationService["CommercialRenewExpiredMessage", date];
            var result = System.Windows.MessageBox.Show(
                message,
                _localizationService["CommercialRenewTitle"],
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Information);
            if (result == System.Windows.MessageBoxResult.Yes)
            {
                // Opens only on Yes; any failure is caught below and logged as non-fatal.
                Process.Start(new ProcessStartInfo(CommercialRenewalUrl) { UseShellExecute = true });
            }
        }
        catch (Exception ex)
        {
            LogService.LogError("Commercial renewal reminder failed (non-fatal)", ex);
        }
    }

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private async Task ActivateCommercialLicense(string? key)
    {
        // A blank key is rejected before any network call.
        if (string.IsNullOrWhiteSpace(key))
        {
            MessageBox.Show(_localizationService["LicenseEnterKeyMessage"], _localizationService["LicenseErrorTitle"], MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var success = await _commercialLicense.ActivateAsync(key);
        // The state is refreshed before the success box so it shows the updated
        // CommercialStatusText.
        RefreshCommercialLicenseState();
        if (success)
        {
            MessageBox.Show(CommercialStatusText, _localizationService["CommercialLicenseActivatedTitle"], MessageBoxButton.OK, MessageBoxImage.Information);
        }
        else if (_commercialLicense.LastActivationFailureWasProductMismatch)
        {
            MessageBox.Show(_localizationService["CommercialLicenseWrongProductMessage"], _localizationService["LicenseActivationFailedTitle"], MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        else if (_commercialLicense.LastActivationFailureWasOtherKeyActive)
        {
            MessageBox.Show(_localizationService["CommercialLicenseOtherKeyActive"], _localizationService["LicenseActivationFailedTitle"], MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        else if (_commercialLicense.LastActivationFailureWasMaxActivations)
        {
            MessageBox.Show(_localizationService["LicenseMaxActivationsMessage"], _localizationService["LicenseActivationFailedTitle"], MessageBoxButton.OK, MessageBoxImage.Information);
        }
        else if (MessageBox.Show(
                     _localizationService["LicenseActivationFailedMessage"] + Environment.NewLine + Environment.NewLine + _localizationService["LicenseFirewallHintMessage"],
                     _localizationService["LicenseActivationFailedTitle"],
                     MessageBoxButton.OKCancel,
                     MessageBoxImage.Error) == MessageBoxResult.OK)
        {
            OpenLogFile();
        }
    }

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private async Task DeactivateCommercialLicense()
    {
        var confirm = MessageBox.Show(
            _localizationService["LicenseDeactivateConfirmMessage"],
            _localizationService["LicenseDeactivateConfirmTitle"],
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        // Nothing is sent unless the user confirms with Yes.
        if (confirm != MessageBoxResult.Yes) return;

        var success = await _commercialLicense.DeactivateAsync();
        // The state is refreshed whether or not deactivation succeeded, so the UI matches what the
        // service now reports.
        RefreshCommercialLicenseState();
        if (success)
        {
            MessageBox.Show(_localizationService["LicenseDeactivatedMessage"], _localizationService["LicenseDeactivatedTitle"], MessageBoxButton.OK, MessageBoxImage.Information);
        }
        else
        {
            MessageBox.Show(_localizationService["LicenseDeactivateFailedMessage"] + Environment.NewLine + Environment.NewLine + _localizationService["LicenseFirewallHintMessage"], _localizationService["LicenseErrorTitle"], MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void OpenTrueFeelProductPage()
    {
        try
        {
            Process.Start(new ProcessStartInfo("https://shop.example/product/privetro-pro-truefeel/") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            LogService.LogError("Failed to open TrueFeel product page", ex);
        }
    }

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void OpenSettings()
    {
        var win = new Views.SettingsWindow();
        if (Application.Current?.MainWindow is not null)
        {
            win.Owner = Application.Current.MainWindow;
        }
        // The dialog binds to this view model, so edits change it directly; Save and device
        // re-init run only when the dialog returns true.
        win.DataContext = this;
        if (win.ShowDialog() == true)
        {
            _configService.Save();
            InitializeDevices();
        }
    }

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void OpenAutoCalibration()
    {
        // Calibration is refused while connected, the same rule as for profile changes.
        if (IsConnected)
        {
            MessageBox.Show(_localizationService["CannotChangeProfileWhileConnected"], _localizationService["SafetyWarningTitle"], MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The wizard learns the pedals' raw travel range, so park the stored output curves at
        // neutral across the whole wizard — captures always see raw travel.
        var curveSnapshot = CreateInputCurveSnapshot();
        ApplyNeutralInputCurves();

        // Pause the live input pipeline for the whole wizard.
        // Restart runs in a finally so an exception never leaves control stopped.
        _inputReading.StopReading();

        // Temporarily disable FFB while calibrating
        var steeringDeviceGuid = _config.CurrentInputProfile.SteeringAxis.DeviceGuid;
        // Force feedback is turned off for the steering device of the current profile.
        _input.DisableSteeringForceFeedback(steeringDeviceGuid);

        try
        {
            var vm = new AutoCalibrationViewModel(_input, _config, _configService, _localizationService);
            var win = new Views.AutoCalibrationView(vm);
            if (Application.Current?.MainWindow is not null)
            {
                win.Owner = Application.Current.MainWindow;
            }
            win.ShowDialog();
        }
        finally
        {
            // Reading restarts before the curves are restored; both run even if the wizard throws.
            _inputReading.StartReading();
            RestoreInputCurves(curveSnapshot);
        }

        // The wizard may have changed the config, so dependent bindings and the FFB test command's
        // can-execute state are refreshed.
        OnPropertyChanged(nameof(SetupConfigIncomplete));
        OnPropertyChanged(nameof(Config));
        TestFfbCommand.NotifyCanExecuteChanged();
    }
}
