/*
 * Maps each ExportColumn to a display title and to the matching Recipe4 value, and derives a
 * cleaned, diacritic-free form of that value for comparing recipes. AllFields lists the five
 * columns that the grouping code checks against the selected set and iterates in its order.
 */
using System.Collections.Generic;

namespace Recipes
{
    public static class ProductFieldExtensions
    {
        public static string? GetTitle(this ExportColumn column)
        {
            switch (column)
            {
                case ExportColumn.Name:
                    // Each case here must line up with the same case in GetValue, so a column's
                    // title and its value describe one field.
                    return Strings.Name;
                case ExportColumn.Source:
                    return Strings.Source;
                case ExportColumn.SourceUrl:
                    return Strings.SourceUrl;
                case ExportColumn.Title:
                    return Strings.NameLabelText;
                case ExportColumn.Description:
                    return Strings.NamePlaceholderText;
                default:
                    // Columns not listed have no title and yield null.
                    return null;
            }
        }

        public static string? GetValue(this ExportColumn column, Recipe4 recipe)
        {
            switch (column)
            {
                case ExportColumn.Name:
                    return recipe.Name;
                case ExportColumn.Source:
                    return recipe.Source;
                case ExportColumn.SourceUrl:
                    return recipe.SourceUrl;
                case ExportColumn.Title:
                    return recipe.Ingredients;
                case ExportColumn.Description:
                    return recipe.Directions;
                default:
                    // Unlisted columns have no value; GetSanitized treats that like an empty
                    // field.
                    return null;
            }
        }

        /// <summary>The field's value cleaned and stripped of diacritics, for comparison.</summary>
        public static string GetSanitized(this ExportColumn column, Recipe4 recipe)
        {
            // A null field value is replaced with an empty string before cleaning, so a missing
            // field compares equal to an empty one.
            return StringExtensions.RemoveDiacritics(StringExtensions.ToCleanText(GetValue(column, recipe) ?? ""));
        }

        /// <summary>
        /// This order fixes the order of values inside grouping keys; it is a public mutable list,
        /// so changes here affect every caller.
        /// </summary>
        public static List<ExportColumn> AllFields = new List<ExportColumn>
        {
            ExportColumn.Name,
            ExportColumn.Source,
            ExportColumn.SourceUrl,
            ExportColumn.Title,
            ExportColumn.Description
        };
    }
}
