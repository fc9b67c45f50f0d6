using System;
using System.Globalization;
using System.Windows;

namespace Recipes;

/// <summary>
/// Converter to use with XAML to convert the current row mode into a Visibility
/// </summary>
internal class ViewModeVisibilityConverter : MarkupConverter<ViewModeVisibilityConverter> {
	/// <summary>
	/// Converts a value.
	/// </summary>
	/// <param name="value">The value produced by the binding source.</param>
	/// <param name="targetType">The type of the binding target property.</param>
	/// <param name="parameter">The converter parameter to use.</param>
	/// <param name="culture">The culture to use in the converter.</param>
	/// <returns>A converted value. If the method returns null, the valid null value is used.</returns>
	public override object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) {
		// The parameter must be a string naming the mode; unknown names and non-strings give
		// Collapsed.
		var mode = ExportFormatExtensions.ParseExportFormat(AppSettings2.RecipeRowOptions2);
		var name = (string)parameter;
		var visible = false;
		if (name == "ModeA") {
			// default(TimerAction) is whichever member has value zero.
			visible = mode == default(TimerAction) || mode == TimerAction.Pause;
		} else if (name == "ModeB") {
			visible = mode == TimerAction.Stop || mode == TimerAction.Pause;
		} else if (name == "ModeC") {
			visible = mode == TimerAction.Stop || mode == TimerAction.Start;
		}
		return visible ? Visibility.Visible : Visibility.Collapsed;
	}
}
