using System;
using System.Globalization;
using System.Windows.Data;
using Paprika.Shared.Models;
using Paprika.Windows.Menus;
using Paprika.Windows.Meals;
using s = Paprika.Localization.Strings;

namespace Paprika.Windows.Converters
{
	public class MealTypeNameConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Meals are expected to always have a meal type; menu items may have none.
			if (value is MealViewModel mem)
			{
				Meal meal = mem.Meal;
				return meal.mealType().DisplayName;
			}
			else if (value is MenuItemViewModel mevm)
			{
				MenuItem mi = mevm.Item;
				MealType mt = mi.mealType();
				// A missing meal type or display name shows the localized "None" label.
				return mt?.DisplayName ?? s.None;
			}
			else
			{
				throw new Exception("Unexpected value " + value.ToString());
			}
		}
		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	}
}
