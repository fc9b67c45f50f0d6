using System;
using System.Globalization;

namespace Recipes;

/// <summary>
/// Returns a display name for an item.
/// </summary>
internal class DisplayNameConverter : MarkupConverter<DisplayNameConverter> {
	/// <summary>
	/// Converts a value.
	/// </summary>
	/// <param name="value">The value produced by the binding source.</param>
	/// <param name="targetType">The type of the binding target property.</param>
	/// <param name="parameter">The converter parameter to use.</param>
	/// <param name="culture">The culture to use in the converter.</param>
	/// <returns>A converted value.</returns>
	public override object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => Name(value);

	/// <summary>
	/// Determines the name to show for an item.
	/// </summary>
	/// <param name="value">The item</param>
	/// <returns>The name, or an empty string</returns>
	public static string Name(object? value) {
		// Order matters: strings and known view models are checked before the ToString fallback.
		if (value == null) {
			return "";
		}
		if (value is string text) {
			return text;
		}
		if (value is NodeViewModel node) {
			return node.Name ?? "";
		}
		if (value is EmptyPlaceholder) {
			return Strings.None;
		}
		if (value is MealItemViewModel mealItem) {
			return mealItem.Meal?.Name ?? "";
		}
		if (value is MealSlotItem slotItem) {
			return slotItem.Meal?.Name ?? "";
		}
		if (value is Recipe4 recipe) {
			return recipe.Name ?? "";
		}
		if (value is MealPlan plan) {
			return plan.Name ?? "";
		}
		// A type that does not override ToString returns its full type name, which is shown as an
		// empty string.
		var description = value.ToString() ?? "";
		if (description == value.GetType().FullName) {
			return "";
		}
		return description;
	}
}
