using System;
using System.Globalization;

namespace Recipes;

/// <summary>
/// Converter to use with XAML to convert an integer into a boolean
/// </summary>
internal class IntToBoolConverter : MarkupConverter<IntToBoolConverter> {
	/// <summary>
	/// Converts a value.
	/// </summary>
	/// <param name="value">The value produced by the binding source.</param>
	/// <param name="targetType">The type of the binding target property.</param>
	/// <param name="parameter">The converter parameter to use.</param>
	/// <param name="culture">The culture to use in the converter.</param>
	/// <returns>A converted value. If the method returns null, the valid null value is used.</returns>
	public override object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) {
		// The unboxing cast throws on null or on any value that is not a boxed int.
		return (int)value != 0;
	}
}
