/*
 * Turns the current calibration step into the localized label for the wizard's action button. Each
 * step is matched to a resource key, and the text is looked up through the LocalizationService on
 * every call. A value that is not a CalibrationStep gets the "Next" label. The binding can only go
 * one way, since ConvertBack throws.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using PriveTro.Pro.UI.Services;
using PriveTro.Pro.UI.ViewModels;

namespace PriveTro.Pro.UI.Converters
{
    /// <summary>
    /// Retourne la chaine de texte du bouton à afficher selon l'étape
    /// en cours de calibration : 
    ///     - Suivant (Continue, Next)
    ///     - Minimum (Min)
    ///     - Maximum (Max)
    ///     - Terminer (Finish, End)
    /// </summary>
    public class LocalizedStepToButtonTextConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The service is fetched from the application's service locator on each conversion, so
            // the converter keeps no state of its own.
            var loc = App.GetService<LocalizationService>();

            string txt;

            if (value is CalibrationStep step)
            {
                switch (step)
                {
                    case CalibrationStep.Welcome:
                        txt = loc["Start"];
                        break;
                    case CalibrationStep.DetectingSteering:
                        txt = loc["Next"];
                        break;
                    // Several steps share a key: Next, Continue, SetMinimum and SetMaximum each
                    // serve more than one step, so changing one of those texts changes every step
                    // that uses it.
                    case CalibrationStep.CenterSteering:
                        txt = loc["SteeringCentered"];
                        break;
                    case CalibrationStep.TurnLeftMax:
                        txt = loc["LeftPositionRecorded"];
                        break;
                    case CalibrationStep.Turn90ForVisual:
                        txt = loc["Continue"];
                        break;
                    case CalibrationStep.DetectingThrottle:
                        txt = loc["Next"];
                        break;
                    case CalibrationStep.SettingThrottleMin:
                        txt = loc["SetMinimum"];
                        break;
                    case CalibrationStep.SettingThrottleMax:
                        txt = loc["SetMaximum"];
                        break;
                    case CalibrationStep.TestingThrottle:
                        txt = loc["Continue"];
                        break;
                    case CalibrationStep.DetectingBrake:
                        txt = loc["Next"];
                        break;
                    case CalibrationStep.SettingBrakeMin:
                        txt = loc["SetMinimum"];
                        break;
                    case CalibrationStep.SettingBrakeMax:
                        txt = loc["SetMaximum"];
                        break;
                    case CalibrationStep.TestingBrake:
                        txt = loc["Continue"];
                        break;
                    case CalibrationStep.Complete:
                        txt = loc["Finish"];
                        break;

                    // Steps without their own case end here and show "Next". These are
                    // TestingSteering, ConfiguringShiftButtons and the six Aux detection steps.
                    default:
                        txt = loc["Next"];
                        break;
                }
                return txt;
            }
            else
            {
                // A null or non-step value, for example before the binding source is set, still
                // gives the button the "Next" text rather than nothing.
                return loc["Next"];
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only one-way bindings are supported, so a two-way binding on this converter would
            // throw here.
            throw new NotSupportedException();
        }
    }
}
