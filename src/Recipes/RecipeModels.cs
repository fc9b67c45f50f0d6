/*
 * Holds an editable nutrition draft and a parser that pulls values from pasted text. RecipeDraft2
 * turns a NutrientSet into text fields through LoadFrom, lets callers edit them as strings, and
 * parses them back with ParseAmount in ToRecipeData. FillFromText runs
 * RecipeTextParser.ParseRecipe and fills only empty fields. SetServings rescales the amount texts
 * from a saved base snapshot, which it keeps while the scaled texts stay unedited, so repeated
 * changes start from the same originals. The parser splits text into segments, takes a serving
 * size from the first segment carrying a marker, and gives every other segment to the field whose
 * longest keyword it contains.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Recipes;

/// <summary>
/// Editable working copy of nutrition values. Amounts are kept as text keyed by field and read as "" when absent.
/// Changing the serving count rescales the amounts.
/// </summary>
public class RecipeDraft2
{
    public string Title { get; set; } = "";
    public string Yield { get; set; } = "";

    /// <summary>
    /// Null or non-positive counts are treated as unset by ResolveServings.
    /// </summary>
    public double? Servings { get; set; }
    public string Notes { get; set; }

    /// <summary>Set when values come from existing data or no text was given, and after a merge.</summary>
    public bool NeedsReview { get; set; }

    /// <summary>
    /// Holds only non-blank texts, because SetAmount removes a field instead of storing a blank
    /// value; GetAmount's "" therefore means unset.
    /// </summary>
    private readonly Dictionary<NutritionField, string> amounts = new();

    private static readonly Regex groupingPattern = new(ResourceStrings.Lookup(65058));
    /// <summary>
    /// Snapshot that SetServings scales from: the serving count, amount texts and yield as they
    /// were before the first rescale after an edit.
    /// </summary>
    private double baseServings;
    private Dictionary<NutritionField, string> baseAmounts;
    private string baseYield;
    /// <summary>
    /// Results of the last rescale. If the current amounts and yield still equal them, the next
    /// rescale reuses the old base instead of taking a new one.
    /// </summary>
    private Dictionary<NutritionField, string> scaledAmounts;
    private string scaledYield;

    public RecipeDraft2()
    {
    }

    public static RecipeDraft2 FromRecipeData(NutrientSet data, string text)
    {
        var result = new RecipeDraft2();
        // Null data loads as an empty set, which clears title, yield and every amount.
        result.LoadFrom(data ?? new NutrientSet());
        result.Servings = data?.Servings;
        result.Notes = data?.Overrides;
        // && binds tighter than ||, so the flag is set when data has content or when text is
        // blank. Null data with text "abc" gives false; null data with null text gives true.
        result.NeedsReview = data != null && !data.IsEmpty || string.IsNullOrWhiteSpace(text);
        return result;
    }

    public string GetAmount(NutritionField field) => amounts.TryGetValue(field, out var v) ? v : "";

    public void SetAmount(NutritionField field, string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            amounts.Remove(field);
            return;
        }

        amounts[field] = value;
    }

    public NutrientSet ToRecipeData()
    {
        // A blank Title becomes a null serving size, and yield text that ParseAmount cannot read
        // becomes null.
        var data = new NutrientSet
        {
            ServingSize = string.IsNullOrWhiteSpace(Title) ? null : Title,
            ServingGrams = ParseAmount(Yield),
            Servings = Servings,
            Overrides = Notes,
        };
        foreach (var field in IngredientUnits.AllUnits)
        {
            // Every field in AllUnits is written, so a field with no text or unreadable text is
            // set to null rather than skipped.
            data.SetValue(field, ParseAmount(GetAmount(field)));
        }

        return data;
    }

    /// <summary>
    /// Loads all values from the given data; servings and notes are only taken when the data has them.
    /// </summary>
    public void MergeFrom(NutrientSet data)
    {
        // LoadFrom replaces title, yield and every amount and clears fields the data lacks, so
        // only servings and notes can survive from the current draft. data must not be null, since
        // its members are read directly.
        LoadFrom(data);
        if (data.Servings.HasValue)
        {
            Servings = data.Servings;
        }

        if (data.Overrides != null)
        {
            Notes = data.Overrides;
        }

        NeedsReview = true;
    }

    /// <summary>
    /// Fills only empty fields and amounts from pasted text.
    /// </summary>
    public void FillFromText(string text)
    {
        // For null or empty text the parser returns an empty set, so nothing in the draft changes.
        var data = RecipeTextParser.ParseRecipe(text);

        foreach (var field in IngredientUnits.AllUnits)
        {
            if (GetAmount(field).Length == 0 && data.GetValue(field) is { } v)
            {
                SetAmount(field, IngredientUnits.FormatNumber(v, null));
            }
        }

        if (string.IsNullOrWhiteSpace(Title) && data.ServingSize != null)
        {
            Title = data.ServingSize;
        }

        if (string.IsNullOrWhiteSpace(Yield) && data.ServingGrams is { } s)
        {
            Yield = IngredientUnits.FormatNumber(s, null);
        }
    }

    /// <summary>
    /// Changes the serving count and rescales the amounts from their base values. A new base is taken
    /// when the amounts were edited since the last rescale.
    /// </summary>
    public void SetServings(double newServings, double oldServings)
    {
        Servings = newServings;
        // Servings is stored before this check, so a zero, negative or unchanged count still
        // updates it without touching the amounts.
        if (newServings <= 0 || oldServings <= 0 || newServings == oldServings)
        {
            return;
        }

        // A new base is taken on the first rescale or when amounts or yield were edited since the
        // last one. Example: with amounts at 2 servings, SetServings(4, 2) snapshots base 2 and
        // scales. SetServings(2, 4) then finds the scaled texts unchanged and keeps base 2.
        // Because the target equals the base, ScaleAmount returns the original texts exactly, with
        // no rounding carried over.
        if (scaledAmounts == null || !AreEqual(scaledAmounts, amounts) || scaledYield != Yield)
        {
            baseServings = oldServings;
            baseAmounts = new Dictionary<NutritionField, string>(amounts);
            baseYield = Yield;
        }

        // The amounts are cleared and refilled from the base, so each one is derived from the
        // snapshot, not from the previous scaled text.
        amounts.Clear();
        foreach (var (key, value) in baseAmounts)
        {
            amounts[key] = ScaleAmount(value, newServings);
        }

        Yield = ScaleAmount(baseYield, newServings);
        scaledAmounts = new Dictionary<NutritionField, string>(amounts);
        scaledYield = Yield;
    }

    /// <summary>
    /// The serving count a recipe is nutritionally based on: explicit servings, else recovered from
    /// the yield, else 1.
    /// </summary>
    public double ResolveServings(string yield)
    {
        if (Servings is > 0)
        {
            return Servings.Value;
        }

        // Item1 of the parsed range is used; a missing or non-positive value gives the fallback 1.
        var fromYield = Recipe4.ParseServingsRange(yield).Item1;
        return fromYield is > 0 ? fromYield.Value : 1;
    }

    /// <summary>
    /// Parses an amount text using the given or current culture's decimal separator; null when it is not a finite number.
    /// </summary>
    public static double? ParseAmount(string s, CultureInfo culture = null)
    {
        var t = s?.Trim();
        if (string.IsNullOrEmpty(t))
        {
            return null;
        }

        var dec = (culture ?? CultureInfo.CurrentCulture).NumberFormat.NumberDecimalSeparator;
        // There are three exclusive branches. If the culture's separator differs from
        // Lookup(57513) and occurs in the text, it is replaced by that string. Otherwise, when
        // groupingPattern matches, occurrences of Lookup(65371) are removed. Otherwise every comma
        // becomes a dot.
        if (dec != ResourceStrings.Lookup(57513) && t.Contains(dec))
        {
            t = t.Replace(dec, ResourceStrings.Lookup(57513));
        }
        else if (groupingPattern.IsMatch(t))
        {
            t = t.Replace(ResourceStrings.Lookup(65371), "");
        }
        else
        {
            t = t.Replace(',', '.');
        }

        // NumberStyles.Float allows a sign, a decimal point, an exponent and surrounding spaces,
        // but no group separators. Values that parse but are infinite or NaN also give null.
        return double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var r) && double.IsFinite(r)
            ? r
            : null;
    }

    private string ScaleAmount(string value, double targetServings)
    {
        // Texts already at the base count, and texts ParseAmount cannot read, such as an empty
        // string, are returned unchanged.
        if (targetServings == baseServings || ParseAmount(value) is not { } d)
        {
            return value;
        }

        // The amount is multiplied by base over target servings: 200 at a base of 2 set to 4
        // servings gives 200 × 2 / 4 = 100.
        return IngredientUnits.FormatRoundedNumber(d * baseServings / targetServings, null);
    }

    /// <summary>
    /// The comparison ignores order: it requires the same count and, for each key of a, an equal
    /// ordinal string under that key in b.
    /// </summary>
    private static bool AreEqual(Dictionary<NutritionField, string> a, Dictionary<NutritionField, string> b)
    {
        if (a.Count != b.Count)
        {
            return false;
        }

        foreach (var (k, v) in a)
        {
            if (!b.TryGetValue(k, out var o) || o != v)
            {
                return false;
            }
        }

        return true;
    }

    private void LoadFrom(NutrientSet data)
    {
        Title = data.ServingSize ?? "";
        Yield = data.ServingGrams is { } grams ? IngredientUnits.FormatNumber(grams, null) : "";
        foreach (var field in IngredientUnits.AllUnits)
        {
            // An absent value passes "" to SetAmount, which removes the field, so loading replaces
            // the amounts rather than merging them.
            SetAmount(field, data.GetValue(field) is { } v ? IngredientUnits.FormatNumber(v, null) : "");
        }
    }
}

/// <summary>
/// Heuristic reader that picks nutrition values out of pasted text.
/// </summary>
public static class RecipeTextParser
{
    /// <summary>
    /// Keyword lists per field. When matching keywords have equal length, FindField keeps the one
    /// seen first, so table order decides ties.
    /// </summary>
    private static readonly ValueTuple<NutritionField, string[]>[] FieldKeywords =
    {
        (NutritionField.Calories, [ResourceStrings.Lookup(62073), ResourceStrings.Lookup(62056), ResourceStrings.Lookup(61953)]),
        (NutritionField.TotalFat, [ResourceStrings.Lookup(62000), ResourceStrings.Lookup(61990)]),
        (NutritionField.SaturatedFat, [ResourceStrings.Lookup(61986), ResourceStrings.Lookup(62164), ResourceStrings.Lookup(62154), ResourceStrings.Lookup(62146)]),
        (NutritionField.Cholesterol, [ResourceStrings.Lookup(62203), ResourceStrings.Lookup(62184)]),
        (NutritionField.Sodium, [ResourceStrings.Lookup(3325), ResourceStrings.Lookup(3305)]),
        (NutritionField.Carbohydrates, [ResourceStrings.Lookup(3225), ResourceStrings.Lookup(3205)]),
        (NutritionField.Fiber, [ResourceStrings.Lookup(3247)]),
        (NutritionField.Sugar, [ResourceStrings.Lookup(3235)]),
        (NutritionField.Protein, [ResourceStrings.Lookup(2906), ResourceStrings.Lookup(2889), ResourceStrings.Lookup(2931), ResourceStrings.Lookup(2918), ResourceStrings.Lookup(2843), ResourceStrings.Lookup(2829), ResourceStrings.Lookup(2823)]),
        (NutritionField.VitaminA, [ResourceStrings.Lookup(2816), ResourceStrings.Lookup(2866), ResourceStrings.Lookup(3015), ResourceStrings.Lookup(3009)]),
        (NutritionField.VitaminC, [ResourceStrings.Lookup(3067), ResourceStrings.Lookup(3052), ResourceStrings.Lookup(3047)]),
        (NutritionField.Calcium, [ResourceStrings.Lookup(2968), ResourceStrings.Lookup(2955), ResourceStrings.Lookup(3007)]),
        (NutritionField.Iron, [ResourceStrings.Lookup(2985)]),
        (NutritionField.Potassium, [ResourceStrings.Lookup(2977), ResourceStrings.Lookup(2643), ResourceStrings.Lookup(2730)]),
        (NutritionField.Magnesium, [ResourceStrings.Lookup(2376)]),
        (NutritionField.Zinc, [ResourceStrings.Lookup(2368)]),
        (NutritionField.Water, [ResourceStrings.Lookup(2429)]),
    };

    /// <summary>
    /// Each piece between these characters is handled on its own, so "Fat 5g; Protein 3g" yields
    /// two segments.
    /// </summary>
    private static readonly char[] Separators = { '\n', '\r', ',', ';', '•', '·', '\t', '|' };
    private static readonly Regex StripPattern = new(ResourceStrings.Lookup(2419));
    private static readonly Regex NumberPattern = new(ResourceStrings.Lookup(2331));
    private static readonly Regex ServingPattern = new(ResourceStrings.Lookup(2311));

    public static NutrientSet ParseRecipe(string text)
    {
        var result = new NutrientSet();
        if (string.IsNullOrEmpty(text))
        {
            return result;
        }

        // Only spaces are trimmed and empty segments are dropped; the sequence is evaluated lazily
        // inside the loop.
        var lines = text.Split(Separators).Select(l => l.Trim(' ')).Where(l => l.Length > 0);
        foreach (var line in lines)
        {
            var servIdx = line.IndexOf(ResourceStrings.Lookup(58868), StringComparison.OrdinalIgnoreCase);
            // Only the first segment with non-empty text after the marker sets the serving size.
            // Once it is set, later marker segments go on to field matching, while a marker with
            // nothing after it is skipped without setting anything.
            if (result.ServingSize == null && servIdx >= 0)
            {
                // Spaces, colons, tabs and hyphens are trimmed from the text after the marker,
                // which is found case-insensitively.
                var after = line[(servIdx + ResourceStrings.Lookup(58868).Length)..].Trim(' ', ':', '\t', '-');
                if (after.Length > 0)
                {
                    result.ServingSize = after;
                    result.ServingGrams = ParseServingGrams(after);
                }

                continue;
            }

            // ContainsWord's regex is case-sensitive, so the segment is lowercased first, while
            // ParseValue still gets the original text.
            if (FindField(line.ToLowerInvariant()) is not { } field)
            {
                continue;
            }

            // The first value found for a field is kept. A segment whose number cannot be read
            // leaves the field open for later segments.
            if (result.GetValue(field) is not null || ParseValue(line) is not { } value)
            {
                continue;
            }

            result.SetValue(field, value);
        }

        return result;
    }

    /// <summary>
    /// Scans every field and keeps the longest matching keyword, so a long phrase beats a shorter
    /// keyword it contains. With matches of 7 and 13 characters, the 13-character keyword's field
    /// wins.
    /// </summary>
    private static NutritionField? FindField(string line)
    {
        NutritionField? best = null;
        var bestLen = 0;
        foreach (var (field, keywords) in FieldKeywords)
        {
            foreach (var kw in keywords)
            {
                if (kw.Length > bestLen && ContainsWord(kw, line))
                {
                    best = field;
                    bestLen = kw.Length;
                }
            }
        }

        return best;
    }

    /// <summary>
    /// The keyword is escaped so any regex metacharacters in it match literally, and it is wrapped
    /// on both sides in the pattern text from Lookup(62376).
    /// </summary>
    private static bool ContainsWord(string keyword, string line) =>
        Regex.IsMatch(line, ResourceStrings.Lookup(62376) + Regex.Escape(keyword) + ResourceStrings.Lookup(62376));

    private static double? ParseValue(string line)
    {
        // StripPattern matches are replaced first; then the first NumberPattern match is taken and
        // parsed with the invariant culture.
        var cleaned = StripPattern.Replace(line, ResourceStrings.Lookup(62028));
        var m = NumberPattern.Match(cleaned);
        return m.Success
            ? double.Parse(m.Value, CultureInfo.InvariantCulture)
            : null;
    }

    private static double? ParseServingGrams(string text)
    {
        // ServingPattern locates a part of the serving text, and NumberPattern then takes the
        // number from within that match.
        var m = ServingPattern.Match(text);
        return m.Success
            ? double.Parse(NumberPattern.Match(m.Value).Value, CultureInfo.InvariantCulture)
            : null;
    }
}
