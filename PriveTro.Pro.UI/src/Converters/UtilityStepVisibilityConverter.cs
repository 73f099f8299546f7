/*
 * Shows the utility-button radio question while the wizard configures shift buttons or detects any
 * of the six Aux buttons. It collapses the question for every other step and for any value that is
 * not a CalibrationStep.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using PriveTro.Pro.UI.ViewModels;

namespace PriveTro.Pro.UI.Converters
{
    /// <summary>
    /// Visibilité pour la question radio des boutons utilitaires.
    /// Visible durant la configuration des boutons de vitesse et la détection des boutons Aux.
    /// </summary>
    public class UtilityStepVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is CalibrationStep step)
            {
                // These seven steps are named one by one, so reordering the enum does not change
                // the result. TestingBrake just before them and Complete just after both give
                // Collapsed.
                return (step == CalibrationStep.ConfiguringShiftButtons
                     || step == CalibrationStep.DetectingAux1
                     || step == CalibrationStep.DetectingAux2
                     || step == CalibrationStep.DetectingAux3
                     || step == CalibrationStep.DetectingAux4
                     || step == CalibrationStep.DetectingAux5
                     || step == CalibrationStep.DetectingAux6)
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
            // Null or non-step input collapses the question, so it takes no layout space.
            return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only one-way bindings are supported.
            throw new NotSupportedException();
        }
    }
}
