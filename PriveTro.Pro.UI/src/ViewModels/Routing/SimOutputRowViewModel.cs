/*
 * Holds one simulated output row: OutputId and Label are plain properties without notification,
 * while Percent, Pwm and Us raise change notifications when set.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace PriveTro.Pro.UI.ViewModels.Routing;

/// <summary>Строка симулированного выхода: имя выхода, % (0–100), ШИМ, мкс.</summary>
public partial class SimOutputRowViewModel : ObservableObject
{
    public string OutputId { get; set; } = "";
    public string Label { get; set; } = "";
    [ObservableProperty] private double _percent;
    [ObservableProperty] private int _pwm;
    [ObservableProperty] private int _us;
}
