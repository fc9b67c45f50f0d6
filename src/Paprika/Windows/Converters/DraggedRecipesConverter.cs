/*
 * Builds the drag label for a list of recipes: the recipe's name when exactly one is dragged,
 * otherwise the localized CopyRecipes text formatted with the count; null or other types give
 * null.
 */
using System;
using System.Collections.Generic;
using System.Windows.Data;
using Paprika.Shared.Models;
using Strings = Paprika.Localization.Strings;

namespace Paprika.Windows.Converters
{
    public class DraggedRecipesConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            List<global::Recipes.Recipe4> recipes = value as List<global::Recipes.Recipe4>;
            if (recipes == null)
                return null;

            if (recipes.Count == 1)
                return recipes[0].DisplayName;

            // The count is format argument 0, so an empty list also lands here with 0.
            return String.Format(Strings.CopyRecipes, recipes.Count);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
