/*
 * Converts a recipe into its source bitmap, or into a placeholder drawing tinted with the theme
 * background brush when no bitmap loads.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Recipes;

/// <summary>
/// Converts a recipe into its image, or a placeholder image.
/// </summary>
internal class ImageFallbackConverter : IValueConverter {
	public object Convert(object value, Type targetType, object? parameter, CultureInfo culture) {
		var recipe = (Recipe4)value;
		var bitmap = ImageService.Instance.LoadSourceBitmap(recipe, false);
		if (bitmap != null) {
			return bitmap;
		}

		var imageName = "TransparencyDarkDrawingImage";
		var tint = ThemeBrushes.BackgroundBrush;
		// The tint is passed as the parameter, so ImageResourceConverter caches this drawing
		// separately for each brush.
		return new ImageResourceConverter().Convert(imageName, targetType, tint, culture);
	}

	public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture) => Binding.DoNothing;
}
