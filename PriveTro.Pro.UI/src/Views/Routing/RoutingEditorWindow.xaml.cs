/*
 * Hosts a routing editor bound to a view model, refits the editor view on load, on resize and on
 * the fit and arrange buttons, and guards closing when the view model reports unsaved changes. The
 * view model can ask the window to close through an event, and once the window has closed it stops
 * the view model. Resize refits go through a 150 ms timer that restarts on each size change, so
 * only the last change in a burst triggers a fit. On close with changes the user may cancel,
 * discard, overwrite or save under a new name. A failed save keeps the window open.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using PriveTro.Pro.UI.ViewModels.Routing;

namespace PriveTro.Pro.UI.Views.Routing;

public partial class RoutingEditorWindow : System.Windows.Window
{
    private readonly RoutingEditorViewModel _vm;
    private readonly DispatcherTimer _fitDebounce;
    /// <summary>
    /// Set after a successful save on close; once set, later Closing events skip the prompts.
    /// </summary>
    private bool _confirmedClose;

    public RoutingEditorWindow(RoutingEditorViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
        _vm.CloseRequested += OnCloseRequested;
        // Runs after any close, whether the user closed the window or the view model requested it.
        Closed += (_, _) => _vm.Stop();

        _fitDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
        // The timer stops itself on its first tick, so each restart yields exactly one fit.
        _fitDebounce.Tick += (_, _) => { _fitDebounce.Stop(); FitAll(); };
    }

    public string? SavedTemplateId => _vm.SavedTemplateId;

    private void OnCloseRequested()
        => Dispatcher.Invoke(Close);

    private void FitAll()
    {
        // Deferred so the editor has its laid-out size when fitting.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            try { Editor.FitToScreen(null); } catch { /* nothing to fit yet */ }
        }), DispatcherPriority.Background);
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
        => FitAll();

    private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Debounced: don't refit on every pixel of a resize drag.
        _fitDebounce.Stop();
        // Stop then Start resets the countdown: size changes arriving every 20 ms keep pushing the
        // tick back, and the fit runs 150 ms after the last one.
        _fitDebounce.Start();
    }

    private void ZoomIn_Click(object sender, RoutedEventArgs e) => Editor.ZoomIn();

    private void ZoomOut_Click(object sender, RoutedEventArgs e) => Editor.ZoomOut();

    private void Fit_Click(object sender, RoutedEventArgs e) => FitAll();

    /// <summary>
    /// Arrange only refits the view here, the same as Fit.
    /// </summary>
    private void Arrange_Click(object sender, RoutedEventArgs e) => FitAll();

    private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // No prompt when a save already succeeded or nothing changed.
        if (_confirmedClose || !_vm.IsModified) return;

        var confirm = MessageBox.Show(this,
            "You have unsaved changes. They will be lost.\n\nSave before closing?",
            "Routing editor", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
        if (confirm == MessageBoxResult.Cancel) { e.Cancel = true; return; }
        // No means discard, and the close goes ahead unsaved.
        if (confirm == MessageBoxResult.No) return;

        var overwrite = MessageBox.Show(this,
            $"Overwrite the profile \"{_vm.TemplateName}\"?\n\nYes = overwrite\nNo = save under a new name",
            "Save profile", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        if (overwrite == MessageBoxResult.Cancel) { e.Cancel = true; return; }

        // Yes on the overwrite prompt keeps the current template name.
        string name = _vm.TemplateName;
        if (overwrite == MessageBoxResult.No)
        {
            // Save under a new name.
            var prompt = new TextPromptWindow("New profile name", _vm.TemplateName + " copy")
            {
                Owner = this
            };
            // Cancelling the prompt or entering only blanks aborts the close instead of saving;
            // Value is already trimmed.
            if (prompt.ShowDialog() != true || string.IsNullOrWhiteSpace(prompt.Value))
            { e.Cancel = true; return; }
            name = prompt.Value;
        }

        // On failure the view model's Status holds the reason, and the window stays open.
        if (!_vm.SaveProfile(name))
        {
            MessageBox.Show(this, $"Could not save:\n{_vm.Status}", "Save profile",
                MessageBoxButton.OK, MessageBoxImage.Error);
            e.Cancel = true;
            return;
        }
        _confirmedClose = true;
    }
}
