/*
 * Gives the display name of the category that CategoryRegistry resolves for a meal plan item. It
 * accepts the same two view model types as the color converter.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using Paprika.Shared.Models;
using Recipes;
using MenuItemViewModel = Recipes.MealSlotItem;
using MealViewModel = Recipes.MealItemViewModel;
using s = Paprika.Localization.Strings;

namespace Paprika.Windows.Converters
{
	public class MealTypeNameConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value is MealViewModel mem)
			{
				MealPlanEntry meal = mem.Meal;
				return CategoryRegistry.Instance.ResolveCategory(meal).DisplayName;
			}
			else if (value is MenuItemViewModel mevm)
			{
				MealPlanEntry2 mi = mevm.Meal;
				ApiResponse mt = CategoryRegistry.Instance.ResolveCategory(mi);
				// If a MealSlotItem resolves to no category, or to one with a null DisplayName,
				// the localized None text is shown instead.
				return mt?.DisplayName ?? s.None;
			}
			else
			{
				// Any other value type throws, with the unexpected value in the message.
				throw new Exception("Unexpected value " + value.ToString());
			}
		}
		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	}
}
