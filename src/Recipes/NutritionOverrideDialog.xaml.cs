/*
 * Shared chip colours, the glyph font, and the servings callbacks that link the servings editor to
 * the summary values.
 */
using System;
using System.Windows.Media;

namespace Recipes
{
    public partial class NutritionOverrideDialog
    {
        // Chip colours: gray for neutral values, green for a preselected match, orange for a
        // match that still needs attention.
        private static readonly System.Windows.Media.Color Gray = System.Windows.Media.Color.FromRgb(142, 142, 147);
        private static readonly System.Windows.Media.Color Green = System.Windows.Media.Color.FromRgb(52, 199, 89);
        private static readonly System.Windows.Media.Color Orange = System.Windows.Media.Color.FromRgb(255, 149, 0);
        private static readonly System.Windows.Media.FontFamily GlyphFontFamily = new System.Windows.Media.FontFamily(ResourceStrings.Lookup(79682));

        /// <summary>
        /// Used as the editor's DefaultServings delegate.
        /// </summary>
        private double GetSelectedServings()
        {
            return selectedServings;
        }

        private void OnServingsChanged(object a, System.EventArgs b)
        {
            System.Nullable<double> servings = summaryDraft.Servings;
            // A null draft value keeps the previous servings; the summary amounts are then
            // recomputed for the new count.
            selectedServings = servings.HasValue ? servings.GetValueOrDefault() : selectedServings;
            UpdateSummaryValues();
        }
    }
}
