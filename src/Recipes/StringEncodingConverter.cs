using System;
using System.Globalization;

namespace Recipes;

/// <summary>
/// Maps special values to their keys and back.
/// </summary>
public class StringEncodingConverter : MarkupConverter<StringEncodingConverter> {
	/// <summary>
	/// Converts a value.
	/// </summary>
	/// <param name="value">The value produced by the binding source.</param>
	/// <param name="targetType">The type of the binding target property.</param>
	/// <param name="parameter">The converter parameter to use.</param>
	/// <param name="culture">The culture to use in the converter.</param>
	/// <returns>A converted value.</returns>
	public override object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) {
		// Null, non-string or content-less input gives an empty string instead of a mapped key.
		if (value is not string text || !StringExtensions.HasContent(text)) {
			return "";
		}
		return Strings.MapSpecialValueToKey(text);
	}

	/// <summary>
	/// Converts a value back.
	/// </summary>
	/// <param name="value">The value produced by the binding target.</param>
	/// <param name="targetType">The type to convert to.</param>
	/// <param name="parameter">The converter parameter to use.</param>
	/// <param name="culture">The culture to use in the converter.</param>
	/// <returns>A converted value.</returns>
	public override object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) {
		// Applies the same empty rule in reverse, so an empty edit stays empty.
		if (value is not string text || !StringExtensions.HasContent(text)) {
			return "";
		}
		return Strings.MapKeyToSpecialValue(text);
	}
}
