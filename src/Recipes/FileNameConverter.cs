using System;
using System.Globalization;
using System.IO;

namespace Recipes;

/// <summary>
/// Returns the file name of a path
/// </summary>
internal class FileNameConverter : MarkupConverter<FileNameConverter> {
	/// <summary>
	/// Converts a value.
	/// </summary>
	/// <param name="value">The value produced by the binding source.</param>
	/// <param name="targetType">The type of the binding target property.</param>
	/// <param name="parameter">The converter parameter to use.</param>
	/// <param name="culture">The culture to use in the converter.</param>
	/// <returns>A converted value. If the method returns null, the valid null value is used.</returns>
	public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) {
		// A non-string gives null; Path.GetFileName returns the text after the last directory
		// separator.
		var stringValue = value as string;
		if (stringValue == null) {
			return null;
		}
		return Path.GetFileName(stringValue);
	}
}
