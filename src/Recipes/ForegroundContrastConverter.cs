using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;

namespace Recipes;

/// <summary>
/// Returns a given brush, but adjusted somewhat for contrast.
/// </summary>
public class ForegroundContrastConverter : MarkupExtension, IMultiValueConverter {
	/// <summary>
	/// Whether this converter is for the title
	/// </summary>
	public bool IsTitle { get; set; } = false;

	/// <summary>
	/// Returns the converter.
	/// </summary>
	/// <param name="serviceProvider">The service provider provided</param>
	/// <returns>The converter (itself)</returns>
	public override object ProvideValue(IServiceProvider serviceProvider) => this;

	/// <summary>
	/// Sets a color to the brush value, but first adjusts lightness to be in range.
	/// </summary>
	/// <param name="values">The input color and the brush to adjust</param>
	/// <param name="targetType">no</param>
	/// <param name="parameter">no</param>
	/// <param name="culture">no</param>
	/// <returns>The new brush</returns>
	public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture) {
		// values[0] is a colour string and values[1] is the current brush; missing entries become
		// null.
		var colorHex = values.Length > 0 ? values[0] as string : null;
		var original = values.Length > 1 ? values[1] as Brush : null;
		// The flag is the inverse of IsDark, so it is true when the original brush is pale.
		var dark = !IsDarkBrushConverter.IsDark(original);
		var newColor = ThemeBrushes.ParseBrush(colorHex).Color;
		// Hack to determine if the color is a "normal, useful" interface color and what are acceptable limits if not?  0 is totally dark.  1 is really bright.
		var lightness = (0.2126 * newColor.R / 255) + (0.7152 * newColor.G / 255) + (0.0722 * newColor.B / 255);
		// Near-black colours return the original brush, or UnsetValue when there is none, so the
		// binding falls back.
		if (dark) {
			if (lightness < 0.15) // pure black variant
			{
				return original != null ? original : DependencyProperty.UnsetValue;
			}
			if (IsTitle) {
				return new SolidColorBrush(AdjustColor(newColor)); // Lightens a title a little
			}
		} else {
			if (lightness > 0.9) // pure white variant
			{
				return original != null ? original : DependencyProperty.UnsetValue;
			}
		}
		return new SolidColorBrush(newColor);
	}

	private static Color AdjustColor(Color color) => Color.FromRgb(LightenChannel(color.R), LightenChannel(color.G), LightenChannel(color.B));
	/// <summary>
	/// Moves a channel 40% of the way to 255. For example, 100 becomes 100 + 155*0.4 = 162.
	/// </summary>
	internal static byte LightenChannel(byte c) => (byte)Math.Round(c + ((255 - c) * .4));

	/// <summary>
	/// Needed by IMultiValueConverter
	/// </summary>
	/// <param name="value"></param>
	/// <param name="targetType"></param>
	/// <param name="parameter"></param>
	/// <param name="culture"></param>
	/// <returns></returns>
	public object[] ConvertBack(object value, Type[] types, object parameter, CultureInfo culture) => throw new NotSupportedException();
}
