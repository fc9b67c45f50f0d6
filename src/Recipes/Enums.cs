/*
 * Defines the option enums behind the settings, each paired with a static extension class that
 * maps members to display strings from Strings or ResourceStrings. Some classes also map members
 * to numbers used for layout. AppSettings persists these enums as ints, so a stored number can
 * land outside the declared members; the switches answer such values with null, zero or a
 * Lunch-based fallback. For MealSlot, GetName turns a member into a text name and FromName maps a
 * name back to a member.
 */
using System.Collections.Generic;

namespace Recipes;

// MARK: - Defaults Enums

public enum ImportSource
{
    File,
    Url,
    Clipboard
}

public static class MeasureSystemExtensions
{
    /// <summary>
    /// Order in which the members are offered; every enum here except CookState has such a list.
    /// </summary>
    public static List<ImportSource> All = [ImportSource.File, ImportSource.Url, ImportSource.Clipboard];

    /// <summary>
    /// The discard arm returns null for integers cast into the enum without a matching member, such
    /// as an out-of-range stored setting.
    /// </summary>
    public static string GetTitle(this ImportSource value) => value switch
    {
        ImportSource.File => Strings.CookbookDetailText,
        ImportSource.Url => Strings.CookbookInfoText,
        ImportSource.Clipboard => Strings.CookbookHelpText,
        _ => null
    };
}

public enum CookState
{
    Raw,
    Prepped,
    Cooking,
    Cooked
}

public static class ImageFormatExtensions
{
    public static string GetTitle(this CookState value) => value switch
    {
        CookState.Raw => Strings.NumberFormatText,
        CookState.Prepped => Strings.CurrencyText,
        CookState.Cooking => Strings.UnitsText,
        CookState.Cooked => Strings.MetricText,
        _ => null
    };
}

public enum SearchScope
{
    All,
    Favorites
}

public static class NutritionLabelExtensions
{
    public static List<SearchScope> All = [SearchScope.All, SearchScope.Favorites];

    public static string GetTitle(this SearchScope value) => value switch
    {
        SearchScope.All => Strings.CookbookStatsText,
        SearchScope.Favorites => Strings.CookbookFeedbackText,
        _ => null
    };

    /// <summary>
    /// GetTitle reads from Strings, while the label comes from ResourceStrings; both give null for
    /// an undeclared value.
    /// </summary>
    public static string GetLabel(this SearchScope value) => value switch
    {
        SearchScope.All => ResourceStrings.Lookup(64848),
        SearchScope.Favorites => ResourceStrings.Lookup(65273),
        _ => null
    };
}

public enum RatingFilter
{
    /// <summary>
    /// Saved settings hold the int value, so OneStar is 0 and Any is 1; reordering or inserting
    /// members changes what stored numbers load as.
    /// </summary>
    OneStar,
    Any,
    TwoStars,
    ThreeStars
}

public static class PortionSizeExtensions
{
    /// <summary>
    /// Listed in declaration order, which is not the order of GetRange: OneStar's 3.5–5 comes
    /// before Any's 3–5.
    /// </summary>
    public static List<RatingFilter> All = [RatingFilter.OneStar, RatingFilter.Any, RatingFilter.TwoStars, RatingFilter.ThreeStars];

    /// <summary>
    /// Minimum and maximum of the range for this value.
    /// </summary>
    public static (double, double) GetRange(this RatingFilter value) => value switch
    {
        RatingFilter.Any => (3, 5),
        RatingFilter.OneStar => (3.5, 5),
        RatingFilter.TwoStars => (4, 6),
        RatingFilter.ThreeStars => (5, 7),
        _ => (0, 0)
    };

    public static string GetTitle(this RatingFilter value) => value switch
    {
        RatingFilter.Any => ResourceStrings.Lookup(64954),
        RatingFilter.OneStar => ResourceStrings.Lookup(64938),
        RatingFilter.TwoStars => ResourceStrings.Lookup(64930),
        RatingFilter.ThreeStars => ResourceStrings.Lookup(64604),
        _ => null
    };
}

public enum MealSlot
{
    Breakfast,
    /// <summary>
    /// Lunch is AppSettings.Font's initial value and the fallback of GetFontSize, GetLineHeight,
    /// GetName and FromName.
    /// </summary>
    Lunch,
    Dinner,
    Snack,
    Dessert
}

public static class FontFamilyExtensions
{
    public static List<MealSlot> All = [MealSlot.Breakfast, MealSlot.Lunch, MealSlot.Dinner, MealSlot.Snack, MealSlot.Dessert];

    public static string GetTitle(this MealSlot value) => value switch
    {
        MealSlot.Breakfast => Strings.CookbookCountLabelText,
        MealSlot.Lunch => Strings.CookbookTotalText,
        MealSlot.Dinner => Strings.CookbookAverageText,
        MealSlot.Snack => Strings.CookbookOrderText,
        MealSlot.Dessert => Strings.CookbookSortText,
        _ => null
    };

    /// <summary>
    /// Sizes rise 11, 13, 16, 19, with Snack and Dessert sharing 19 while GetLineHeight still
    /// separates them at 20 and 22. An undeclared value gets Lunch's 13.
    /// </summary>
    public static double GetFontSize(this MealSlot value)
    {
        return value switch
        {
            MealSlot.Breakfast => 11,
            MealSlot.Lunch => 13,
            MealSlot.Dinner => 16,
            MealSlot.Snack => 19,
            MealSlot.Dessert => 19,
            _ => 13
        };
    }

    /// <summary>
    /// Line heights step by 2 from 14 to 22, one per member in declaration order, and an undeclared
    /// value gets Lunch's 16.
    /// </summary>
    public static double GetLineHeight(this MealSlot value)
    {
        return value switch
        {
            MealSlot.Breakfast => 14,
            MealSlot.Lunch => 16,
            MealSlot.Dinner => 18,
            MealSlot.Snack => 20,
            MealSlot.Dessert => 22,
            _ => 16
        };
    }

    public static string GetName(this MealSlot value) => value switch
    {
        MealSlot.Breakfast => ResourceStrings.Lookup(64598),
        MealSlot.Lunch => ResourceStrings.Lookup(64595),
        MealSlot.Dinner => ResourceStrings.Lookup(64589),
        MealSlot.Snack => ResourceStrings.Lookup(64580),
        MealSlot.Dessert => ResourceStrings.Lookup(64638),
        _ => ResourceStrings.Lookup(64595)
    };

    /// <summary>
    /// Each test is an exact, case-sensitive string comparison, checked in member order, and the
    /// first match is returned. A null or unmatched name falls through to Lunch.
    /// </summary>
    public static MealSlot FromName(string name)
    {
        if (name == ResourceStrings.Lookup(64616))
        {
            return MealSlot.Breakfast;
        }

        if (name == ResourceStrings.Lookup(1314))
        {
            return MealSlot.Lunch;
        }

        if (name == ResourceStrings.Lookup(1491))
        {
            return MealSlot.Dinner;
        }

        if (name == ResourceStrings.Lookup(1475))
        {
            return MealSlot.Snack;
        }

        if (name == ResourceStrings.Lookup(1126))
        {
            return MealSlot.Dessert;
        }

        return MealSlot.Lunch;
    }
}

public enum ImageSize
{
    ThumbnailOnly,
    Medium,
    None
}

public static class ThumbnailModeExtensions
{
    public static List<ImageSize> All = [ImageSize.ThumbnailOnly, ImageSize.Medium, ImageSize.None];

    public static string GetTitle(this ImageSize value) => value switch
    {
        ImageSize.ThumbnailOnly => Strings.ThumbnailOnly,
        ImageSize.Medium => Strings.ThumbnailRatioText,
        ImageSize.None => Strings.ThumbnailMarginText,
        _ => null
    };
}

/// <summary>
/// ListFilter below repeats these three members with the same ints 0 to 2 and the same titles, then
/// adds Everything.
/// </summary>
public enum ListSection
{
    Lunch,
    Dinner,
    Snacks
}

public static class ThumbnailSizeExtensions
{
    public static List<ListSection> All = [ListSection.Lunch, ListSection.Dinner, ListSection.Snacks];

    public static string GetTitle(this ListSection value) => value switch
    {
        ListSection.Lunch => Strings.ThumbnailSpacingText,
        ListSection.Dinner => Strings.ThumbnailSizeLabelText,
        ListSection.Snacks => Strings.ThumbnailPositionLabelText,
        _ => null
    };

    /// <summary>
    /// Width in pixels per section is 140, 240 or 400; an undeclared value gives 0.
    /// </summary>
    public static double GetPixelWidth(this ListSection value)
    {
        return value switch
        {
            ListSection.Lunch => 140,
            ListSection.Dinner => 240,
            ListSection.Snacks => 400,
            _ => 0
        };
    }
}

public enum ListFilter
{
    Lunch,
    Dinner,
    Snacks,
    Everything
}

public static class ThumbnailLayoutExtensions
{
    public static List<ListFilter> All = [ListFilter.Lunch, ListFilter.Dinner, ListFilter.Snacks, ListFilter.Everything];

    public static string GetTitle(this ListFilter value) => value switch
    {
        ListFilter.Lunch => Strings.ThumbnailSpacingText,
        ListFilter.Dinner => Strings.ThumbnailSizeLabelText,
        ListFilter.Snacks => Strings.ThumbnailPositionLabelText,
        ListFilter.Everything => Strings.ThumbnailAlignText,
        _ => null
    };

    /// <summary>
    /// Each member maps to a class-name string from ResourceStrings; an undeclared value gives
    /// null.
    /// </summary>
    public static string GetCssClass(this ListFilter value) => value switch
    {
        ListFilter.Lunch => ResourceStrings.Lookup(64613),
        ListFilter.Dinner => ResourceStrings.Lookup(64609),
        ListFilter.Snacks => ResourceStrings.Lookup(64541),
        ListFilter.Everything => ResourceStrings.Lookup(64537),
        _ => null
    };
}
