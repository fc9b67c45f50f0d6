using System;
using System.Globalization;

namespace Recipes;

/// <summary>
/// Chooses an image for a photo that is not downloaded.
/// </summary>
public class DownloadStatusImageConverter : MarkupConverter<DownloadStatusImageConverter> {
	/// <summary>
	/// Converts a value.
	/// </summary>
	/// <param name="value">The value produced by the binding source.</param>
	/// <param name="targetType">The type of the binding target property.</param>
	/// <param name="parameter">The converter parameter to use.</param>
	/// <param name="culture">The culture to use in the converter.</param>
	/// <returns>A converted value. If the method returns null, the valid null value is used.</returns>
	public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) {
		// Null means no overlay, either for a non-photo value or for a photo that is already
		// downloaded.
		var state = value as PhotoViewModel;
		if (state == null) {
			return null;
		}
		if (state.IsDownloaded) {
			return null;
		}
		// The error image replaces the default only when the download failed.
		var imageName = "warningsign64";
		if (state.IsDownloadErrored) {
			imageName = "circleerror64dark";
		}
		return new ImageResourceConverter().Convert(imageName, targetType, parameter, culture);
	}
}
