/*
 * Keeps the UI state consistent when properties generated by CommunityToolkit's ObservableProperty
 * change. The hooks pass the FFB output percent on to the connection status service and raise
 * change notifications for text, label and checkbox properties derived from other state. They also
 * save a newly chosen routing template to config and refresh whether the profile commands can run.
 * When the Pro flag changes, they reset or reload the demo limiter.
 */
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
using PriveTro.Pro.Core.Services.Routing;
using System.IO;
using System.IO.Ports;
using System.Threading;
using Velopack;
using Velopack.Sources;

namespace PriveTro.Pro.UI.ViewModels
{
    public partial class MainViewModel : ObservableObject
    {
        partial void OnFfbOutputPercentChanged(double value)
        {
            _connectionStatusService.FfbOutputPercent = value;
        }

        partial void OnSteeringPwmChanged(int value)
        {
            // The percent text is derived from the PWM value, so bindings must be told to re-read
            // it.
            OnPropertyChanged(nameof(SteeringPwmPercentText));
        }

        partial void OnThrottlePwmChanged(int value)
        {
            OnPropertyChanged(nameof(ThrottlePwmPercentText));
        }

        /// <summary>
        /// The capture label depends on both the capture flag and the remaining count, so both
        /// hooks raise it.
        /// </summary>
        partial void OnIsCapturingArmingButtonChanged(bool value)
            => OnPropertyChanged(nameof(ArmingButtonCaptureLabel));

        partial void OnArmingButtonCaptureRemainingChanged(int value)
            => OnPropertyChanged(nameof(ArmingButtonCaptureLabel));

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
            // This runs before the guard, so the credits also refresh when the selection is
            // cleared or re-set to the stored template.
            UpdateRoutingProfileCredits();
            // Skips saving and re-applying when the template is null or already matches the stored
            // id.
            if (value is null || value.Id == _config.AdvancedRoutingTemplateId)
            {
                return;
            }

            _config.AdvancedRoutingTemplateId = value.Id;
            // The id is saved before it is applied, so the stored config already holds the new
            // template when it is applied.
            _configService.Save();
            ApplyActiveRoutingTemplate();
        }

        partial void OnIsConnectedChanged(bool value)
        {
            OnPropertyChanged(nameof(CanAddProfile));
            OnPropertyChanged(nameof(CanRemoveProfile));
            // The command buttons re-query CanExecute only when notified, so each command is
            // raised here.
            AddProfileCommand.NotifyCanExecuteChanged();
            RemoveProfileCommand.NotifyCanExecuteChanged();
            RemoveCurrentProfileCommand.NotifyCanExecuteChanged();
        }

        // ① Pro状態が変わった時 → カウントのリセット／再読込
        partial void OnIsProChanged(bool value)
        {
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

    }
}
