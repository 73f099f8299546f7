using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using PriveTro.Pro.UI.ViewModels;

namespace PriveTro.Pro.UI.Converters
{
    /// <summary>
    /// Visible during the steering steps that read the detected axis live (centre, left end, 90° and test),
    /// so not while the axis is still being detected.
    /// </summary>
    public class SteeringAxisStepVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is CalibrationStep step)
            {
                return (step == CalibrationStep.CenterSteering
                     || step == CalibrationStep.TurnLeftMax
                     || step == CalibrationStep.Turn90ForVisual
                     || step == CalibrationStep.TestingSteering)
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
