/*
 * Shows the pedal radio question only while the wizard is on one of the eight throttle or brake
 * steps, DetectingThrottle through TestingBrake. For every other step, and for any value that is
 * not a CalibrationStep, the question is collapsed.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using PriveTro.Pro.UI.ViewModels;

namespace PriveTro.Pro.UI.Converters
{
    /// <summary>
    /// Visibilité pour la question radio des pédales.
    /// Visible durant les étapes d'accélérateur et de frein.
    /// </summary>
    public class PedalStepVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is CalibrationStep step)
            {
                // Each step is named rather than compared by enum value, so the result does not
                // depend on declaration order. The neighbouring TestingSteering and
                // ConfiguringShiftButtons give Collapsed.
                return (step == CalibrationStep.DetectingThrottle
                     || step == CalibrationStep.SettingThrottleMin
                     || step == CalibrationStep.SettingThrottleMax
                     || step == CalibrationStep.TestingThrottle
                     || step == CalibrationStep.DetectingBrake
                     || step == CalibrationStep.SettingBrakeMin
                     || step == CalibrationStep.SettingBrakeMax
                     || step == CalibrationStep.TestingBrake)
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
            // Collapsed rather than Hidden, so the question takes no layout space when absent.
            return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // One-way only; a two-way binding would throw.
            throw new NotSupportedException();
        }
    }
}
