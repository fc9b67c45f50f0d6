/*
 * Maps a stored difficulty string to its localized display text and back through the Strings
 * lookups, giving an empty string for null, non-string or content-less input in either direction.
 */
using System;
using System.Windows.Data;
using Strings = Paprika.Localization.Strings;

namespace Paprika.Windows.Converters
{
    public class DifficultyConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string difficulty = value as string;
            if (difficulty == null || !global::Recipes.StringExtensions.HasContent(difficulty))
                return "";

            // Strings.GetDifficulty picks the display text; ConvertBack reverses this with
            // GetReverseDifficulty.
            return Strings.GetDifficulty(difficulty);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Rejects the same values as Convert, so the check uses HasContent in both
            // directions.
            string difficulty = value as string;
            if (difficulty == null || !global::Recipes.StringExtensions.HasContent(difficulty))
                return "";

            return Strings.GetReverseDifficulty(difficulty);
        }
    }
}
