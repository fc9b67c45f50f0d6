using System;
using System.Globalization;
using System.Windows;

namespace Recipes;

/// <summary>
/// Shows an element only for a non-empty string.
/// </summary>
public class StringToVisibilityConverter : MarkupConverter<StringToVisibilityConverter> {
	/// <summary>
	/// Converts a value.
	/// </summary>
	/// <param name="value">The value produced by the binding source.</param>
	/// <param name="targetType">The type of the binding target property.</param>
	/// <param name="parameter">The converter parameter to use.</param>
	/// <param name="culture">The culture to use in the converter.</param>
	/// <returns>A converted value. If the method returns null, the valid null value is used.</returns>
	public override object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) {
		var stringValue = value as string;
		// A null string or an empty one collapses; whitespace still shows.
		if (stringValue != null && !string.IsNullOrEmpty(stringValue)) {
			return Visibility.Visible;
		}
		return Visibility.Collapsed;
	}
}
