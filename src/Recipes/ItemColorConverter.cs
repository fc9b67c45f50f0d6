using System;
using System.Globalization;

namespace Recipes;

/// <summary>
/// Given an object, determines its category color.
/// </summary>
public class ItemColorConverter : MarkupConverter<ItemColorConverter> {
	/// <summary>
	/// Converts a value.
	/// </summary>
	/// <param name="value">The value produced by the binding source.</param>
	/// <param name="targetType">The type of the binding target property.</param>
	/// <param name="parameter">The converter parameter to use.</param>
	/// <param name="culture">The culture to use in the converter.</param>
	/// <returns>A converted value. If the method returns null, the valid null value is used.</returns>
	public override object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) {
		// A meal item always parses its category's colour; a slot item falls back to the tertiary
		// brush when it has no category.
		if (value is MealItemViewModel mealItem) {
			var meal = mealItem.Meal;
			return ThemeBrushes.ParseBrush(CategoryRegistry.Instance.ResolveCategory(meal).Color);
		}
		if (value is MealSlotItem slotItem) {
			var entry = slotItem.Meal;
			var category = CategoryRegistry.Instance.ResolveCategory(entry);
			if (category != null) {
				return ThemeBrushes.ParseBrush(category.Color);
			}
			return ThemeBrushes.TertiaryBrush;
		}
		return ThemeBrushes.TertiaryBrush;
	}
}
