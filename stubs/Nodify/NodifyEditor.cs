// Stand-in for NodifyEditor, the node-editor control of the Nodify library, which the package
// registry does not serve. It keeps only what the routing editor window uses: it places each node
// on a canvas at the node's Location, draws the Connections with the ConnectionTemplate under the
// nodes, and zooms (ZoomIn, ZoomOut, FitToScreen). There is no panning, node dragging, selection
// or connector dragging; connections are made through the view model's commands.
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace Nodify;

public class NodifyEditor : ItemsControl
{
    private const double ZoomStep = 1.2;
    private const double MinZoom = 0.1;
    private const double MaxZoom = 4.0;
    // Space kept around the nodes when fitting them to the view.
    private const double FitMargin = 20.0;

    public static readonly DependencyProperty ConnectionsProperty =
        DependencyProperty.Register(nameof(Connections), typeof(IEnumerable), typeof(NodifyEditor));

    public static readonly DependencyProperty ConnectionTemplateProperty =
        DependencyProperty.Register(nameof(ConnectionTemplate), typeof(DataTemplate), typeof(NodifyEditor));

    private readonly ScaleTransform _scale = new();
    private readonly TranslateTransform _offset = new();

    /// <summary>The edges drawn under the nodes, one ConnectionTemplate each.</summary>
    public IEnumerable? Connections
    {
        get => (IEnumerable?)GetValue(ConnectionsProperty);
        set => SetValue(ConnectionsProperty, value);
    }

    public DataTemplate? ConnectionTemplate
    {
        get => (DataTemplate?)GetValue(ConnectionTemplateProperty);
        set => SetValue(ConnectionTemplateProperty, value);
    }

    private static readonly ItemsPanelTemplate CanvasPanel = CreateCanvasPanel();
    private static readonly ControlTemplate EditorTemplate = CreateTemplate();

    /// <summary>
    /// Set as local values, so the themes' ItemsControl style does not replace them.
    /// </summary>
    public NodifyEditor()
    {
        ItemsPanel = CanvasPanel;
        Template = EditorTemplate;
    }

    private static ItemsPanelTemplate CreateCanvasPanel()
    {
        var panel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(Canvas)));
        panel.Seal();
        return panel;
    }

    /// <summary>
    /// The nodes and the connections share one canvas whose origin is the graph's (0,0); the
    /// zoom and the offset are applied to both as a whole.
    /// </summary>
    private static ControlTemplate CreateTemplate()
    {
        var connections = new FrameworkElementFactory(typeof(ItemsControl));
        connections.SetValue(ItemsControl.ItemsPanelProperty, CanvasPanel);
        connections.SetBinding(ItemsControl.ItemsSourceProperty,
            new Binding(nameof(Connections)) { RelativeSource = RelativeSource.TemplatedParent });
        connections.SetBinding(ItemsControl.ItemTemplateProperty,
            new Binding(nameof(ConnectionTemplate)) { RelativeSource = RelativeSource.TemplatedParent });

        var content = new FrameworkElementFactory(typeof(Grid), "PART_Content");
        content.AppendChild(connections);
        content.AppendChild(new FrameworkElementFactory(typeof(ItemsPresenter)));

        var root = new FrameworkElementFactory(typeof(Border));
        root.SetValue(ClipToBoundsProperty, true);
        root.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
        root.AppendChild(content);

        var template = new ControlTemplate(typeof(NodifyEditor)) { VisualTree = root };
        template.Seal();
        return template;
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        if (GetTemplateChild("PART_Content") is UIElement content)
            content.RenderTransform = new TransformGroup { Children = { _scale, _offset } };
    }

    /// <summary>Each node's container follows the node's Location (a Point).</summary>
    protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
    {
        base.PrepareContainerForItemOverride(element, item);
        if (element is FrameworkElement container)
        {
            container.SetBinding(Canvas.LeftProperty, new Binding("Location.X") { Source = item });
            container.SetBinding(Canvas.TopProperty, new Binding("Location.Y") { Source = item });
        }
    }

    public void ZoomIn() => ZoomAroundCentre(_scale.ScaleX * ZoomStep);

    public void ZoomOut() => ZoomAroundCentre(_scale.ScaleX / ZoomStep);

    /// <summary>
    /// Zooms and moves the view so that the area (by default the box around all nodes) fills it,
    /// centred. Does nothing while there is no node or the editor has no size yet.
    /// </summary>
    public void FitToScreen(Rect? area = null)
    {
        var bounds = area ?? NodesBounds();
        if (bounds.IsEmpty || ActualWidth <= 0 || ActualHeight <= 0) return;
        bounds.Inflate(FitMargin, FitMargin);

        var zoom = Math.Clamp(Math.Min(ActualWidth / bounds.Width, ActualHeight / bounds.Height), MinZoom, MaxZoom);
        SetViewport(zoom,
            (ActualWidth - bounds.Width * zoom) / 2 - bounds.X * zoom,
            (ActualHeight - bounds.Height * zoom) / 2 - bounds.Y * zoom);
    }

    private Rect NodesBounds()
    {
        var bounds = Rect.Empty;
        foreach (var item in Items)
        {
            if (ItemContainerGenerator.ContainerFromItem(item) is not FrameworkElement c) continue;
            var x = Canvas.GetLeft(c);
            var y = Canvas.GetTop(c);
            bounds.Union(new Rect(double.IsNaN(x) ? 0 : x, double.IsNaN(y) ? 0 : y, c.ActualWidth, c.ActualHeight));
        }
        return bounds;
    }

    /// <summary>The graph point under the middle of the view stays there.</summary>
    private void ZoomAroundCentre(double zoom)
    {
        zoom = Math.Clamp(zoom, MinZoom, MaxZoom);
        var cx = ActualWidth / 2;
        var cy = ActualHeight / 2;
        var graphX = (cx - _offset.X) / _scale.ScaleX;
        var graphY = (cy - _offset.Y) / _scale.ScaleY;
        SetViewport(zoom, cx - graphX * zoom, cy - graphY * zoom);
    }

    private void SetViewport(double zoom, double offsetX, double offsetY)
    {
        _scale.ScaleX = _scale.ScaleY = zoom;
        _offset.X = offsetX;
        _offset.Y = offsetY;
    }
}
