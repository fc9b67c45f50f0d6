using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;

namespace Recipes;

/// <summary>
/// Loads vector images from XAML resources under Images/ and caches one frozen image per name and
/// tint pair.
/// </summary>
public class ImageResourceConverter : MarkupConverter<ImageResourceConverter> {
	private static readonly Dictionary<(string, Brush?), DrawingImage> Cache = new();

	/// <summary>
	/// Converts a value.
	/// </summary>
	/// <param name="value">The value produced by the binding source.</param>
	/// <param name="targetType">The type of the binding target property.</param>
	/// <param name="parameter">The converter parameter to use.</param>
	/// <param name="culture">The culture to use in the converter.</param>
	/// <returns>A converted value. If the method returns null, the valid null value is used.</returns>
	public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) {
		// The tint comes from the converter parameter; a parameter that is not a Brush means an
		// untinted image.
		if (value is not string image) {
			return null;
		}
		var tint = parameter as Brush;
		var key = (image, tint);
		// The lock is released while the drawing is built, so two threads may build the same key
		// and the last write wins.
		Monitor.Enter(Cache);
		try {
			if (Cache.TryGetValue(key, out var cached)) {
				return cached;
			}
		} finally {
			Monitor.Exit(Cache);
		}
		var created = CreateDrawing(image, tint);
		Monitor.Enter(Cache);
		try {
			Cache[key] = created;
		} finally {
			Monitor.Exit(Cache);
		}
		return created;
	}

	/// <summary>
	/// Throws when the resource is missing or its root is not a DrawingGroup.
	/// </summary>
	private static DrawingImage CreateDrawing(string image, Brush? tint) {
		var info = Application.GetResourceStream(new Uri("pack://application:,,,/Images/" + image + ".xml"));
		if (info != null) {
			using var stream = info.Stream;
			if (XamlReader.Load(stream) is DrawingGroup drawingGroup) {
				if (tint != null) {
					// Apply the tint brush to the *first* drawing in the XAML file.
					((drawingGroup.Children[0] as DrawingGroup)?.Children[0] as GeometryDrawing).Brush = tint;
				}
				var drawingImage = new DrawingImage(drawingGroup);
				// Freezing lets the cached image be shared across threads and elements.
				if (drawingImage.CanFreeze) {
					drawingImage.Freeze();
				}
				return drawingImage;
			}
		}
		throw new Exception("File not found: Images/" + image + ".xml");
	}
}
