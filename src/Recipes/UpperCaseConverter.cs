using System;
using System.Globalization;

namespace Recipes;

/// <summary>
/// Converter to use with XAML to convert a string into upper case
/// </summary>
public class UpperCaseConverter : MarkupConverter<UpperCaseConverter> {
	/// <summary>
	/// Converts a value.
	/// </summary>
	/// <param name="value">The value produced by the binding source.</param>
	/// <param name="targetType">The type of the binding target property.</param>
	/// <param name="parameter">The converter parameter to use.</param>
	/// <param name="culture">The culture to use in the converter.</param>
	/// <returns>A converted value. If the method returns null, the valid null value is used.</returns>
	public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) {
		// Non-strings give null; upper-casing follows the current culture.
		return (value as string)?.ToUpper(CultureInfo.CurrentCulture);
	}
}
