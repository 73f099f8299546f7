using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Newtonsoft.Json;
using System.Windows;
using System.Windows.Controls;
using PriveTro.Pro.Core.Models;
using PriveTro.Pro.Core.Services;
using PriveTro.Pro.Core.Services.Routing;
using PriveTro.Pro.UI.Services;

namespace PriveTro.Pro.UI.ViewModels;

public partial class MainViewModel : ObservableObject
{
    [RelayCommand]
    private void CopyElrsPhrase()
    {
        try { Clipboard.SetText(ElrsPhrase ?? ""); ElrsStatus = "Phrase copied to clipboard."; } catch { }
    }

    [RelayCommand]
    private async Task ApplyElrsPhrase()
    {
        // The bind steps need to reach the device at 10.0.0.1 while the PC is joined to its Wi-Fi.
        if (string.IsNullOrWhiteSpace(ElrsPhrase))
        {
            // An empty field gets a generated phrase, so the fixed-IP path below also always has
            // one.
            ElrsPhrase = _elrsPairing.GeneratePhrase();
        }
        // A null result clears the previous success or failure indicator while the attempt is in
        // progress.
        SetElrsResult(null);
        await RefreshWifiSsidAsync();
        ElrsStatus = "Sending to the device at 10.0.0.1 (it must be in Wi-Fi mode, PC connected to its 'expresslrs' Wi-Fi)...";

        var (ok, message) = await _elrsPairing.ApplyAsync(ElrsPhrase!, "http://10.0.0.1");
        ElrsStatus = message;
        SetElrsResult(ok);
        if (ok)
        {
            return;
        }

        // PC reached the device Wi-Fi but never got a valid address (receiver DHCP quirk): offer the timed
        // fixed-IP workaround.
        var adapter = ElrsNetworkFix.NeedsFixAdapter();
        if (adapter == null)
        {
            return; // generic transport failure: the status line says what to do
        }

        var fix = MessageBox.Show(Application.Current?.MainWindow,
            "The PC is connected to the device Wi-Fi but did not get a valid address (some receivers do not " +
            "hand out DHCP), so it cannot reach it at 10.0.0.1.\n\nFix it automatically? PriveTro will briefly set a " +
            "fixed IP (10.0.0.2) on the '" + adapter + "' Wi-Fi, send the binding phrase, then restore your Wi-Fi " +
            "to its previous setting. This needs a Windows administrator confirmation (UAC).",
            "ELRS - fix the Wi-Fi automatically?", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (fix != MessageBoxResult.Yes)
        {
            return;
        }

        ElrsStatus = "Fixing the Wi-Fi and sending... please confirm the Windows administrator prompt.";
        // The phrase is copied before Task.Run so the background fix uses the value confirmed
        // here, even if the bound property changes meanwhile.
        var phraseForFix = ElrsPhrase!; // ensured non-null/non-empty by the guard at the top
        SetElrsResult(null);
        // RunFix runs off the UI thread because it waits on the elevation prompt and network
        // changes.
        var (fixOk, fixMessage) = await Task.Run(() => ElrsNetworkFix.RunFix(phraseForFix, adapter));
        ElrsStatus = fixMessage;
        SetElrsResult(fixOk);
    }

    [RelayCommand]
    private async Task FlashRp2040()
    {
        FlashStatus = "";
        var (ok, port) = await _rp2040Flash.FlashAsync(line =>
            Application.Current?.Dispatcher.Invoke(() => FlashStatus += line + "\n"));
        if (ok && !string.IsNullOrEmpty(port))
        {
            RefreshPorts();
            SelectedComPort = port;
            FlashStatus += $"Selected {port} as the COM port.\n";
        }
        else if (!ok)
        {
            // On failure the service hands back its advice in place of the port.
            FlashStatus += port + "\n";
        }
    }

    /// <summary>
    /// Advanced routing master switch. Persisted in the config; changing it re-applies the active routing
    /// template (turned off, the RoutingEngine runs no template).
    /// </summary>
    public bool AdvancedRoutingEnabled
    {
        get => _config.AdvancedRoutingEnabled;
        set
        {
            // Returning early on an unchanged value avoids a config save and a template reload.
            if (_config.AdvancedRoutingEnabled == value) return;
            _config.AdvancedRoutingEnabled = value;
            _configService.Save();
            OnPropertyChanged(nameof(AdvancedRoutingEnabled));
            ApplyActiveRoutingTemplate();
        }
    }

    private void UpdateRoutingProfileCredits()
    {
        var info = SelectedRoutingTemplate;
        if (info == null) { RoutingProfileCredits = ""; return; }
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(info.Author))      parts.Add($"By {info.Author}");
        if (!string.IsNullOrWhiteSpace(info.Description)) parts.Add(info.Description!);
        RoutingProfileCredits = string.Join("\n", parts);
    }

    /// <summary>
    /// Re-evaluate which template the RoutingEngine should run. Called when advanced routing is toggled,
    /// after a template was saved in the editor and when imported app settings are applied. With advanced
    /// routing off or no valid template, the engine runs no template.
    /// </summary>
    private void ApplyActiveRoutingTemplate()
    {
        if (_routingEngine == null) return;

        if (!_config.AdvancedRoutingEnabled)
        {
            _routingEngine.SetTemplate(null);
            RoutingStatus = "Advanced routing is OFF. Steering and throttle work as usual.";
            return;
        }

        var id = _config.AdvancedRoutingTemplateId;
        if (string.IsNullOrEmpty(id))
        {
            _routingEngine.SetTemplate(null);
            RoutingStatus = "Pick a template above to enable the overlay.";
            return;
        }

        var (template, validation) = _routingStore.LoadById(id);
        // A template that loads but fails validation is treated like a missing one, so the engine
        // runs no template.
        if (template == null || !validation.Ok)
        {
            _routingEngine.SetTemplate(null);
            RoutingStatus = "Template not loaded:\n" + string.Join("\n", validation.Errors);
            return;
        }

        _routingEngine.SetTemplate(template);
        var activeChs = string.Join(", ", _routingEngine.ActiveChannels.OrderBy(c => c).Select(c => $"CH{c}"));
        var status = $"Active: {template.Meta?.Name}\nOverlay on {activeChs} (on top of steering/throttle).";
        if (!IsPro)
        {
            status += "\nNOTE: a PriveTro-PRO licence is required for the overlay to actually drive the buggy.";
        }
        if (validation.Warnings.Count > 0) status += "\n" + string.Join("\n", validation.Warnings);
        RoutingStatus = status;
    }

    /// <summary>
    /// Evaluate the active template's overlay for a 16-channel RC frame. Returns null when there is no
    /// overlay (no engine, no PRO licence, advanced routing off or no template), otherwise an array of
    /// PWM values per channel where -1 means "leave as-is". Channels CH1/CH2/CH5 are never touched.
    /// </summary>
    private int[]? BuildRoutingOverlay()
    {
        var engine = _routingEngine;
        if (engine == null || !IsPro || !_config.AdvancedRoutingEnabled || !engine.HasActiveTemplate)
        {
            return null;
        }

        var pwm = engine.Evaluate();
        var overridden = new int[16];
        // Every slot starts at -1, meaning "leave as-is". Only channels the engine reports as
        // active get a real value.
        for (int i = 0; i < 16; i++) overridden[i] = -1;

        foreach (var ch in engine.ActiveChannels)
        {
            int idx0 = ch - 1;
            // Channel numbers are 1-based. Anything outside CH1..CH16 is dropped so it cannot
            // index past the 16-slot frame.
            if (idx0 < 0 || idx0 > 15) continue;
            // We do NOT touch CH1 (steering), CH2 (throttle) or CH5 (reserved) at this level: those
            // already carry the values the rest of the system writes.
            if (idx0 == 0 || idx0 == 1 || idx0 == 4) continue;
            int pwmV = pwm[idx0];
            // Throttle-class channels are additionally subject to the throttle safety hold:
            // arming must be live, no failsafe and no safety hold, otherwise emit a neutral value.
            var output = engine.OutputForChannel(ch);
            if (output != null && output.SafetyRole == "throttle-like")
            {
                bool armedOk = !_config.ArmingRequired || IsArmed;
                bool safetyHeld = _throttleSafetyHold;
                // A throttle-like channel is forced to 992 unless arming is satisfied, the buggy
                // is not in failsafe and the safety hold is released; this takes priority over the
                // template value.
                if (!armedOk || IsInFailsafe || safetyHeld) pwmV = 992;
            }
            overridden[idx0] = pwmV;
        }

        // Push live values back to the UI a bit throttled (120 ms) so the gauges keep moving
        // without hammering the WPF thread.
        MaybeUpdateRoutingLiveText(engine);

        return overridden;
    }

    private void MaybeUpdateRoutingLiveText(RoutingEngine engine)
    {
        var now = DateTime.UtcNow;
        // The UI text is refreshed at most every 120 ms. The timestamp advances even when no
        // template is active.
        if ((now - _lastRoutingUiUtc).TotalMilliseconds < 120) return;
        _lastRoutingUiUtc = now;
        if (engine.ActiveTemplate == null) return;
        var sb = new System.Text.StringBuilder();
        foreach (var o in engine.ActiveTemplate.Outputs.OrderBy(o => o.Channel))
        {
            // A missing output id leaves v at 0, which shows as 0%.
            engine.LastOutputValues.TryGetValue(o.Id, out var v);
            var pwmV = RoutingEngine.ConvertToPwm(v, o);
            sb.AppendLine($"CH{o.Channel}  {o.Name}: {(int)Math.Round(v * 100)}%  (pwm {pwmV})");
        }
        RoutingLiveText = sb.ToString();
    }

    [RelayCommand]
    private void RefreshRoutingTemplates()
    {
        RoutingTemplates.Clear();
        foreach (var info in _routingStore.List()) RoutingTemplates.Add(info);
        // The persisted template id takes priority. Otherwise an existing selection is kept, or
        // the first entry is chosen when there is none.
        var current = RoutingTemplates.FirstOrDefault(i => i.Id == _config.AdvancedRoutingTemplateId);
        if (current != null) SelectedRoutingTemplate = current;
        else if (SelectedRoutingTemplate == null && RoutingTemplates.Count > 0) SelectedRoutingTemplate = RoutingTemplates[0];
    }

    [RelayCommand]
    private void ImportRoutingTemplate()
    {
        var dlg = new OpenFileDialog { Filter = "Routing template (*.json)|*.json", Title = "Import a routing template" };
        if (dlg.ShowDialog() != true) return;
        var (info, validation) = _routingStore.Import(dlg.FileName);
        if (info == null) { RoutingStatus = "Import failed:\n" + string.Join("\n", validation.Errors); return; }
        RefreshRoutingTemplates();
        SelectedRoutingTemplate = RoutingTemplates.FirstOrDefault(i => i.FilePath == info.FilePath) ?? SelectedRoutingTemplate;
        RoutingStatus = $"Imported '{info.Name}'.";
    }

    [RelayCommand]
    private void ExportRoutingTemplate()
    {
        var t = _routingEngine?.ActiveTemplate;
        if (t == null) { RoutingStatus = "No active template to export."; return; }
        var dlg = new SaveFileDialog { Filter = "Routing template (*.json)|*.json", FileName = (t.Meta?.Name ?? "template") + ".json", Title = "Export the active routing template" };
        if (dlg.ShowDialog() != true) return;
        try { _routingStore.Export(t, dlg.FileName); RoutingStatus = "Exported to " + dlg.FileName; }
        catch (Exception ex) { RoutingStatus = "Export failed: " + ex.Message; }
    }

    [RelayCommand]
    private void OpenRoutingFolder()
    {
        try
        {
            _routingStore.EnsureLayout();
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = _routingStore.UserDir, UseShellExecute = true });
        }
        catch (Exception ex) { RoutingStatus = "Could not open folder: " + ex.Message; }
    }

    [RelayCommand]
    private void OpenRoutingEditor()
    {
        // Hand the editor the current template, or null to start a blank one.
        var seed = SelectedRoutingTemplate != null ? _routingStore.LoadById(SelectedRoutingTemplate.Id).Item1 : null;
        // A "Built-in" selection is always seeded as an independent copy with a fresh id.
        if (seed != null && SelectedRoutingTemplate!.Source == "builtin")
        {
            seed.TemplateId = Guid.NewGuid().ToString();
            seed.Meta.Name = (seed.Meta.Name ?? "Profile") + " (my copy)";
        }
        var vm = new PriveTro.Pro.UI.ViewModels.Routing.RoutingEditorViewModel(_input, _routingStore, seed);
        var win = new Views.Routing.RoutingEditorWindow(vm);
        var main = Application.Current?.MainWindow;
        if (main != null && !object.ReferenceEquals(main, win)) win.Owner = main;
        win.ShowDialog();
        RefreshRoutingTemplates();
        // Pick the freshly saved template only: don't enable advanced routing just for editing.
        if (!string.IsNullOrEmpty(win.SavedTemplateId))
        {
            SelectedRoutingTemplate = RoutingTemplates.FirstOrDefault(i => i.Id == win.SavedTemplateId) ?? SelectedRoutingTemplate;
            ApplyActiveRoutingTemplate();
        }
    }

    private static void SetOnUi(Action setter)
    {
        var dispatcher = Application.Current?.Dispatcher;
        // With no dispatcher, or when already on the UI thread, the setter runs inline. Calls from
        // the input loop are marshalled synchronously with Invoke.
        if (dispatcher == null || dispatcher.CheckAccess())
        {
            setter();
            return;
        }
        dispatcher.Invoke(setter);
    }

    /// <summary>
    /// Very simple per-loop arming state machine: when arming is required, watches the configured
    /// arming button (level + rising edge). The user must hold it to go from failsafe to armed,
    /// and holding it while armed triggers the failsafe.
    /// </summary>
    private void UpdateArmingStateMachine()
    {
        if (!_config.ArmingRequired)
        {
            // When the gate is disabled, always behave as "armed, no failsafe".
            if (!IsArmed) SetOnUi(() => IsArmed = true);
            if (IsInFailsafe) SetOnUi(() => IsInFailsafe = false);
            if (ArmingCountdown != 0) SetOnUi(() => ArmingCountdown = 0);
            return;
        }

        var btn = _config.CurrentInputProfile.ArmingButton;
        if (!btn.IsValid())
        {
            // No button chosen yet: reset the countdown and the press tracking.
            if (ArmingCountdown != 0) SetOnUi(() => ArmingCountdown = 0);
            // Clearing the press tracking means that choosing a button later starts from a fresh
            // edge, with no stale hold time.
            _armingButtonPressStartUtc = DateTime.MinValue;
            _armingButtonWasPressedLastTick = false;
            return;
        }

        bool pressed;
        try
        {
            pressed = _input.IsButtonPressed(btn.DeviceGuid, btn.ButtonIndex);
        }
        catch (Exception ex)
        {
            // Surface this once per session so we don't spam the log every loop iteration.
            if (!_armingButtonReadErrorLogged)
            {
                LogService.LogError($"Arming button read failed (device {btn.DeviceGuid}, index {btn.ButtonIndex}): {ex.Message}", ex);
                _armingButtonReadErrorLogged = true;
            }
            // A failed read counts as "not pressed". While armed this can never trigger the
            // failsafe, and while disarmed it cancels any countdown.
            pressed = false;
        }

        if (!pressed) _armingButtonSeenReleased = true;

        bool isRisingEdge = pressed && !_armingButtonWasPressedLastTick;
        var now = DateTime.UtcNow;

        if (IsArmed)
        {
            if (pressed)
            {
                // A new press restarts the timer; only a press held for the debounce time triggers the failsafe.
                if (isRisingEdge)
                {
                    _armingButtonPressStartUtc = now;
                }
                else if (_armingButtonPressStartUtc != DateTime.MinValue
                         && (now - _armingButtonPressStartUtc).TotalSeconds >= FailsafeDebounceSeconds)
                {
                    SetOnUi(() =>
                    {
                        IsArmed = false;
                        IsInFailsafe = true;
                        ArmingCountdown = 0;
                    });
                    _armingButtonPressStartUtc = DateTime.MinValue;
                    LogService.LogInfo("Failsafe triggered by user (arming button press while armed).");
                }
            }
            else
            {
                _armingButtonPressStartUtc = DateTime.MinValue;
            }
        }
        else
        {
            // Arming needs a release to have been seen first. A button already held when the gate
            // turned on, or still held after a failsafe, cannot start the countdown.
            if (pressed && _armingButtonSeenReleased)
            {
                if (isRisingEdge)
                {
                    _armingButtonPressStartUtc = now;
                    int initial = (int)Math.Ceiling(ArmingLongPressSeconds);
                    SetOnUi(() => ArmingCountdown = initial);
                }
                else if (_armingButtonPressStartUtc != DateTime.MinValue)
                {
                    double heldSec = (now - _armingButtonPressStartUtc).TotalSeconds;
                    double remainingSec = ArmingLongPressSeconds - heldSec;

                    if (remainingSec <= 0)
                    {
                        SetOnUi(() =>
                        {
                            IsArmed = true;
                            IsInFailsafe = false;
                            ArmingCountdown = 0;
                        });
                        // Each new arm re-engages the throttle safety hold, so throttle-like
                        // overlay channels stay neutral until the hold is cleared elsewhere.
                        _throttleSafetyHold = true; // re-arm the throttle safety hold
                        _armingButtonPressStartUtc = DateTime.MinValue;
                        LogService.LogInfo("Buggy armed by user (long press 3 s on arming button). Throttle safety hold re-armed.");
                    }
                    else
                    {
                        // Ceiling keeps the display from reading 0 before arming actually happens.
                        // For example, 2.1 s remaining shows 3 and 0.4 s shows 1. SetOnUi runs
                        // only when the shown digit changes.
                        int displayedCurrent = (int)Math.Ceiling(remainingSec);
                        if (displayedCurrent != ArmingCountdown)
                        {
                            SetOnUi(() => ArmingCountdown = displayedCurrent);
                        }
                    }
                }
            }
            else if (_armingButtonPressStartUtc != DateTime.MinValue)
            {
                _armingButtonPressStartUtc = DateTime.MinValue;
                if (ArmingCountdown != 0) SetOnUi(() => ArmingCountdown = 0);
            }
        }

        // This must be the last step. The rising-edge test on the next tick compares against this
        // value, so returning early above would leave it stale.
        _armingButtonWasPressedLastTick = pressed;
    }

    /// <summary>Clamps a PWM value to the ELRS channel range and converts it to a percentage.</summary>
    private static double ToElrsPercent(int pwm) => (Math.Clamp(pwm, ElrsPwmMin, ElrsPwmMax) - ElrsPwmMin) * 100.0 / 1639.0;

    private static double ApplySteeringSpringEffect(double centeredInput, double springIntensity)
    {
        // Intensities at or below 0.001 are treated as no spring, which skips the division.
        if (springIntensity <= 0.001)
        {
            return Math.Clamp(centeredInput, -1.0, 1.0);
        }

        double absInput = Math.Abs(centeredInput);
        // The penalty rises from 0.5 at centre to 2.0 at full lock. With intensity 1, an input of
        // 1.0 becomes 1/3 and an input of 0.5 becomes 0.5/1.875 ≈ 0.27.
        double absolutePenalty = 0.5 + 1.5 * absInput * absInput;
        double denominator = 1.0 + springIntensity * absolutePenalty;
        return Math.Clamp(centeredInput / denominator, -1.0, 1.0);
    }

    private double GetSpringSpeedReferenceKmh() => _physics.GetVMaxKmh();

    // ---------- Export / Import ----------

    /// <summary>Serializes the active input + buggy profile to a JSON file (sharing = export).</summary>
    [RelayCommand]
    private void ExportProfile()
    {
        ExportProfileToFile();
    }

    /// <summary>Save dialog + serialization; returns true when a file was written (used by the ask-first import flow too).</summary>
    private bool ExportProfileToFile()
    {
        var dlg = new SaveFileDialog
        {
            FileName = ProfileExchange.SuggestedFileName(_config.CurrentBuggyProfile.Name),
            Filter = "PriveTro profile (*.privetro-profile.json)|*.privetro-profile.json|JSON (*.json)|*.json",
            DefaultExt = ".json",
            AddExtension = true
        };
        if (dlg.ShowDialog() != true) return false;
        try
        {
            var json = ProfileExchange.Serialize(_config.CurrentInputProfile, _config.CurrentBuggyProfile,
                AppVersion, DateTime.UtcNow, _config);
            File.WriteAllText(dlg.FileName, json);
            LogService.LogInfo("Profile exported: " + dlg.FileName);
            MessageBox.Show(_localizationService["ProfileExported", Path.GetFileName(dlg.FileName)], _localizationService["ProfileShareTitle"],
                MessageBoxButton.OK, MessageBoxImage.Information);
            return true;
        }
        catch (Exception ex)
        {
            LogService.LogError("Profile export failed", ex);
            MessageBox.Show(_localizationService["ProfileExportFailed", ex.Message], _localizationService["ProfileShareTitle"], MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
    }

    /// <summary>Backup question (Yes exports the current profile first, No goes straight on, Cancel aborts), then pick a file and select the blocks to import.</summary>
    [RelayCommand]
    private void ImportProfile()
    {
        if (IsConnected)
        {
            MessageBox.Show(
                _localizationService["CannotChangeProfileWhileConnected"],
                "Safety - Profile Change Forbidden", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Ask "Save a backup first?" up front.
        var backup = MessageBox.Show(_localizationService["ProfileBackupFirst"],
            _localizationService["ImportWinTitle"], MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        // Closing the dialog returns None and is treated like Cancel.
        if (backup == MessageBoxResult.Cancel || backup == MessageBoxResult.None) return;
        // If the backup was requested but not written (cancelled or failed), the import stops, so
        // nothing is overwritten without the backup.
        if (backup == MessageBoxResult.Yes && !ExportProfileToFile()) return;

        var dlg = new OpenFileDialog { Filter = "PriveTro profile (*.privetro-profile.json;*.json)|*.privetro-profile.json;*.json|All files (*.*)|*.*" };
        if (dlg.ShowDialog() != true) return;

        ProfileFile? file = null;
        try
        {
            file = ProfileExchange.TryParse(File.ReadAllText(dlg.FileName), out var refusal);
            if (file == null) LogService.LogInfo("Profile import refused: " + refusal);
        }
        catch (Exception ex)
        {
            LogService.LogError("Profile import read failed", ex);
        }

        if (file == null)
        {
            MessageBox.Show(_localizationService["ProfileImportInvalid"], _localizationService["ProfileShareTitle"], MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        string suggestedName = ProfileExchange.NameFromFileName(dlg.FileName);
        // Import-as-new is offered only while there are fewer than 8 buggy profiles.
        bool canImportAsNew = _config.BuggyProfiles.Count < MaxProfiles;
        var win = new Views.ImportProfileWindow(file, Path.GetFileName(dlg.FileName), suggestedName,
            _config.CurrentBuggyProfile.Name, canImportAsNew, _localizationService)
        { Owner = Application.Current?.MainWindow };
        if (win.ShowDialog() != true || win.SelectedParts.Count == 0) return;

        var selected = win.SelectedParts;
        if (win.ImportAsNew)
        {
            // Import as new: never overwrite the active profiles, add new entries.
            var inputCopy = JsonConvert.DeserializeObject<InputProfile>(JsonConvert.SerializeObject(_config.CurrentInputProfile))!;
            var buggyCopy = JsonConvert.DeserializeObject<BuggyProfile>(JsonConvert.SerializeObject(_config.CurrentBuggyProfile))!;
            ProfileExchange.Apply(file, selected, inputCopy, buggyCopy, _config);
            // Names are set after Apply, so a name inside the file cannot override the suggested
            // one.
            inputCopy.Name = suggestedName;
            buggyCopy.Name = suggestedName;
            if (!selected.Contains(ImportPart.Notes)) buggyCopy.Notes = string.Empty; // do not carry your own notes over
            _config.BuggyProfiles.Add(buggyCopy);
            _config.InputProfiles.Add(inputCopy);
        }
        else
        {
            ProfileExchange.Apply(file, selected, _config.CurrentInputProfile, _config.CurrentBuggyProfile, _config);
        }
        // The config is saved before the imported settings are pushed to the running services, so
        // a failure there still leaves the import persisted.
        _configService.Save();
        ApplyImportedAppSettings(selected);

        // Refresh the device lists only when an input-profile block was taken over.
        if (!win.ImportAsNew && selected.Contains(ImportPart.Controls)) InitializeDevices();

        RefreshBuggyProfiles();
        // An empty property name refreshes every binding, since an import can change almost any
        // setting.
        OnPropertyChanged(string.Empty);
        LogService.LogInfo($"Profile import from {dlg.FileName}: {(win.ImportAsNew ? $"new '{suggestedName}'" : "active overwritten")}, parts {string.Join(",", selected)}.");

        string message = win.ImportAsNew
            ? _localizationService["ProfileImported", suggestedName]
            : _localizationService["ProfileImportedActive", _config.CurrentBuggyProfile.Name];
        if (selected.Contains(ImportPart.DevicesAndElrs) || selected.Contains(ImportPart.AppSettings))
        {
            message += "\n\n" + _localizationService["ImportRestartHint"];
        }
        MessageBox.Show(message, _localizationService["ProfileShareTitle"], MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>Applies the devices/ELRS-UART block to the running services, and the app settings block to the Moza writer and the routing template.</summary>
    private void ApplyImportedAppSettings(ICollection<ImportPart> parts)
    {
        try
        {
            if (parts.Contains(ImportPart.DevicesAndElrs))
            {
                // A failure here is logged and the rest of the import stands. It is not rolled
                // back.
                _elrs.SetDirectUsbMode(_config.ElrsDirectUsbMode);
                _elrs.SetBaud(_config.ElrsBaudRate);
            }
            if (parts.Contains(ImportPart.AppSettings))
            {
                _input.SetMozaFfbInvert(_config.MozaFfbInvert);
                ApplyActiveRoutingTemplate(); // re-resolve the routing template from the imported id
            }
        }
        catch (Exception ex)
        {
            LogService.LogError("Applying imported app settings failed (non-fatal)", ex);
        }
    }
}
