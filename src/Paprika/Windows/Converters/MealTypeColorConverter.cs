/*
 * Picks a brush for a meal plan item from the color of the category that CategoryRegistry resolves
 * for it. It handles two item view model types, and any other input throws.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using Paprika.Shared.Models;
using Recipes;
using MealViewModel = Recipes.MealItemViewModel;
using MenuItemViewModel = Recipes.MealSlotItem;

namespace Paprika.Windows.Converters
{
	/// <summary>
	/// This is used for Colorizing Meals and MenuItems
	/// </summary>
	public class MealTypeColorConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value is MealViewModel mem)
			{
				MealPlanEntry meal = mem.Meal;
				// The resolved category's Color text is turned into a brush by
				// ThemeBrushes.ParseBrush.
				return ThemeBrushes.ParseBrush(CategoryRegistry.Instance.ResolveCategory(meal).Color);
			}
			else if (value is MenuItemViewModel mevm)
			{
				MealPlanEntry2 mi = mevm.Meal;
				ApiResponse mt = CategoryRegistry.Instance.ResolveCategory(mi);
				// A MealSlotItem whose meal resolves to no category falls back to the theme's
				// tertiary brush instead of a category color.
				return mt != null ? ThemeBrushes.ParseBrush(mt.Color) : ThemeBrushes.TertiaryBrush;
			}
			else
			{
				// A value of any other type ends here, and a null value throws as well, because
				// ToString is called on it.
				throw new Exception("Unexpected value " + value.ToString());
			}
		}
		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	}
}
