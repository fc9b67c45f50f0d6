/*
 * Chooses a text brush: the system highlight text brush when the bound value is true, otherwise
 * the brush passed as the converter parameter.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace Paprika.Windows.Converters
{
    public class TextColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            Brush highlighted = parameter as Brush;
            // The parameter is required even when the value is true, since this check runs first.
            if (highlighted == null)
                throw new Exception("Need 'Brush' parameter");

            bool highlight = false;
            // Non-bool values, including null, count as not highlighted.
            if (value is bool)
                highlight = (bool)value;

            if (highlight)
                return SystemColors.HighlightTextBrush;
            else
                return highlighted;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
