using System;
using System.Globalization;
using System.Windows;

namespace Recipes;

/// <summary>
/// Converts a recipe into a Visibility if its image can be displayed.
/// </summary>
internal class ImageVisibilityConverter : MarkupConverter<ImageVisibilityConverter> {
	/// <summary>
	/// Converts a value.
	/// </summary>
	/// <param name="value">The value produced by the binding source.</param>
	/// <param name="targetType">The type of the binding target property.</param>
	/// <param name="parameter">The converter parameter to use.</param>
	/// <param name="culture">The culture to use in the converter.</param>
	/// <returns>A converted value. If the method returns null, the valid null value is used.</returns>
	public override object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) {
		// Shows the image area when a source file exists; otherwise the placeholder setting
		// decides.
		if (value == null) {
			return Visibility.Collapsed;
		}
		var recipe = value as Recipe4;
		if (recipe != null && ImageService.Instance.FindSourceFilePath(recipe, false) != null) {
			return Visibility.Visible;
		}
		return AppSettings2.ShowImagePlaceholder2 ? Visibility.Visible : Visibility.Collapsed;
	}
}
