/*
 * Finds groups of recipes whose sanitized values match in every selected column, and keeps only
 * groups with two or more members. The selected columns are stored in AppSettings2 as an integer
 * bitmask, where bit n marks the column with enum value n. GroupCookbooks loads the recipes of the
 * given cookbooks, sorts each group by creation time and orders the groups by the first recipe's
 * display name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Paprika.Shared.Models;

namespace Recipes
{
    /// <summary>Finds recipes that share the same values in a chosen set of fields.</summary>
    public static class ProductGrouping
    {
        public static ISet<ExportColumn> SelectedFields()
        {
            int mask = AppSettings2.DuplicateMatchFields2;
            // Example: a mask of 5 (binary 101) selects the fields whose enum values are 0 and 2,
            // as long as those appear in AllFields.
            return new HashSet<ExportColumn>(ProductFieldExtensions.AllFields.Where(field => (mask & 1 << (int)field) != 0));
        }

        public static void SaveSelectedFields(ISet<ExportColumn> fields)
        {
            AppSettings2.DuplicateMatchFields2 = fields.Aggregate(0, (mask, field) => mask | 1 << (int)field);
        }

        public static List<List<Recipe4>> GroupByFields(IEnumerable<Recipe4> recipes, ISet<ExportColumn> fields)
        {
            if (fields == null || fields.Count == 0)
                return new List<List<Recipe4>>();

            // Walking AllFields rather than the set keeps the value order in every key the same,
            // whatever order the set enumerates in.
            List<ExportColumn> columns = ProductFieldExtensions.AllFields.Where(fields.Contains).ToList();
            var groups = new Dictionary<string, List<Recipe4>>();
            var keys = new List<string>();
            foreach (Recipe4 recipe in recipes)
            {
                List<string> values = columns.Select(column => ProductFieldExtensions.GetSanitized(column, recipe)).ToList();
                // Recipes whose selected fields are all empty are skipped, so blank recipes are
                // not grouped with each other.
                if (!values.Any(value => value.Length > 0))
                    continue;

                string key = string.Join(ResourceStrings.Lookup(63564), values);
                if (!groups.TryGetValue(key, out List<Recipe4>? group))
                {
                    group = new List<Recipe4>();
                    groups[key] = group;
                    // Keeps first-seen key order, because the result is built from this list
                    // rather than by enumerating the dictionary.
                    keys.Add(key);
                }
                group.Add(recipe);
            }

            // Drops keys matched by a single recipe, so only real duplicates are returned.
            return keys.Select(key => groups[key]).Where(group => group.Count >= 2).ToList();
        }

        public static List<List<Recipe4>> GroupCookbooks(ISet<ExportColumn> fields, List<Cookbook> cookbooks)
        {
            // Recipes without a Created date sort last in their group, and groups are ordered by
            // an ordinal comparison of the first recipe's diacritic-stripped name.
            return GroupByFields(Stores.MealGroupService.GetRecipesInCookbooks(cookbooks), fields)
                .Select(group => group.OrderBy(recipe => recipe.Created ?? DateTime.MaxValue).ToList())
                .OrderBy(group => StringExtensions.RemoveDiacritics(group[0].DisplayName), StringComparer.Ordinal)
                .ToList();
        }
    }
}
