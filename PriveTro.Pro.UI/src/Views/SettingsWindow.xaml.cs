using System.Windows;

namespace PriveTro.Pro.UI.Views
{
    public partial class SettingsWindow : Window
    {
        public SettingsWindow()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult already closes a modal window; Close also covers the window
            // being shown non-modally.
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// The gains window shares the settings DataContext, so edits there are seen by the
        /// settings window, and it is modal to it.
        /// </summary>
        private void OpenSimGains_Click(object sender, RoutedEventArgs e)
        {
            // Reuse the settings window's DataContext so both windows
            // work on the same view model.
            var gainsWindow = new SimGainsWindow
            {
                Owner = this,
                DataContext = DataContext,
            };
            gainsWindow.ShowDialog();
        }
    }
}
