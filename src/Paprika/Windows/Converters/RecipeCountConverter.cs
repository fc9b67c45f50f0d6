/*
 * Formats a recipe count as a localized label, using a singular string for exactly one and a
 * plural string otherwise.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using Paprika.Shared.Models;
using s = Paprika.Localization.Strings;

namespace Paprika.Windows.Converters
{
	public class RecipeCountConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Unboxing throws for a null or non-int value.
			int count = (int)value;

			string message;
			if (count == 1)
				message = s.a_LabelOneRecipe;
			else
				message = s.FromInt_LabelsRecipes;

			// Example: 0 and 5 both take the plural string, and the count is supplied as format
			// argument 0.
			return string.Format(message, count);
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	}
}
