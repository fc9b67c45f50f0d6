/*
 * Maps each NutritionField to display text, unit text and an optional daily reference factor, and
 * turns raw amounts and percentages into rounded display strings. All text comes from numbered
 * ResourceStrings lookups. GetUnitFactor feeds both percent methods, which return null when a
 * field has no positive factor. FormatAmount snaps an amount to a field-specific step with the
 * shared away-from-zero rounding helper and passes the result to FormatNumber, which applies the
 * culture's decimal separator. The class keeps no mutable state besides AllUnits, so its methods
 * can be called in any order.
 */
using System;
using System.Globalization;

namespace Recipes;

/// <summary>
/// Names, units, daily values and formatting for <see cref="NutritionField"/>.
/// </summary>
public static class IngredientUnits
{
    /// <summary>
    /// Each of the 17 listed fields maps to its own numbered lookup; any other NutritionField value
    /// throws ArgumentOutOfRangeException, whose message is also looked up.
    /// </summary>
    public static string GetName(NutritionField field) => field switch
    {
        NutritionField.Calories => ResourceStrings.Lookup(920),
        NutritionField.TotalFat => ResourceStrings.Lookup(541),
        NutritionField.SaturatedFat => ResourceStrings.Lookup(553),
        NutritionField.TransFat => ResourceStrings.Lookup(731),
        NutritionField.Sodium => ResourceStrings.Lookup(716),
        NutritionField.Carbohydrates => ResourceStrings.Lookup(756),
        NutritionField.Fiber => ResourceStrings.Lookup(694),
        NutritionField.Sugar => ResourceStrings.Lookup(6242),
        NutritionField.Protein => ResourceStrings.Lookup(6171),
        NutritionField.VitaminA => ResourceStrings.Lookup(6150),
        NutritionField.VitaminC => ResourceStrings.Lookup(6200),
        NutritionField.Calcium => ResourceStrings.Lookup(6350),
        NutritionField.Iron => ResourceStrings.Lookup(11790),
        NutritionField.Potassium => ResourceStrings.Lookup(11782),
        NutritionField.Magnesium => ResourceStrings.Lookup(11825),
        NutritionField.Zinc => ResourceStrings.Lookup(11981),
        NutritionField.Water => ResourceStrings.Lookup(11974),
        _ => throw new ArgumentOutOfRangeException(ResourceStrings.Lookup(10790))
    };

    /// <summary>
    /// Calories, the group Fiber/Sugar/Magnesium/Zinc/Water, and Potassium each get a separate
    /// entry; every other value falls to the default entry and never throws, unlike GetName.
    /// FormatAmount appends this suffix for every field except Calories.
    /// </summary>
    public static string GetUnitSuffix(NutritionField field) => field switch
    {
        NutritionField.Calories => ResourceStrings.Lookup(10551),
        NutritionField.Fiber or NutritionField.Sugar or NutritionField.Magnesium
            or NutritionField.Zinc or NutritionField.Water => ResourceStrings.Lookup(13554),
        NutritionField.Potassium => ResourceStrings.Lookup(13553),
        _ => ResourceStrings.Lookup(13542)
    };

    /// <summary>Daily reference value of a field. null = no reference value.</summary>
    public static double? GetUnitFactor(NutritionField field) => field switch
    {
        NutritionField.TotalFat => 78, NutritionField.SaturatedFat => 20,
        NutritionField.Fiber => 300, NutritionField.Sugar => 2300, NutritionField.Protein => 275,
        NutritionField.VitaminA => 28, NutritionField.Calcium => 50, NutritionField.Iron => 50,
        NutritionField.Potassium => 20, NutritionField.Magnesium => 1300, NutritionField.Zinc => 18,
        NutritionField.Water => 4700,
        _ => null
    };

    /// <summary>
    /// The sets in IsVolumeLike and IsWeightLike do not overlap, and Calories, Potassium,
    /// Magnesium, Zinc and Water belong to neither, so both return false for those five.
    /// </summary>
    public static bool IsVolumeLike(NutritionField field) =>
        field is NutritionField.SaturatedFat or NutritionField.TransFat or NutritionField.Sodium
            or NutritionField.Carbohydrates or NutritionField.VitaminA or NutritionField.VitaminC
            or NutritionField.Calcium;

    public static bool IsWeightLike(NutritionField field) =>
        field is NutritionField.TotalFat or NutritionField.Fiber or NutritionField.Sugar
            or NutritionField.Protein or NutritionField.Iron;

    /// <summary>
    /// Covers the same 17 fields as GetName through a separate set of lookups; unlisted values
    /// throw.
    /// </summary>
    public static string GetUnitSymbol(NutritionField field) => field switch
    {
        NutritionField.Calories => ResourceStrings.Lookup(13472),
        NutritionField.TotalFat => ResourceStrings.Lookup(13159),
        NutritionField.SaturatedFat => ResourceStrings.Lookup(13085),
        NutritionField.TransFat => ResourceStrings.Lookup(13071),
        NutritionField.Sodium => ResourceStrings.Lookup(13061),
        NutritionField.Carbohydrates => ResourceStrings.Lookup(13105),
        NutritionField.Fiber => ResourceStrings.Lookup(13277),
        NutritionField.Sugar => ResourceStrings.Lookup(13265),
        NutritionField.Protein => ResourceStrings.Lookup(13256),
        NutritionField.VitaminA => ResourceStrings.Lookup(13303),
        NutritionField.VitaminC => ResourceStrings.Lookup(13289),
        NutritionField.Calcium => ResourceStrings.Lookup(13210),
        NutritionField.Iron => ResourceStrings.Lookup(13199),
        NutritionField.Potassium => ResourceStrings.Lookup(13191),
        NutritionField.Magnesium => ResourceStrings.Lookup(13245),
        NutritionField.Zinc => ResourceStrings.Lookup(13237),
        NutritionField.Water => ResourceStrings.Lookup(13230),
        _ => throw new ArgumentOutOfRangeException(ResourceStrings.Lookup(12892))
    };

    /// <summary>
    /// Whole numbers drop decimals; otherwise the invariant text with the
    /// culture's decimal separator.
    /// </summary>
    public static string FormatNumber(double value, CultureInfo? culture = null)
    {
        // Integral values below 1e15 in magnitude print through a long cast with no decimals, e.g.
        // 3.0 → "3"; the bound keeps the cast inside long range. NaN fails the equality and
        // infinities fail the bound, so both take the string path below.
        if (value == Math.Round(value) && Math.Abs(value) < 1e15)
            return ((long)value).ToString(CultureInfo.InvariantCulture);
        string s = value.ToString(CultureInfo.InvariantCulture);
        string sep = (culture ?? CultureInfo.CurrentCulture).NumberFormat.NumberDecimalSeparator;
        // The invariant text is rewritten only when the culture's separator differs from the
        // looked-up string; when they match, the text is returned as is.
        return sep == ResourceStrings.Lookup(18623) ? s : s.Replace(ResourceStrings.Lookup(18623), sep);
    }

    /// <summary>
    /// Lists the 17 fields that GetName and GetUnitSymbol accept, in the order of their switch
    /// arms.
    /// </summary>
    public static readonly NutritionField[] AllUnits =
    {
        NutritionField.Calories, NutritionField.TotalFat,
        NutritionField.SaturatedFat, NutritionField.TransFat, NutritionField.Sodium, NutritionField.Carbohydrates,
        NutritionField.Fiber, NutritionField.Sugar, NutritionField.Protein, NutritionField.VitaminA,
        NutritionField.VitaminC, NutritionField.Calcium, NutritionField.Iron, NutritionField.Potassium,
        NutritionField.Magnesium, NutritionField.Zinc, NutritionField.Water
    };

    /// <summary>
    /// Percent of the daily value. null when no <see cref="GetUnitFactor"/>.
    /// </summary>
    public static int? GetPercentOfDailyValue(NutritionField field, double? value)
    {
        double? factor = GetUnitFactor(field);
        // The pattern "is not > 0" rejects a null factor as well as a zero or negative one, so the
        // division never runs without a positive divisor. Example: TotalFat 39 gives 39 / 78 * 100
        // = 50.
        if (value == null || factor is not > 0) return null;
        return (int)RoundAwayFromZero(value.Value / factor.Value * 100);
    }

    /// <summary>
    /// The four fields that GetRoundedPercentStep snaps to 2, 5 or 10 percent steps.
    /// </summary>
    private static bool UsesSteppedPercent(NutritionField field) =>
        field is NutritionField.Potassium or NutritionField.Magnesium
            or NutritionField.Zinc or NutritionField.Water;

    /// <summary>
    /// Display string for an amount, snapped to a field-specific interval.
    /// </summary>
    public static string FormatAmount(NutritionField field, double value, CultureInfo? culture = null)
    {
        // Calories never carries a suffix, so its label is empty.
        string label = field == NutritionField.Calories ? "" : GetUnitSuffix(field);
        switch (field)
        {
            case NutritionField.Calories:
                // Values under 5, negatives included, return a fixed looked-up text; up to 50
                // snaps to 5, above that to 10. Example: 47 → 9.4 → 9 → 45; 52 → 5.2 → 5 → 50.
                if (value < 5) return ResourceStrings.Lookup(12877);
                return FormatNumber(value <= 50 ? Snap(5) : Snap(10), culture);
            case NutritionField.TotalFat:
            case NutritionField.SaturatedFat:
            case NutritionField.TransFat:
            case NutritionField.Sodium:
            case NutritionField.Carbohydrates:
                // Below 0.5 gives fixed text; below 5 snaps to halves, e.g. 2.3 → 4.6 → 5 → 2.5;
                // from 5 up rounds to whole units.
                if (value < 0.5) return ResourceStrings.Lookup(12877) + label;
                return FormatNumber(value < 5 ? Snap(0.5) : Snap(1), culture) + label;
            case NutritionField.Fiber:
                // Fiber has three bands: under 2 and from 2 to 5 inclusive each return their own
                // fixed text, and larger amounts snap to multiples of 5, e.g. 12 → 2.4 → 2 → 10.
                if (value < 2) return ResourceStrings.Lookup(12877) + label;
                if (value <= 5) return ResourceStrings.Lookup(12875) + label;
                return FormatNumber(Snap(5), culture) + label;
            case NutritionField.Sugar:
            case NutritionField.Water:
                if (value < 5) return ResourceStrings.Lookup(12877) + label;
                // Sugar and Water share thresholds; 140 is the last value snapped to 5, so 143 →
                // 14.3 → 14 → 140, while 146 → 14.6 → 15 → 150.
                return FormatNumber(value <= 140 ? Snap(5) : Snap(10), culture) + label;
            case NutritionField.Protein:
            case NutritionField.VitaminA:
            case NutritionField.VitaminC:
            case NutritionField.Calcium:
            case NutritionField.Iron:
                if (value < 0.5) return ResourceStrings.Lookup(12877) + label;
                // From 0.5 up to just under 1 a second fixed text is used; from 1 up values round
                // to whole numbers.
                if (value < 1) return ResourceStrings.Lookup(18454) + label;
                return FormatNumber(Snap(1), culture) + label;
            default:
                // Only Potassium, Magnesium and Zinc reach this branch; they keep two significant
                // digits, e.g. 1234 → 1200.
                return FormatNumber(RoundSignificant(value, 2), culture) + label;
        }

        // Local function capturing value: rounds to the nearest multiple of step, with midpoints
        // going away from zero.
        double Snap(double step) => RoundAwayFromZero(value / step) * step;
    }

    /// <summary>
    /// Percent of the daily value. <c>null</c> if <paramref name="value"/> is
    /// null or the field has no daily value. For potassium, magnesium, zinc
    /// and water the percent is rounded to a step: ≤10% → 2%, ≤50% → 5%,
    /// &gt;50% → 10%.
    /// </summary>
    public static int? GetRoundedPercentStep(NutritionField field, double? value)
    {
        double? factor = GetUnitFactor(field);
        if (value == null || factor is not > 0) return null;
        double pct = value.Value / factor.Value * 100;

        // Fields outside the stepped set get the plain rounded percent, the same result as
        // GetPercentOfDailyValue.
        if (!UsesSteppedPercent(field))
            return (int)RoundAwayFromZero(pct);

        // The step is chosen from the unrounded percent. Example: Potassium 7 gives 35%, step 5,
        // 35 / 5 = 7 → 35; Potassium 1.5 gives 7.5%, step 2, 3.75 → 4 → 8.
        int interval = pct <= 10 ? 2 : pct <= 50 ? 5 : 10;
        return (int)(RoundAwayFromZero(pct / interval) * interval);
    }

    /// <summary>
    /// Rounds to two decimals before formatting: 3.14159 → 314.159 → 314 → 3.14, and 2.0 prints as
    /// "2".
    /// </summary>
    public static string FormatRoundedNumber(double value, CultureInfo? culture = null) =>
        FormatNumber(RoundAwayFromZero(value * 100) / 100, culture);

    /// <summary>
    /// Rounding in this class goes through this helper, so midpoints grow in magnitude, e.g. 2.5 →
    /// 3 and -2.5 → -3, instead of Math.Round's default round-to-even.
    /// </summary>
    private static double RoundAwayFromZero(double value) =>
        Math.Round(value, MidpointRounding.AwayFromZero);

    private static double RoundSignificant(double value, int digits)
    {
        // Zero returns early because Log10(0) is negative infinity and the scale would not be a
        // usable number.
        if (value == 0) return 0;
        // The scale moves the wanted digits left of the point: for 0.0456, Log10 ≈ -1.34, ceiling
        // -1, scale 10^3, 45.6 → 46 → 0.046.
        double scale = Math.Pow(10, digits - Math.Ceiling(Math.Log10(Math.Abs(value))));
        return RoundAwayFromZero(value * scale) / scale;
    }
}
