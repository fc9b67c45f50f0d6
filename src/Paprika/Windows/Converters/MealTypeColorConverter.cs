using System;
using System.Globalization;
using System.Windows.Data;
using Paprika.Shared.Models;
using Paprika.Windows.Meals;
using Paprika.Windows.Menus;

namespace Paprika.Windows.Converters
{
	/// <summary>
	/// This is used for Colorizing Meals and MenuItems
	/// </summary>
	public class MealTypeColorConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Meals take the colour of their meal type with no null check on it, unlike menu
			// items.
			if (value is MealViewModel mem)
			{
				Meal meal = mem.Meal;
				return AppBrushes.FromColor(meal.mealType().Color);
			}
			else if (value is MenuItemViewModel mevm)
			{
				MenuItem mi = mevm.Item;
				MealType mt = mi.mealType();
				// A menu item without a meal type falls back to the default brush.
				return mt != null ? AppBrushes.FromColor(mt.Color) : AppBrushes.Default;
			}
			else
			{
				// Any other value type throws, and a null value throws a NullReferenceException
				// here instead.
				throw new Exception("Unexpected value " + value.ToString());
			}
		}
		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	}
}
