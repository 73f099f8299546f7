/*
 * A calibration window bound to BuggyCalibrationViewModel. It lets the view model close the window
 * through CloseAction unless that action was already set, and disposes the view model once the
 * window has closed.
 */
using System.Windows;
using PriveTro.Pro.UI.ViewModels;

namespace PriveTro.Pro.UI.Views;

public partial class BuggyCalibrationView : Window
{
    private readonly BuggyCalibrationViewModel _viewModel;

    public BuggyCalibrationView(BuggyCalibrationViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;

        // Wire the close action only if it hasn't been overridden
        if (viewModel.CloseAction is null)
            viewModel.CloseAction = Close;
    }

    protected override void OnClosed(System.EventArgs e)
    {
        // OnClosed runs whichever way the window closes, so the view model is disposed on every
        // path.
        _viewModel?.Dispose();
        base.OnClosed(e);
    }
}
