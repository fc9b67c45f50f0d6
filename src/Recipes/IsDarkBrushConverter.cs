using System;
using System.Globalization;
using System.Windows.Media;

namespace Recipes;

/// <summary>
/// Determines if a brush color is considered dark (so white looks better)
/// </summary>
public class IsDarkBrushConverter : MarkupConverter<IsDarkBrushConverter> {
	/// <summary>
	/// Converts a value.
	/// </summary>
	/// <param name="value">The value produced by the binding source.</param>
	/// <param name="targetType">The type of the binding target property.</param>
	/// <param name="parameter">The converter parameter to use.</param>
	/// <param name="culture">The culture to use in the converter.</param>
	/// <returns>A converted value. If the method returns null, the valid null value is used.</returns>
	public override object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => IsDark(value);

	/// <summary>
	/// Determines if a brush is dark or pale.
	/// </summary>
	/// <param name="value">The brush to test.</param>
	/// <returns>Whether the brush is a dark solid color.</returns>
	public static bool IsDark(object? value) {
		// Sums the three channels, ranging from 0 to 765; a sum of 384 or less counts as dark. For
		// example, (128,128,128) sums to 384 and is dark, while (128,128,129) is pale. Non-solid
		// brushes are never dark.
		if (value is not SolidColorBrush brush) {
			return false;
		}
		var color = brush.Color;
		var coloradjust = color.R + color.G + color.B;
		return coloradjust <= 384;
	}
}
