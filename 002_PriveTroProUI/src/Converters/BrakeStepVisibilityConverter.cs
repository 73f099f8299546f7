using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using PriveTro.Pro.UI.ViewModels;

namespace PriveTro.Pro.UI.Converters
{
    /// <summary>
    /// Visible during the brake steps: detection, minimum, maximum and test.
    /// </summary>
    public class BrakeStepVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is CalibrationStep step)
            {
                return (step == CalibrationStep.DetectingBrake
                     || step == CalibrationStep.SettingBrakeMin
                     || step == CalibrationStep.SettingBrakeMax
                     || step == CalibrationStep.TestingBrake)
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
            // A null or non-step value, such as during binding setup, hides the element.
            return Visibility.Collapsed;
        }

        /// <summary>
        /// Display-only; a two-way binding would throw here.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
