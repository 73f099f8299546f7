using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PriveTro.Pro.UI.ViewModels;

namespace PriveTro.Pro.UI.Views
{
    /// <summary>
    /// Window that displays a compact real-time telemetry overlay.
    /// </summary>
    public partial class TelemetryHudWindow : Window
    {
        /// <summary>
        /// Owned by this window and disposed when it closes.
        /// </summary>
        private readonly TelemetryMonitorViewModel _vm;

        public TelemetryHudWindow(TelemetryMonitorViewModel vm)
        {
            InitializeComponent();
            _vm = vm;
            DataContext = _vm;
        }

        /// <summary>
        /// Allow the user to drag the window by clicking on its background.
        /// </summary>
        private void Root_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove must only be called while the left button is held, or it throws.
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        private void OnCloseClick(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// Disposes the view model on close, so a new window needs a new view model instance.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            _vm?.Dispose();
            base.OnClosed(e);
        }
    }
}
