using System.Windows;
using PriveTro.Pro.UI.Converters;
using PriveTro.Pro.UI.ViewModels;

namespace PriveTro.Pro.UI.Views
{
    public partial class AutoCalibrationView : Window
    {
        /// <summary>
        /// The converters must be in Resources before InitializeComponent, because the XAML looks
        /// them up by these keys while it loads.
        /// </summary>
        public AutoCalibrationView(AutoCalibrationViewModel viewModel)
        {
            // Register the SteeringStepVisibilityConverter in the resources
            Resources["SteeringStepVisibilityConverter"] = new SteeringStepVisibilityConverter();
            // Register the SteeringAxisStepVisibilityConverter in the resources
            Resources["SteeringAxisStepVisibilityConverter"] = new SteeringAxisStepVisibilityConverter();
            // Register the ThrottleStepVisibilityConverter in the resources
            Resources["ThrottleStepVisibilityConverter"] = new ThrottleStepVisibilityConverter();
            // Register the BrakeStepVisibilityConverter in the resources
            Resources["BrakeStepVisibilityConverter"] = new BrakeStepVisibilityConverter();
            // Register the PedalStepVisibilityConverter in the resources
            Resources["PedalStepVisibilityConverter"] = new PedalStepVisibilityConverter();
            // Register the WelcomeCompleteVisibilityConverter in the resources
            Resources["WelcomeCompleteVisibilityConverter"] = new WelcomeCompleteVisibilityConverter();
            // Register the UtilityStepVisibilityConverter in the resources
            Resources["UtilityStepVisibilityConverter"] = new UtilityStepVisibilityConverter();
            // Register the StartButtonVisibilityConverter in the resources
            Resources["StartButtonVisibilityConverter"] = new StartButtonVisibilityConverter();
            // Register the StepToButtonTextConverter in the resources
            Resources["StepToButtonTextConverter"] = new LocalizedStepToButtonTextConverter();
            // Register the PercentageToWidthConverter in the resources
            Resources["PercentageToWidthConverter"] = new PercentageToWidthConverter();
            
            // DataContext is set after the XAML loads, so bindings resolve once against the view
            // model.
            InitializeComponent();
            DataContext = viewModel;
            
            // Subscribe to the close calibration window event
            viewModel.CloseCalibrationWindow += () => this.Close();
            // The wizard's polling timers stop when the window closes, however it is closed.
            Closed += (_, _) => viewModel.Dispose();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Ask for confirmation before closing
            var viewModel = DataContext as AutoCalibrationViewModel;
            // Falls back to English text when there is no view model or its localization service
            // is missing.
            var result = MessageBox.Show(
                viewModel?.LocalizationService["ConfirmCalibrationCancel"] ?? "Are you sure you want to cancel the calibration?", 
                viewModel?.LocalizationService["Confirmation"] ?? "Confirmation", 
                MessageBoxButton.YesNo, 
                MessageBoxImage.Question);
                
            if (result == MessageBoxResult.Yes)
            {
                // Close the window
                this.Close();
            }
        }
    }
}
