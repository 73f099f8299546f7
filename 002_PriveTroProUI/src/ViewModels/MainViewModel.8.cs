using System.Runtime.Versioning;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveTro.Pro.Core.Models;
using PriveTro.Pro.Core.Services;
using PriveTro.Pro.Core.Services.Audio;
using PriveTro.Pro.Core.Services.Backup;
using PriveTro.Pro.Core.Services.Devices.Betaflight;
using PriveTro.Pro.Core.Services.Devices.Elrs;
using PriveTro.Pro.Core.Services.Commands.Handlers;
using PriveTro.Pro.Core.Services.Commands;
using PriveTro.Pro.Core.Services.Crsf;
using PriveTro.Pro.Core.Services.Inputs;
using PriveTro.Pro.Core.Services.Media;
using PriveTro.Pro.Core.Services.Platform;
using PriveTro.Pro.Core.Services.Profiles;
using PriveTro.Pro.Core.Services.Routing;
using PriveTro.Pro.Core.Services.Protocols;
using PriveTro.Pro.Core.Services.Devices.Vtx;
using PriveTro.Pro.UI.Helpers;
using PriveTro.Pro.UI.Models;
using PriveTro.Pro.UI.ViewModels.Weather;
using PriveTro.Pro.Core.Services.Track.Export;
using System.Windows;
using PriveTro.Pro.UI.Views.Dialogs.Racing;
using System.IO.Ports;
using Velopack;
using PriveTro.Pro.UI.Interfaces;
using PriveTro.Pro.Core.Services.Telemetry;
using PriveTro.Pro.Core.Services.Telemetry.Diagnostics;
using PriveTro.Pro.Core.Services.Telemetry.Servers;
using Microsoft.Win32;
using PriveTro.Pro.UI.Views.Dialogs.Generators;
using PriveTro.Pro.UI.Services.UI;
using PriveTro.Pro.UI.Views.Update;
using PriveTro.Pro.UI.ViewModels.Setup;
using PriveTro.Pro.Core.Services.Updates;
using PriveTro.Pro.Core.Services.Platform.Security;
using System.Windows.Controls;
using PriveTro.Pro.Core.Services.Protocols.Local;
using PriveTro.Pro.Core.Services.DevTools;
using PriveTro.Pro.Core.Services.Chaos;
using PriveTro.Pro.Core.Enums;
using PriveTro.Pro.UI.ViewModels.Chaos;
using PriveTro.Pro.UI.Views.Dialogs.Chaos;
using PriveTro.Pro.UI.Services;
using System.Windows.Threading;
using Clipboard = System.Windows.Clipboard;
using PriveTro.Pro.UI.Views.Dialogs.Common;
using PriveTro.Pro.UI.ViewModels.Dialogs.Common;
using PriveTro.Pro.UI.Common.Extensions;
using PriveTro.Pro.Core.Services.Telemetry.Servers.Discord;
using System.Net.Http;
using System.Text.Json;
using PriveTro.Pro.UI.Views.Windows;
using PriveTro.Pro.Core.Services.Input;
using PriveTro.Pro.Core.Services.Simulation;
using PriveTro.Pro.UI.Views.Dialogs.Input;
using PriveTro.Pro.Core.Services.Hardware.Cameras;
using PriveTro.Pro.Core.Services.Hardware.Leds;

using NativeWindow = System.Windows.Window;

namespace PriveTro.Pro.UI.ViewModels
{
    public partial class MainViewModel : ObservableObject
    {
        /// <summary>
        /// Generated as an observable property; bindings must use the generated CameraCaptureTarget
        /// name, not this backing field.
        /// </summary>
        [ObservableProperty]
        private string _cameraCaptureTarget;

        /// <summary>
        /// Starts at zero like every int field here until something assigns it; the view shows
        /// whatever count is current.
        /// </summary>
        [ObservableProperty]
        private int _cameraCaptureRemaining;

        /// <summary>
        /// Null means no routing template is selected.
        /// </summary>
        [ObservableProperty]
        private RoutingTemplateInfo? _selectedRoutingTemplate;

        /// <summary>
        /// String fields without initialisers start as null, so bindings should tolerate a null
        /// value.
        /// </summary>
        [ObservableProperty]
        private string _routingStatus;

        [ObservableProperty]
        private string _routingLiveText;

        [ObservableProperty]
        private string _routingProfileCredits;

        [ObservableProperty]
        private string _vtxSelectedComPort;

        [ObservableProperty]
        private string _vtxStatusText;

        [ObservableProperty]
        private bool _vtxGenerateNewKey;

        [ObservableProperty]
        private string _elrsPhrase;

        [ObservableProperty]
        private string _elrsStatus;

        [ObservableProperty]
        private string _elrsResultIcon;

        [ObservableProperty]
        private string _elrsResultText;

        [ObservableProperty]
        private string _elrsResultColor;

        [ObservableProperty]
        private string _wifiSsidText;

        [ObservableProperty]
        private string _wifiSsidColor;

        [ObservableProperty]
        private string _flashStatus;

        /// <summary>
        /// IsArmed and IsInFailsafe both default to false at startup.
        /// </summary>
        [ObservableProperty]
        private bool _isArmed;

        [ObservableProperty]
        private bool _isInFailsafe;

        /// <summary>
        /// Zero is both the default and the value before any countdown is set.
        /// </summary>
        [ObservableProperty]
        private int _armingCountdown;

        [ObservableProperty]
        private bool _demoThrottleLimited;

        /// <summary>
        /// Starts with the product name so the window has a title before any later assignment.
        /// </summary>
        [ObservableProperty]
        private string _windowTitle = "PRIVETRO Pro";

        /// <summary>
        /// Changing this value also re-evaluates whether ResetCurrentProfileCommand can execute, so
        /// the reset action is only enabled while connected.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(ResetCurrentProfileCommand))]
        private bool _isConnected;

        /// <summary>
        /// Licence flags all start false until set elsewhere.
        /// </summary>
        [ObservableProperty] private bool _isPro;

        [ObservableProperty] private bool _isTrueFeelUnlocked;

        [ObservableProperty] private bool _isCommercialActive;
        [ObservableProperty] private bool _isCommercialExpired;
        /// <summary>
        /// Initialised to empty rather than null so bindings render nothing before licence status
        /// is known.
        /// </summary>
        [ObservableProperty] private string _commercialStatusText = "";

        /// <summary>
        /// Defaults to the disconnected text to match IsConnected starting false; assignments that
        /// change one should keep the other consistent.
        /// </summary>
        [ObservableProperty]
        private string _connectionStatus = "PRIVETRO DISCONNECTED";

        /// <summary>
        /// Initial safety text shown before any arming or failsafe state is reported.
        /// </summary>
        [ObservableProperty]
        private string _safetyStatus = "System Ready";

        /// <summary>
        /// Whether the app window is the foreground window.
        /// </summary>
        [ObservableProperty]
        private bool _isWindowFocused = true;


        /// <summary>
        /// True while the UI is waiting for the user to press a free VTX button to bind cycle-channel mode.
        /// </summary>
        [ObservableProperty]
        private bool _isCapturingShiftButton;

        /// <summary>
        /// UI hint text while capture is armed so users know what to press (and that pressing the active cycle button can switch channels).
        /// </summary>
        [ObservableProperty]
        private string _shiftCaptureStatus = "Free button required. Press your RC's free channel-next button.";

        /// <summary>
        /// Live steering value held for display only; no range is enforced here.
        /// </summary>
        [ObservableProperty]
        private double _steeringInput;

        /// <summary>
        /// Live throttle value held for display only; no range is enforced here.
        /// </summary>
        [ObservableProperty]
        private double _throttleInput;
    }
}
