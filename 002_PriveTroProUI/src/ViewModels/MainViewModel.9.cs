using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Newtonsoft.Json;
using PriveTro.Pro.Core.Models;
using PriveTro.Pro.Core.Services.Ffb;
using PriveTro.Pro.Core.Services.Network;
using PriveTro.Pro.Core.Services.Recording;
using PriveTro.Pro.Core.Services.Routing;
using PriveTro.Pro.Core.Services.WMI;
using PriveTro.Pro.Core.Services.Buggy;
using PriveTro.Pro.Core.Services.Persistence;
using PriveTro.Pro.Core.Services.Control;
using PriveTro.Pro.Core.Services.Calibration;
using PriveTro.Pro.Core.Services.Limiter;
using PriveTro.Pro.Core.Services.Config;
using PriveTro.Pro.Core.Services.Audio;
using PriveTro.Pro.Core.Services.PredefinedBuggyManager;
using PriveTro.Pro.Core.Services.Camera;
using PriveTro.Pro.Core.Services.Esc;
using System.IO;
using System.IO.Ports;
using System.Threading;
using Velopack;
using Velopack.Sources;
using PriveTro.Pro.Core.Services.NewRelease;

namespace PriveTro.Pro.UI.ViewModels
{
    public partial class MainViewModel : ObservableObject
    {
        [ObservableProperty]
        private double _brakeInput = 0;

        [ObservableProperty]
        private double _ffbOutputPercent = 0;

        partial void OnFfbOutputPercentChanged(double value)
        {
            _connectionStatusService.FfbOutputPercent = value;
        }

        [ObservableProperty]
        private int _steeringPwm = 0;

        partial void OnSteeringPwmChanged(int value)
        {
            OnPropertyChanged(nameof(SteeringPwmPercentText));
        }

        [ObservableProperty]
        private int _throttlePwm = 0;

        partial void OnThrottlePwmChanged(int value)
        {
            OnPropertyChanged(nameof(ThrottlePwmPercentText));
        }

        [ObservableProperty]
        private double _virtualSpeed = 0;

        [ObservableProperty]
        private int _currentGear = 0;

        [ObservableProperty]
        private string _currentPowerMode = "N";

        [ObservableProperty]
        private bool _isCapturingArmingButton;

        partial void OnIsCapturingArmingButtonChanged(bool value)
            => OnPropertyChanged(nameof(ArmingButtonCaptureLabel));

        [ObservableProperty]
        private int _armingButtonCaptureRemaining;

        partial void OnArmingButtonCaptureRemainingChanged(int value)
            => OnPropertyChanged(nameof(ArmingButtonCaptureLabel));

        [ObservableProperty]
        private ObservableCollection<string> _buggyProfiles = new();

        [ObservableProperty]
        private string _selectedBuggyProfile = "DefaultProfile";

        [ObservableProperty]
        private string _currentBuggyProfileName = "DefaultProfile";

        [ObservableProperty]
        private ObservableCollection<ProfileListItem> _profileList = new();

        [ObservableProperty]
        private ObservableCollection<System.Globalization.CultureInfo> _availableLanguages = new();

        [ObservableProperty]
        private System.Globalization.CultureInfo _selectedLanguage;

        [ObservableProperty]
        private ObservableCollection<string> _comPorts = new();

        [RelayCommand]
        private async Task CaptureCameraLeftButton()
        {
            try
            {
                var value = await StartCameraCaptureAsync("Left");
                if (value.HasValue)
                {
                    CameraLeftButton = value;
                    ShowToast(L("Toast_CameraLeftSaved"), isSuccess: true);
                }
            }
            catch (Exception ex)
            {
                ShowToast(ex.Message, isError: true);
            }
            finally
            {
                // The target is reset only if it still says Left, so a capture started for the
                // other side in the meantime is not cancelled.
                if (CameraCaptureTarget == "Left")
                    CameraCaptureTarget = "None";
            }
        }

        [RelayCommand]
        private async Task CaptureCameraRightButton()
        {
            try
            {
                var value = await StartCameraCaptureAsync("Right");
                if (value.HasValue)
                {
                    CameraRightButton = value;
                    ShowToast(L("Toast_CameraRightSaved"), isSuccess: true);
                }
            }
            catch (Exception ex)
            {
                ShowToast(ex.Message, isError: true);
            }
            finally
            {
                // The target is reset only if it still says Right, for the same reason as the left
                // capture.
                if (CameraCaptureTarget == "Right")
                    CameraCaptureTarget = "None";
            }
        }

        [RelayCommand]
        private void ClearCameraLeftButton() => CameraLeftButton = null;

        [RelayCommand]
        private void ClearCameraRightButton() => CameraRightButton = null;

        partial void OnCameraCaptureTargetChanged(string value)
        {
            RaiseCameraCaptureLabels();
        }

        partial void OnCameraCaptureRemainingChanged(int value)
        {
            RaiseCameraCaptureLabels();
        }

        partial void OnSelectedRoutingTemplateChanged(RoutingTemplateInfo value)
        {
            UpdateRoutingProfileCredits();
            // Reselecting the template that is already active, or clearing the selection, updates
            // the credits but neither saves config nor reapplies routing.
            if (value is null || value.Id == _config.AdvancedRoutingTemplateId)
            {
                return;
            }

            // The id is stored and saved before the template is applied, so the persisted config
            // already names the new template when it takes effect.
            _config.AdvancedRoutingTemplateId = value.Id;
            _configService.Save();
            ApplyActiveRoutingTemplate();
        }

        partial void OnIsConnectedChanged(bool value)
        {
            // Both profile commands depend on the connection, so their enabled state is refreshed
            // whenever it changes.
            OnPropertyChanged(nameof(CanAddProfile));
            OnPropertyChanged(nameof(CanRemoveProfile));
            AddProfileCommand.NotifyCanExecuteChanged();
            RemoveProfileCommand.NotifyCanExecuteChanged();
        }

        // ① Pro状態が変わった時 → カウントのリセット／再読込
        partial void OnIsProChanged(bool value)
        {
            // Becoming Pro clears the demo limiter's counters; losing Pro reloads them from config
            // so the stored usage applies again.
            if (value)
            {
                _demoLimiter.ResetState();
            }
            else
            {
                _demoLimiter.LoadStateFromConfig();
            }
        }

        // ② True Feel状態が変わった時 → XAMLのIsChecked再評価
        partial void OnIsTrueFeelUnlockedChanged(bool value)
        {
            OnPropertyChanged(nameof(DynamicVtxPowerChecked));
        }

        [RelayCommand]
        private void LaunchVideoWithSave()
        {
            // Both paths are copied into config and saved before launch, so a failed or cancelled
            // launch still keeps the chosen paths.
            _config.VideoExePath = VideoExePath;
            _config.VideoTxPath = VideoTxPath;
            _configService.Save();
            LaunchVideo();
        }

        [RelayCommand]
        private void LaunchVideo()
        {
            try
            {
                // An empty path and a missing file each show their own message and return before
                // any process is started.
                if (string.IsNullOrEmpty(VideoExePath))
                {
                    MessageBox.Show(L("Config_Video_SelectExe_Error"), L("Config_Video_Error_Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                if (!File.Exists(VideoExePath))
                {
                    MessageBox.Show(L("Config_Video_ExeNotExists_Error"), L("Config_Video_Error_Title"), MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                var startInfo = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = VideoExePath,
                    Arguments = $"--MLC 2 --COM \"{VideoTxPath}\"",
                    UseShellExecute = true
                };

                System.Diagnostics.Process.Start(startInfo);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"{L("Config_Video_Launch_Error")}\n{ex.Message}", L("Config_Video_Error_Title"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        [RelayCommand]
        private void StopVideo()
        {
            try
            {
                // Every process with this name is killed, including instances that were not
                // started by this tool.
                var processes = System.Diagnostics.Process.GetProcessesByName("TX_for_Betafpv_00_67");

                foreach (var process in processes)
                {
                    process.Kill();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"{L("Config_Video_Terminate_Error")}\n{ex.Message}", L("Config_Video_Error_Title"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        [RelayCommand]
        private void BrowseVideoExe()
        {
            try
            {
                var openFileDialog = new Microsoft.Win32.OpenFileDialog
                {
                    Title = L("Config_Video_SelectExe"),
                    Filter = L("Config_Video_ExeFilter"),
                    FilterIndex = 1
                };

                if (openFileDialog.ShowDialog() == true)
                {
                    VideoExePath = openFileDialog.FileName;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error browsing for executable: {ex.Message}", L("Config_Video_Error_Title"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }


        [RelayCommand]
        private void BrowseVideoKey()
        {
            try
            {
                var openFileDialog = new Microsoft.Win32.OpenFileDialog
                {
                    Title = L("Config_Video_SelectKey"),
                    Filter = L("Config_Video_KeyFilter")
                };

                if (openFileDialog.ShowDialog() == true)
                {
                    VideoTxPath = openFileDialog.FileName;
                    System.Diagnostics.Debug.WriteLine($"[ViewModel] 映像キー設定: {VideoTxPath}");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format(L("Camera_Video_BrowseError"), ex.Message), L("Config_Video_Error_Title"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        [RelayCommand]
        private async Task DownloadVideoApp()
        {
            try
            {
                var vm = new ViewModels.Dialogs.VideoDownloadDialogViewModel();
                var dialog = new Views.VideoDownloadDialog
                {
                    DataContext = vm,
                    Owner = Application.Current.MainWindow
                };

                // Initialization runs once the dialog has loaded, so the view model's async setup
                // can update a window that already exists while ShowDialog blocks.
                dialog.Loaded += async (s, e) => await vm.InitializeAsync();
                
                dialog.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format(L("Camera_Video_DownloadError"), ex.Message), L("Config_Video_Error_Title"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            await Task.CompletedTask;
        }

        [RelayCommand]
        private async Task DownloadAndRunZadig()
        {
            try
            {
                var vm = new ViewModels.Dialogs.ZadigDownloadDialogViewModel();
                var dialog = new Views.ZadigDownloadDialog
                {
                    DataContext = vm,
                    Owner = Application.Current.MainWindow
                };

                // Initialization runs once the dialog has loaded, so the view model's async setup
                // can update a window that already exists while ShowDialog blocks.
                dialog.Loaded += async (s, e) => await vm.InitializeAsync();
                
                dialog.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format(L("Camera_Video_DownloadError"), ex.Message), L("Zadig_Error_Launch_Title"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            await Task.CompletedTask;
        }

        [RelayCommand(CanExecute = nameof(CanCalibrateFfb))]
        private async Task CalibrateFfb()
        {
            // CAJ モード表示中は CanCalibrateFfb() == false なので実行されない想定だが、
            // 古い CanExecute 評価キャッシュで実行されてしまった場合に備えてガードを重ねる。
            if (IsCajViewVisible) return;
            // Both running states are captured before anything is stopped, so the finally block
            // knows which of them to restart.
            var wasTestRunning = IsFfbTestRunning;
            var wasDebugReadRunning = IsDebugReadRunning;

            try
            {
                // ① 実通信テスト / 0x64デバッグ読み取りを排他的に停止。
                // 戻り値 false = Force Stop中の中断（チャネルは安定している）。
                // デバイスが切断された場合は _usbService.IsOpen が false。
                if (wasTestRunning)
                {
                    bool stopped = await StopFfbTestAsync();
                    // A false return means a Force Stop interrupted the stop; calibration is
                    // abandoned and, with the test still marked as running, the finally block may
                    // resume it.
                    if (!stopped) return;
                }
                if (wasDebugReadRunning)
                {
                    await StopDebugReadAsync();
                }

                // Calibration runs only after both the test and debug reading are stopped, so it
                // has the USB channel to itself.
                var result = await _calibrationService.RunCalibrationProcessAsync();

                if (result != null && result.IsSuccess)
                {
                    // The result is cached and pushed into the test parameters only on success; a
                    // null result falls through to the generic failure message.
                    _buggyService.CacheFfbCalibration(result);

                    // ③ 実通信テストで使われる値（_currentP, _currentServoName 等）と表示を揃える。
                    ApplyCalibrationToFfbTestParameters(result);

                    // Truth FFB Monitor は render loop で CurrentZeroAdc と新しい HW 値から
                    // SW 値を再導出するため、キャリブレーション後に手動リセットは不要。

                    ShowToast(L("Toast_CalibrationSuccess"), isSuccess: true);
                }
                else
                {
                    var errorMsg = result?.ErrorMessage ?? L("Toast_CalibrationFailed");
                    MessageBox.Show(errorMsg, L("Toast_CalibrationFailed"), MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, L("Toast_CalibrationFailed"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // ④ 実際にどちらか1つ以上動いていた場合のみ、クールダウン込みで両方を再開する。
                //    切断中 (IsOpen == false) は StartXAsync が guard で吸収するが、明示的にスキップ。
                if ((wasTestRunning || wasDebugReadRunning) && _usbService.IsOpen)
                {
                    // Resume only if something was stopped and the port is still open, which
                    // avoids a restart against a disconnected device.
                    await ResumeAfterCalibrationAsync(wasTestRunning, wasDebugReadRunning);
                }
            }
        }

        [RelayCommand(CanExecute = nameof(CanTestFfb))]
        private async Task TestFfbAsync()
        {
            // ガード (UI 二重押し / IsCajViewVisible 切替直後の Command 残留対策)
            if (Interlocked.CompareExchange(ref _ffbTestToggleGate, 1, 0) != 0) return;

            try
            {
                // A press while the test runs always stops it, even in CAJ view, so the test can
                // still be switched off after the view changes.
                if (IsFfbTestRunning)
                {
                    await StopFfbTestAsync();
                    return;
                }
                if (IsCajViewVisible) return;

                var wasDebugReadRunning = IsDebugReadRunning;
                if (wasDebugReadRunning)
                {
                    await StopDebugReadAsync();
                }

                await StartFfbTestAsync();

                // Debug reading resumes only if it was running before and the device is still
                // connected; after the delay it is checked again because the user may have stopped
                // the test or unplugged meanwhile.
                if (wasDebugReadRunning && IsConnected)
                {
                    // キャリブレーションと同じく、直近の USB 通信が落ち着くのを待ってから再開する
                    // (CALIB から直接 TEST へ入ったときに FF_AdCEN が一定値に固着するのを回避)
                    await Task.Delay(FFB_CALIB_TO_TEST_TRANSITION_DELAY_MS);
                    if (IsConnected && !IsFfbTestRunning) // 待機中にユーザが停止していた場合は再開しない
                    {
                        await StartDebugReadAsync();
                    }
                }
            }
            finally
            {
                Interlocked.Exchange(ref _ffbTestToggleGate, 0);
            }
        }

        [RelayCommand]
        private void ChangeLanguage(System.Globalization.CultureInfo? language)
        {
            if (language != null)
            {
                SelectedLanguage = language;
                // Display mode is set only while the language is switched and saved; Ideal is
                // restored afterwards, even when the language is null.
                System.Windows.TextOptions.SetTextFormattingMode(Application.Current.MainWindow, TextFormattingMode.Display);
                _configProvider.CurrentConfig.Language = language.Name;
                _configService.Save();
            }
            System.Windows.TextOptions.SetTextFormattingMode(Application.Current.MainWindow, TextFormattingMode.Ideal);
        }

        [RelayCommand]
        private void ChangeLanguageByCode(string? languageCode)
        {
            try
            {
                if (string.IsNullOrEmpty(languageCode))
                    return;

                // An unknown culture code throws here and the empty catch ignores it, leaving the
                // language unchanged.
                var culture = new System.Globalization.CultureInfo(languageCode);

                ChangeLanguage(culture);
            }
            catch
            {
                // 無効な言語コードの場合は何もしない
            }
        }

        [RelayCommand]
        private void ToggleSpeedUnits()
        {
            // The distance and ratio labels are raised explicitly because their text depends on
            // the unit.
            IsMilesPerHour = !IsMilesPerHour;
            RaiseRatioMeasurementLabels();
        }

        [RelayCommand]
        private async void ResetCameraSettings()
        {
            // The M2 preset is read-only, so a reset is refused before any capture is cleared or
            // any value changed.
            if (CameraPresetM2Checked)
            {
                MessageBox.Show(L("Camera_M2_ReadOnly"), L("Advanced_ThrottleResponse_Curve"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                // Any camera button capture still in progress is cleared before the preset
                // defaults and buttons are written.
                await ClearCameraButtonCaptureAsync();
                var (driveMode, steering, throttle) = CameraPresetDefaults;
                DriveMode = driveMode;
                SteeringRate = steering;
                ThrottleRate = throttle;

                // デフォルトボタンをセット（0は未割り当て）
                CameraLeftButton = 0;
                CameraRightButton = 0;

                ShowToast(L("Toast_CameraResetSuccess"), isSuccess: true);
            }
            catch (Exception ex)
            {
                ShowToast(ex.Message, isError: true);
            }
        }

        [RelayCommand]
        private async void ResetCameraCenter()
        {
            try
            {
                // Setting mode is entered and given time to take effect before any parameter read,
                // since the reads and writes below assume the device is already in that mode.
                IsEscSettingMode = true;
                await Task.Delay(ESC_SETTING_MODE_TRANSITION_DELAY_MS);

                // CameraExtreme パラメータをデフォルト値に戻す
                const int targetParamIndex = (int)EscParameterIndex.CameraExtreme;
                // The parameter is read back first so its DefaultValue and current Logic come from
                // the device; only Value and, outside the M2 preset, Logic are replaced before
                // writing.
                var data = await _escService.ReadParameterAsync(targetParamIndex);
                var allowLogic = !CameraPresetM2Checked;
                var defaultValue = data.DefaultValue;
                data.Value = defaultValue;

                System.Diagnostics.Debug.WriteLine($"[CAMERA DEBUG] Reset Center (CameraExtreme): allowLogic={allowLogic}, Data.Logic before={data.Logic}");

                if (allowLogic)
                {
                    // Logic follows the sign of the default: a positive default gives 1, zero
                    // gives 0. Under the M2 preset the Logic read from the device is written back
                    // unchanged.
                    data.Logic = (ushort)(defaultValue > 0 ? 1 : 0);
                    System.Diagnostics.Debug.WriteLine($"[CAMERA DEBUG] Reset Center: Setting Logic to {data.Logic}");
                }

                System.Diagnostics.Debug.WriteLine($"[CAMERA DEBUG] Reset Center: Calling WriteParameterMemoryAsync with paramIndex={targetParamIndex}, Logic={data.Logic}, Value={data.Value}");
                await _escService.WriteParameterMemoryAsync(targetParamIndex, data.Logic, data.Value);

                // Memory is written first, then flash, and the returned array is indexed by
                // parameter number, so an array too short to contain CameraExtreme counts as a
                // failed receive rather than a mismatch.
                var savedValues = await _escService.WriteToFlashAndVerifyAsync();
                if (savedValues.Length <= targetParamIndex)
                    throw new Exception(L("Camera_DevError_ResetReceiveFailed"));

                var actual = (ushort)savedValues[targetParamIndex];

                // A read-back value differing from the default shows an error toast and skips the
                // success toast; the finally block still leaves setting mode.
                if (actual != defaultValue)
                {
                    // 書込値と読戻し値が不一致
                    System.Diagnostics.Debug.WriteLine($"[CAMERA DEBUG] Reset Center verify failed: expected={defaultValue}, actual={actual}");
                    ShowToast(L("Camera_DevError_ResetIdentityMismatch"), isError: true, toastKey: "CameraResetCenter");
                    return;
                }

                ShowToast(L("Toast_CameraCenterResetSuccess"), isSuccess: true);
            }
            catch (Exception ex)
            {
                ShowToast(ex.Message, isError: true, toastKey: "CameraResetCenter");
            }
            finally
            {
                // The extra second before leaving setting mode lets the flash write and verify
                // settle; IsEscSettingMode is always cleared here, even after an exception or a
                // verify mismatch.
                await Task.Delay(1000);
                await Task.Delay(ESC_SETTING_MODE_TRANSITION_DELAY_MS);
                IsEscSettingMode = false;
            }
        }

        [RelayCommand]
        private void OpenCameraServo()
        {
            if (CameraPresetM2Checked)
            {
                MessageBox.Show(L("Camera_M2_ReadOnly"), L("Config_Camera_ServoCapture"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                // The preview starts from the PWM percent derived from the stored mid value, so
                // the child window opens at the current centre position.
                CurrentCameraPwmPercent = ConnectionStatusService.CalculatePwmPercentFromRaw((int)ActionServoMid);
                
                // 直接Windowを開く
                var cameraAngleWindow = new PriveTro.Pro.UI.Views.CameraAngleWindow();
                
                // プレビュー用の設定を渡す
                cameraAngleWindow.Settings.MinPercent = ActionServoMin;
                cameraAngleWindow.Settings.MidPercent = ActionServoMid;
                cameraAngleWindow.Settings.MaxPercent = ActionServoMax;
                cameraAngleWindow.Settings.Reverse = ActionServoReverse;
                
                // イベントハンドラを登録
                cameraAngleWindow.Settings.PreviewChanged += (s, e) => {
                    var settings = cameraAngleWindow.Settings;
                    var baseSettings = new PriveTro.Pro.Core.Services.Servo.CameraActionServoConversionService.ServoSettings(
                        (int)settings.MinPercent, (int)settings.MidPercent, (int)settings.MaxPercent, settings.Reverse);
                    
                    var convertedValues = PriveTro.Pro.Core.Services.Servo.CameraActionServoConversionService.CalculatePositionExtremesSet(baseSettings);
                    ApplyConvertedValuesToUI(convertedValues);
                    ActiveCenterResponse = convertedValues.Center;
                    CenterResponseEdit = convertedValues.Center;
                    
                    // Every preview change recomputes the centre response from the servo settings,
                    // dropping any manual centre edit.
                    _isCenterResponseManual = false;
                    
                    System.Diagnostics.Debug.WriteLine($"[CAMERA PREVIEW] Right product-angle changed: Min={settings.MinPercent}%, Mid={settings.MidPercent}%, Max={settings.MaxPercent}%, Reverse={settings.Reverse}");
                };
                
                cameraAngleWindow.AddServoCapture += (s, data) => {
                    OnAddServoCapture(cameraAngleWindow, data);
                };
                
                // メインウィンドウのサーボPWMを実際の値に更新
                cameraAngleWindow.CurrentServoPwmPercent = CurrentCameraPwmPercent;
                
                // 親ウィンドウを明示的に設定
                if (System.Windows.Application.Current.MainWindow != null)
                {
                    cameraAngleWindow.Owner = System.Windows.Application.Current.MainWindow;
                }
                
                cameraAngleWindow.Show();
            }
            catch (Exception ex)
            {
                ShowToast(string.Format("{0} - {1}", L("Servo_OpenWindow_Error"), ex.Message), isError: true);
            }
        }

        [RelayCommand]
        private async Task CaptureShiftUpButton()
        {
            try
            {
                if (!_escService.IsConnected || !_escService.IsPortOpen)
                {
                    ShowToast(L("Toast_Reconnect"), isError: true);
                    return;
                }

                // The connection is checked before the Pro check, so no unlock prompt appears
                // while the device is unreachable.
                if (!await EnsureProUnlockedAsync(false))
                {
                    return;
                }

                // A second press while an arming capture is active cancels that capture instead of
                // starting a new shift capture.
                if (IsCapturingArmingButton)
                {
                    IsCapturingArmingButton = false;
                    return;
                }

                await CaptureEscButtonNumberAsync(EscParameterIndex.ShiftUp);
            }
            catch (Exception ex)
            {
                ShowToast(ex.Message, isError: true);
            }
        }

        [RelayCommand]
        private async Task CaptureShiftDownButton()
        {
            try
            {
                if (!_escService.IsConnected || !_escService.IsPortOpen)
                {
                    ShowToast(L("Toast_Reconnect"), isError: true);
                    return;
                }

                if (!await EnsureProUnlockedAsync(false))
                {
                    return;
                }

                // A second press while an arming capture is active cancels that capture instead of
                // starting a new shift capture.
                if (IsCapturingArmingButton)
                {
                    IsCapturingArmingButton = false;
                    return;
                }

                await CaptureEscButtonNumberAsync(EscParameterIndex.ShiftDown);
            }
            catch (Exception ex)
            {
                ShowToast(ex.Message, isError: true);
            }
        }
    }
}
