/*
 * Shows a bound DateTime as short date text, or the localized no-date string when the value is
 * null or not a DateTime; converting back throws.
 */
using System;
using System.Windows.Data;
using Strings = Paprika.Localization.Strings;

namespace Paprika.Windows.Converters
{
    public class DateConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            DateTime? dateTime = value as DateTime?;

            // ToShortDateString formats with the current thread culture, not the culture argument.
            string dateString = dateTime?.ToShortDateString();

            if (dateString == null)
                dateString = Strings.NoDate;

            return dateString;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
