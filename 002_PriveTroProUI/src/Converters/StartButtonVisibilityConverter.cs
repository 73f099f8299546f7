using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using PriveTro.Pro.UI.ViewModels;

namespace PriveTro.Pro.UI.Converters
{
    /// <summary>
    /// Visible only on the Welcome step, where the wizard is started.
    /// </summary>
    public class StartButtonVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is CalibrationStep step)
            {
                return (step == CalibrationStep.Welcome)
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
