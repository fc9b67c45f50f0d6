using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Paprika.Shared.Nutrition;

namespace Recipes
{
    /// <summary>
    /// The editor's in-memory state for the per-ingredient overrides (food match, quantity, unit,
    /// manual grams and exclusion), keyed by recipe line and ingredient text. An ingredient
    /// with no entry falls back to its original values.
    /// </summary>
    public class RecipeOverrideStore
    {
        // Outer: keyed by the recipe line. Inner: keyed by the ingredient's text.
        private readonly SortedDictionary<string, SortedDictionary<string, OverrideEntry>> _overrides =
            new SortedDictionary<string, SortedDictionary<string, OverrideEntry>>(StringComparer.Ordinal);

        /// <summary>
        /// Only the outer map is checked, but Update removes a line's inner map once it empties, so
        /// an empty store never holds an empty inner map.
        /// </summary>
        public bool IsEmpty => _overrides.Count == 0;

        // Hydrates from the persisted overrides JSON (an unreadable payload just
        // yields an empty state, same as opening a recipe that was never edited).
        public RecipeOverrideStore(string json = null)
        {
            // Null, empty or whitespace-only JSON leaves the store empty, which Serialize then
            // turns back into null.
            if (string.IsNullOrWhiteSpace(json))
            {
                return;
            }

            RecipeOverrideState state;
            try
            {
                state = OverrideStateJson.FromJson(json);
            }
            catch (Exception ex)
            {
                TraceLog.LogError("RecipeEditor: discarding unreadable RecipeOverrides.json", ex);
                return;
            }

            // Missing Overrides or Ingredients lists in the payload are read as empty rather than
            // failing the load.
            foreach (RecipeLineOverride line in state.Overrides ?? Array.Empty<RecipeLineOverride>())
            {
                foreach (RecipeCompactIngredientOverride ingredient in line.Ingredients ?? Array.Empty<RecipeCompactIngredientOverride>())
                {
                    // A persisted ValueText whose Text is null comes back as an empty string, not
                    // null, so "override to blank" stays distinct from "no override";
                    // ToOverrideState reverses this mapping.
                    OverrideEntry entry = new OverrideEntry
                    {
                        FdcId = ingredient.FdcId,
                        Quantity = ingredient.QuantityOverride == null ? null : ingredient.QuantityOverride.Text ?? "",
                        Unit = ingredient.UnitOverride == null ? null : ingredient.UnitOverride.Text ?? "",
                        ManualGrams = ingredient.ManualGrams,
                        Excluded = ingredient.Excluded == 1,
                    };
                    // Entries with every field unset are dropped on load, so a saved pass-through
                    // never creates a line key or makes IsEmpty false.
                    if (entry.IsEmpty)
                    {
                        continue;
                    }

                    // A repeated ingredient text under the same line overwrites the earlier entry,
                    // so the last one in the payload wins.
                    LineOverrides(line.SourceLine)[ingredient.IngredientText] = entry;
                }
            }
        }

        /// <summary>
        /// A copy of the override for a single ingredient, or a pass-through (no override recorded yet).
        /// </summary>
        public OverrideEntry Get(string key, string text)
        {
            if (this._overrides.TryGetValue(key, out SortedDictionary<string, OverrideEntry> byText) &&
                byText.TryGetValue(text, out OverrideEntry entry))
            {
                // A clone is returned so callers can change the result without touching stored
                // state; Update relies on this to only store the edit when it writes back.
                return entry.Clone();
            }

            // A fresh entry is a pass-through, so callers can always read fields without a null
            // check.
            return new OverrideEntry();
        }

        // Reads the row's current override, runs the caller's edit over the copy, then writes it back — and drops the row outright once it's back to pass-through, so IsEmpty stays accurate.
        public void Update(string key, string text, Action<OverrideEntry> edit)
        {
            OverrideEntry entry = Get(key, text);
            edit(entry);

            // A pass-through is removed instead of stored, and the line key goes with its last
            // ingredient; that keeps IsEmpty and Serialize's null result accurate.
            if (entry.IsEmpty)
            {
                if (this._overrides.TryGetValue(key, out SortedDictionary<string, OverrideEntry> byText))
                {
                    byText.Remove(text);
                    if (byText.Count == 0)
                    {
                        this._overrides.Remove(key);
                    }
                }

                return;
            }

            LineOverrides(key)[text] = entry;
        }

        // Keeps the chosen row; when it was excluded and belongs to an alternatives group, every other alternative in that group is excluded instead.
        public void ApplySelection(IngredientRow2 row, RecipeAnalysisResult analysis)
        {
            // The chosen row is always un-excluded first, even when it is not part of any group.
            Action<OverrideEntry> keep = entry => entry.Excluded = false;
            Update(row.GroupName, row.IngredientName, keep);
            // Excluded is the row's state from before this selection, so the group pass only runs
            // when an excluded alternative was just brought back.
            if (!row.Excluded)
            {
                return;
            }

            // With no analysis, no matching section, or no Alternative group that holds this
            // ingredient name, the group resolves to null and only the un-exclude above takes
            // effect.
            IngredientGroup group = analysis?.Ingredients
                .FirstOrDefault(section => section.Title == row.GroupName)?
                .Timing.Groups
                .FirstOrDefault(candidate => candidate.Kind == IngredientGroupKind.Alternative &&
                                             candidate.Items.Any(item => item.Name == row.IngredientName));
            if (group == null)
            {
                return;
            }

            Action<OverrideEntry> exclude = entry => entry.Excluded = true;
            // Members are matched by name, so every other member with the selected row's name
            // stays as it was.
            foreach (Ingredient2 member in group.Items.Where(item => item.Name != row.IngredientName))
            {
                Update(row.GroupName, member.Name, exclude);
            }
        }

        /// <summary>
        /// Every override as text, keyed by line and ingredient, with its food id, quantity, unit,
        /// grams and whether it's retained or excluded.
        /// </summary>
        public string ToText
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                foreach (KeyValuePair<string, SortedDictionary<string, OverrideEntry>> keyed in this._overrides)
                {
                    // Lines end with '|' and ingredients with ';', and both maps are
                    // ordinal-sorted, so equal states always give identical text.
                    sb.Append(keyed.Key).Append(':');
                    foreach (KeyValuePair<string, OverrideEntry> pair in keyed.Value)
                    {
                        OverrideEntry entry = pair.Value;
                        // A null FdcId or ManualGrams adds nothing, leaving an empty slot, while
                        // an unset quantity or unit prints "(unset)".
                        sb.Append(pair.Key)
                            .Append("=fdc ")
                            .Append(entry.FdcId?.ToString(CultureInfo.InvariantCulture))
                            .Append(", qty ")
                            .Append(entry.Quantity ?? "(unset)")
                            .Append(" ")
                            .Append(entry.Unit ?? "(unset)")
                            .Append(", grams ")
                            .Append(entry.ManualGrams?.ToString(CultureInfo.InvariantCulture))
                            .Append(", ")
                            .Append(entry.Excluded ? "excluded" : "retained")
                            .Append(';');
                    }

                    sb.Append('|');
                }

                return sb.ToString();
            }
        }

        /// <summary>
        /// The overrides encoded as JSON. Null when there are no overrides.
        /// </summary>
        public string Serialize()
        {
            if (this.IsEmpty)
            {
                // Null rather than an empty document tells the caller there is nothing to persist
                // for this recipe.
                return null;
            }

            return OverrideStateJson.ToJson(this.ToOverrideState());
        }

        public RecipeOverrideState ToOverrideState()
        {
            List<RecipeLineOverride> lines = this._overrides
                .Select(keyed => new RecipeLineOverride(
                    keyed.Key,
                    keyed.Value.Select(pair => new RecipeCompactIngredientOverride(
                        pair.Key,
                        pair.Value.FdcId,
                        pair.Value.Quantity == null ? null : new ValueText(pair.Value.Quantity.Length == 0 ? null : pair.Value.Quantity),
                        pair.Value.Unit == null ? null : new ValueText(pair.Value.Unit.Length == 0 ? null : pair.Value.Unit),
                        pair.Value.ManualGrams,
                        pair.Value.Excluded ? 1 : (int?)null))
                        .ToList()))
                .ToList();
            // The leading 1 is passed as the first argument of the persisted state.
            return new RecipeOverrideState(1, lines);
        }

        /// <summary>
        /// Gets or creates a line's inner map, using the same ordinal ordering as the outer map.
        /// </summary>
        private SortedDictionary<string, OverrideEntry> LineOverrides(string key)
        {
            if (!this._overrides.TryGetValue(key, out SortedDictionary<string, OverrideEntry> byText))
            {
                byText = new SortedDictionary<string, OverrideEntry>(StringComparer.Ordinal);
                this._overrides[key] = byText;
            }

            return byText;
        }

        /// <summary>
        /// The user's changes to one ingredient; every field unset means no override.
        /// </summary>
        public class OverrideEntry
        {
            public int? FdcId { get; set; }

            public string Quantity { get; set; }

            public string Unit { get; set; }

            public decimal? ManualGrams { get; set; }

            public bool Excluded { get; set; }

            /// <summary>
            /// Excluded counts as an override on its own, so an entry that only excludes an
            /// ingredient is still kept.
            /// </summary>
            public bool IsEmpty => !FdcId.HasValue && Quantity == null && Unit == null && !ManualGrams.HasValue && !Excluded;

            public OverrideEntry Clone()
            {
                // A shallow copy is enough because every field is a value type or an immutable
                // string.
                return (OverrideEntry)MemberwiseClone();
            }
        }
    }
}
