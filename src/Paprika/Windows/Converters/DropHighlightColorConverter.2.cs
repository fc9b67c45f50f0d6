using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace Paprika.Windows.Converters
{
	public partial class DropHighlightColorConverter
	{
		/// <summary>
		/// Paints an item that is under a drop (its highlight flag set) with the system's inactive
		/// selection brush, and anything else transparent.
		/// </summary>
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return value is true ? SystemColors.InactiveSelectionHighlightBrush : Brushes.Transparent;
		}
	}
}
