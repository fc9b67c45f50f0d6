/*
 * One-way converter that maps a boolean to a brush: true gives the brush passed as converter
 * parameter, and false or a non-boolean value gives a transparent brush.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace Paprika.Windows.Converters
{
	public class BoolToColorConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// This is checked before the value, so a missing brush parameter throws even for
			// non-boolean input.
			Brush colorOnTrue = parameter as Brush ?? throw new Exception("parameter needs to be a color.");

			if (!(value is bool))
				return Brushes.Transparent;

			var wsIsActive = (bool)value;
			return wsIsActive ? colorOnTrue : Brushes.Transparent;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	}
}
