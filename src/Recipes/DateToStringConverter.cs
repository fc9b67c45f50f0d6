using System;
using System.Globalization;

namespace Recipes;

/// <summary>
/// Converts a date into a short date string.
/// </summary>
public class DateToStringConverter : MarkupConverter<DateToStringConverter> {
	/// <summary>
	/// Converts a value.
	/// </summary>
	/// <param name="value">The value produced by the binding source.</param>
	/// <param name="targetType">The type of the binding target property.</param>
	/// <param name="parameter">The converter parameter to use.</param>
	/// <param name="culture">The culture to use in the converter.</param>
	/// <returns>A converted value.</returns>
	public override object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) {
		// Anything that is not a DateTime, null included, shows the fallback string.
		var date = value as DateTime?;
		return date?.ToShortDateString() ?? Strings.PrepStepsText;
	}
}
