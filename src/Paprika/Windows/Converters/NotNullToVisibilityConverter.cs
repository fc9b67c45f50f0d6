/*
 * Shows an element only while the bound value is null and collapses it otherwise. Reverse
 * conversion returns Binding.DoNothing, so the source is left untouched.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Paprika.Windows.Converters
{
	class NotNullToVisibilityConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return value == null ? Visibility.Visible : Visibility.Collapsed;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return Binding.DoNothing;
		}
	}
}
