/*
 * Reverse conversion for DropHighlightColorConverter always throws, so bindings that use it can
 * only convert toward the view.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Paprika.Windows.Converters
{
	public partial class DropHighlightColorConverter : IValueConverter
	{
		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	}
}
