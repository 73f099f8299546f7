using System.Windows;

namespace PriveTro.Pro.UI.Views
{
    public partial class ElrsRxReminderWindow : Window
    {
        public ElrsRxReminderWindow()
        {
            InitializeComponent();
        }

        /// <summary>True when the user ticked the "don't show again" box.</summary>
        public bool DontShowAgain => DontShow.IsChecked == true;

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // The caller reads DontShowAgain after the dialog returns true.
            DialogResult = true;
            Close();
        }
    }
}
