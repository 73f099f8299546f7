/*
 * Loads its markup and closes when its button is clicked; it has no other logic.
 */
using System.Windows;

namespace PriveTro.Pro.UI.Views
{
    public partial class CameraServoWindow : Window
    {
        public CameraServoWindow()
        {
            InitializeComponent();
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
