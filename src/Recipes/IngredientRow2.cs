/*
 * Flattens a linked recipe analysis into the editor's ingredient rows. Each section yields either
 * one heading row or one row per lookup request. Each item row then takes any quantity or unit
 * recorded in the override store under its section title and ingredient name. Rows are numbered in
 * the order they are emitted.
 */
using System.Collections.Generic;
using System.Linq;
using Paprika.Shared.Nutrition;

namespace Recipes
{
    /// <summary>
    /// One row of the editor's ingredient list, with the user's quantity/unit overrides applied.
    /// </summary>
    public class IngredientRow2
    {
        public int Index { get; set; }

        public string GroupName { get; set; }

        public string IngredientName { get; set; }

        public string Quantity { get; set; } = "";

        public string Unit { get; set; } = "";

        public Food Ingredient { get; set; }

        public bool IsEditable { get; set; } = true;

        public bool Excluded { get; set; }

        public bool IsPreselected { get; set; }

        public bool IsFixed { get; set; }

        /// <summary>
        /// Excluded or fixed rows are never editable; being preselected only blocks editing when a
        /// food is linked, so a preselected row with a null Ingredient stays editable.
        /// </summary>
        public bool CanEdit => IsEditable && !Excluded && !IsFixed && (Ingredient == null || !IsPreselected);

        // Builds one row per linked item; a section without items becomes a single read-only heading row.
        public static List<IngredientRow2> Rows(RecipeAnalysisResult analysis, RecipeOverrideStore overrides)
        {
            List<IngredientRow2> rows = new List<IngredientRow2>();
            // A null analysis yields an empty list rather than null, so callers can always
            // enumerate the result.
            if (analysis == null)
            {
                return rows;
            }

            foreach (MealSection section in analysis.Ingredients)
            {
                if (section.Items.Count == 0)
                {
                    // Index is taken from rows.Count, so heading and item rows share one running
                    // sequence: a heading followed by two items gets 0, 1, 2.
                    rows.Add(new IngredientRow2
                    {
                        Index = rows.Count,
                        GroupName = section.Title,
                        IngredientName = section.Title,
                        IsEditable = false,
                    });
                }
                else
                {
                    foreach (FoodLookupRequest item in section.Items)
                    {
                        // Prefers the primary measurement and otherwise falls back to the first
                        // part; with no parts the measure is null and both quantity and unit
                        // become empty strings.
                        MeasuredItem measure = item.Filter.Parts.FirstOrDefault(part => part.Role == MeasurementRole.Primary)
                                               ?? item.Filter.Parts.FirstOrDefault();
                        IngredientRow2 row = new IngredientRow2
                        {
                            Index = rows.Count,
                            GroupName = section.Title,
                            IngredientName = item.Filter.Name,
                            Quantity = measure?.Quantity.Name ?? "",
                            Unit = measure?.Ingredient?.Text ?? "",
                            Ingredient = item.Scope,
                            Excluded = item.IncludeBranded,
                            IsPreselected = item.Locale?.IsResolved ?? false,
                            IsFixed = item.IncludeRecipes,
                        };

                        // A null store gives a null entry, and the null checks below then leave
                        // the analysed values untouched.
                        RecipeOverrideStore.OverrideEntry entry = overrides?.Get(row.GroupName, row.IngredientName);
                        // Only a recorded override replaces the value, and an empty-string
                        // override clears the displayed quantity rather than restoring it.
                        if (entry?.Quantity != null)
                        {
                            row.Quantity = entry.Quantity;
                        }

                        if (entry?.Unit != null)
                        {
                            row.Unit = entry.Unit;
                        }

                        rows.Add(row);
                    }
                }
            }

            return rows;
        }
    }
}
