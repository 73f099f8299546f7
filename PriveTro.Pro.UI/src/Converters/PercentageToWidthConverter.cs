using System;
using System.Globalization;
using System.Windows.Data;

namespace PriveTro.Pro.UI.Converters
{
    /// <summary>
    /// Turns a percentage into a bar width: the ConverterParameter is the width of a full bar
    /// (100 %). The sign is dropped, so -40 % and 40 % give the same length, and values beyond
    /// 100 % are held to the full width. Example: 25 with parameter 200 gives 50.
    /// </summary>
    public class PercentageToWidthConverter : IValueConverter
    {
        /// <summary>
        /// Full-bar width used when no parameter is given.
        /// </summary>
        private const double DefaultFullWidth = 100.0;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            double percent;
            try { percent = System.Convert.ToDouble(value, CultureInfo.InvariantCulture); }
            catch { return 0.0; }
            if (double.IsNaN(percent)) return 0.0;

            double fullWidth = DefaultFullWidth;
            if (parameter != null
                && double.TryParse(parameter.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var w))
                fullWidth = w;

            return Math.Min(Math.Abs(percent), 100.0) / 100.0 * fullWidth;
        }

        /// <summary>
        /// Display-only; a width cannot be written back as a percentage.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
