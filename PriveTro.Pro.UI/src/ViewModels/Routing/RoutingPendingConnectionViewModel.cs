using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;

namespace PriveTro.Pro.UI.ViewModels.Routing;

/// <summary>Временное ребро во время перетаскивания (Source только что выбран, указатель следует).</summary>
public sealed class RoutingPendingConnectionViewModel
{
    private RoutingConnectorViewModel? _source;

    public RoutingPendingConnectionViewModel(RoutingEditorViewModel editor)
    {
        // Only the latest drag start is kept. A cancelled drag leaves the old source in place
        // until the next start overwrites it.
        StartedCommand = new RelayCommand<RoutingConnectorViewModel>(s => _source = s);
        CompletedCommand = new RelayCommand<RoutingConnectorViewModel>(t =>
        {
            // A drop with no recorded start, or with no port under the pointer, does nothing.
            // Whether the pair is valid is left to TryConnect.
            if (_source != null && t != null)
                editor.TryConnect(_source, t);
        });
    }

    /// <summary>Срабатывает, когда пользователь начинает тянуть с порта.</summary>
    public ICommand StartedCommand { get; }
    /// <summary>Срабатывает на отпускании мыши над другим портом.</summary>
    public ICommand CompletedCommand { get; }
}
