/*
 * Picks italic text for meals with no linked recipe and normal text for meals that have one,
 * accepting either of two view model types that both expose a Meal with a RecipeUid.
 */
using System;
using System.Windows;
using System.Windows.Data;
using MealViewModel = Recipes.MealItemViewModel;
using MenuItemViewModel = Recipes.MealSlotItem;

namespace Paprika.Windows.Converters
{
    class MealFontStyleConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            MealViewModel mealViewModel = value as MealViewModel;
            // Each type is tried in turn with an as-cast, and both branches apply the same rule.
            if (mealViewModel != null)
            {
                if (mealViewModel.Meal.RecipeUid == null)
                    return FontStyles.Italic;
                else
                    return FontStyles.Normal;
            }

            MenuItemViewModel menuItemViewModel = value as MenuItemViewModel;
            if (menuItemViewModel != null)
            {
                if (menuItemViewModel.Meal.RecipeUid == null)
                    return FontStyles.Italic;
                else
                    return FontStyles.Normal;
            }

            // Any other value type throws, so bindings must supply one of the two view models.
            throw new Exception("Converter needs MealViewModel/MenuItemViewModel, not: " + value.ToString());
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
