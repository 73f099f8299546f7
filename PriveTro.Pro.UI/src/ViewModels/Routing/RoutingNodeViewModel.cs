/*
 * Holds one routing node's editable settings and the short Summary label built from them. Every
 * node carries all three setting groups, but Kind picks which group RefreshSummary formats, and
 * setter hooks keep Summary in step with the displayed settings.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PriveTro.Pro.UI.ViewModels.Routing;

public partial class RoutingNodeViewModel : ObservableObject
{
    public string NodeId { get; set; } = "";
    [ObservableProperty] private Point _location;
    [ObservableProperty] private string _title = "";
    [ObservableProperty] private string _summary = "";
    public RoutingNodeKind Kind { get; set; }
    public ObservableCollection<RoutingConnectorViewModel> Input { get; } = new();
    public ObservableCollection<RoutingConnectorViewModel> Output { get; } = new();

    /// <summary>
    /// These flags are computed from Kind and raise no notifications; Kind is a plain property, so
    /// Summary follows a Kind change only on the next RefreshSummary call.
    /// </summary>
    public bool IsInput => Kind == RoutingNodeKind.Input;
    public bool IsMixer => Kind == RoutingNodeKind.Mixer;
    public bool IsOutput => Kind == RoutingNodeKind.Output;

    /// <summary>
    /// Defaults give a keyboard button input, an upward momentary mixer at 60 with gain 1.0, and a
    /// servo on channel 3 with Us values 1000, 1500 and 2000; nothing here keeps min, center and
    /// max in order.
    /// </summary>
    [ObservableProperty] private string _inProviderId = "keyboard";
    [ObservableProperty] private string _inType = "button";
    [ObservableProperty] private string _inSourceKey = "";
    [ObservableProperty] private string _mixMode = "momentary";
    [ObservableProperty] private string _mixDirection = "up";
    [ObservableProperty] private double _mixRate = 60;
    [ObservableProperty] private double _mixGain = 1.0;
    [ObservableProperty] private int _outChannel = 3;
    [ObservableProperty] private string _outType = "servo";
    [ObservableProperty] private string _outSafetyRole = "";
    [ObservableProperty] private int _outMinUs = 1000;
    [ObservableProperty] private int _outCenterUs = 1500;
    [ObservableProperty] private int _outMaxUs = 2000;
    [ObservableProperty] private bool _outUseCalibration;

    /// <summary>
    /// Each hook re-runs RefreshSummary so the canvas label tracks edits. InType, MixGain, the Us
    /// limits and OutSafetyRole have no hook, as the text does not show them.
    /// </summary>
    partial void OnTitleChanged(string value) => RefreshSummary();
    /// <summary>
    /// The generated setter calls these hooks only when the new value differs from the old one, so
    /// assigning an equal value leaves Summary untouched.
    /// </summary>
    partial void OnInProviderIdChanged(string value) => RefreshSummary();
    partial void OnInSourceKeyChanged(string value) => RefreshSummary();
    partial void OnMixModeChanged(string value) => RefreshSummary();
    partial void OnMixDirectionChanged(string value) => RefreshSummary();
    partial void OnMixRateChanged(double value) => RefreshSummary();
    partial void OnOutChannelChanged(int value) => RefreshSummary();
    partial void OnOutTypeChanged(string value) => RefreshSummary();
    partial void OnOutUseCalibrationChanged(bool value) => RefreshSummary();

    /// <summary>
    /// Title does not change the text, but Title changes still rebuild it through this method.
    /// </summary>
    public void RefreshSummary()
    {
        // Example: a Mixer with MixMode momentary, direction up and MixRate 59.6 reads "momentary
        // up 60/s", since the 0 format rounds; any other mode shows only its name. An Output on
        // channel 3 with calibration reads "CH3 servo (cal)".
        Summary = Kind switch
        {
            RoutingNodeKind.Input => $"{InProviderId} : {InSourceKey}",
            RoutingNodeKind.Mixer => MixMode == "momentary" ? $"{MixMode} {MixDirection} {MixRate:0}/s" : MixMode,
            RoutingNodeKind.Output => $"CH{OutChannel} {OutType}{(OutUseCalibration ? " (cal)" : "")}",
            _ => "",
        };
    }
}
