using System;
using System.Globalization;
using System.Windows;

namespace Recipes;

/// <summary>
/// Converter to use with XAML to show an element only when the value is null
/// </summary>
internal class NullToVisibilityConverter : MarkupConverter<NullToVisibilityConverter> {
	/// <summary>
	/// Converts a value.
	/// </summary>
	/// <param name="value">The value produced by the binding source.</param>
	/// <param name="targetType">The type of the binding target property.</param>
	/// <param name="parameter">The converter parameter to use.</param>
	/// <param name="culture">The culture to use in the converter.</param>
	/// <returns>A converted value. If the method returns null, the valid null value is used.</returns>
	public override object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) {
		// Visible only for null; any value, including an empty string, collapses the element.
		return value == null ? Visibility.Visible : Visibility.Collapsed;
	}
}
