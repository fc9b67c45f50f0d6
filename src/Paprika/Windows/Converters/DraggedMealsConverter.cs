/*
 * Builds the drag label for a list of meal plan entries: the entry's own name when exactly one is
 * dragged, otherwise a count with the lowercased localized word for meals; null or other types
 * give null.
 */
using System;
using System.Collections.Generic;
using System.Windows.Data;
using Paprika.Shared.Models;
using Strings = Paprika.Localization.Strings;

namespace Paprika.Windows.Converters
{
    public class DraggedMealsConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            List<global::Recipes.MealPlanEntry> meals = value as List<global::Recipes.MealPlanEntry>;
            if (meals == null)
                return null;

            if (meals.Count == 1)
                return meals[0].DisplayName;

            // For three entries this yields "3 " followed by the lowercased Strings.Meals text; an
            // empty list also takes this path and shows 0.
            string label = Strings.Meals.ToLower();
            return string.Format("{0} {1}", meals.Count, label);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
