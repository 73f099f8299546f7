using System.Windows;
using PriveTro.Pro.UI.ViewModels;

namespace PriveTro.Pro.UI.Views
{
    public partial class CalibrationWindow : Window
    {
        /// <summary>
        /// Code-behind loads the XAML and stops the view model's polling timer on close.
        /// </summary>
        public CalibrationWindow()
        {
            InitializeComponent();
            // The polling timer stops when the window closes, however it is closed.
            Closed += (_, _) => (DataContext as CalibrationViewModel)?.CancelCalibrationCommand.Execute(null);
        }
    }
}
