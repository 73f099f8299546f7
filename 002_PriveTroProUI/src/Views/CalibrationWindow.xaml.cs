using System.Windows;

namespace PriveTro.Pro.UI.Views
{
    public partial class CalibrationWindow : Window
    {
        /// <summary>
        /// Code-behind only loads the XAML.
        /// </summary>
        public CalibrationWindow()
        {
            InitializeComponent();
        }
    }
}
