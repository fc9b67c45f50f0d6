/*
 * Conditions over recipe columns are turned into readable text and edited in place. Titles for
 * columns and options come from switch tables. GetOptions and CreateDefaultValue pick the allowed
 * comparisons and the starting value from the column's subset, and SetSingleField applies both
 * whenever the field changes. Rendering runs FormatFilter, then FormatTerm for each term, then
 * FormatSelection and FormatValue. Nested groups recurse back into FormatFilter. Values holding
 * item lists are resolved to display names through the category and cookbook stores and then
 * sorted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Paprika.Shared.Models;

namespace Recipes;

public static class RecipeExtensions
{
    /// <summary>
    /// Multi-field conditions only ever hold these columns, and the order here is the order
    /// ToggleField writes them back in.
    /// </summary>
    public static readonly RecipeColumn[] TextFields =
    {
        RecipeColumn.Name, RecipeColumn.Title, RecipeColumn.Description, RecipeColumn.Notes,
        RecipeColumn.Servings2, RecipeColumn.Source, RecipeColumn.SourceUrl, RecipeColumn.Author
    };

    public static readonly RecipeColumn[] NumericFields =
    {
        RecipeColumn.PrepTime, RecipeColumn.CookTime, RecipeColumn.TotalTime,
        RecipeColumn.Servings, RecipeColumn.Difficulty, RecipeColumn.Rating
    };

    public static readonly RecipeColumn[] DateFields =
    {
        RecipeColumn.Calories, RecipeColumn.Protein, RecipeColumn.Carbs
    };

    public static readonly RecipeColumn[] ListFields =
    {
        RecipeColumn.Categories, RecipeColumn.Cookbooks
    };

    public static readonly RecipeColumn[] MediaFields =
    {
        RecipeColumn.Thumbnail, RecipeColumn.Tags
    };

    /// <summary>
    /// Returns null for any column not listed.
    /// </summary>
    public static string GetTitle(this RecipeColumn a)
    {
        switch (a)
        {
            case RecipeColumn.Name:
                return Strings.Name;
            case RecipeColumn.Title:
                return Strings.NameLabelText;
            case RecipeColumn.Description:
                return Strings.NamePlaceholderText;
            case RecipeColumn.Notes:
                return Strings.Notes;
            case RecipeColumn.Servings2:
                return Strings.ReheatText;
            case RecipeColumn.Source:
                return Strings.Source;
            case RecipeColumn.SourceUrl:
                return Strings.SourceUrl;
            case RecipeColumn.Author:
                return Strings.NotesLabelText;
            case RecipeColumn.PrepTime:
                return Strings.ThawText;
            case RecipeColumn.CookTime:
                return Strings.FreezeText;
            case RecipeColumn.TotalTime:
                return Strings.TotalTime;
            case RecipeColumn.Servings:
                return Strings.Servings;
            case RecipeColumn.Difficulty:
                return Strings.Difficulty;
            case RecipeColumn.Rating:
                return Strings.Rating;
            case RecipeColumn.Calories:
                return Strings.MapValueText;
            case RecipeColumn.Protein:
                return Strings.EnumValueText;
            case RecipeColumn.Carbs:
                return Strings.DefaultValueText;
            case RecipeColumn.Categories:
                return Strings.Categories;
            case RecipeColumn.Cookbooks:
                return Strings.Cookbook;
            case RecipeColumn.Thumbnail:
                return Strings.Thumbnail;
            case RecipeColumn.Tags:
                return Strings.CustomValueText;
            default:
                return null;
        }
    }

    /// <summary>
    /// string.Join treats a null element as empty, so a column without a title adds nothing between
    /// separators.
    /// </summary>
    public static string JoinFieldTitles(this Condition a)
        => string.Join(ResourceStrings.Lookup(63521), a.Fields.Select(x => x.GetTitle()));

    public static bool IsTextField(this RecipeColumn a) => TextFields.Contains(a);

    public static void ToggleField(this Condition a, RecipeColumn b)
    {
        // The check uses both the current Field and b, so a non-text field on either side always
        // switches wholesale.
        if (!IsTextField(a.Field) || !IsTextField(b))
        {
            SetSingleField(a, b);
            return;
        }

        // The field list is edited on a copy and assigned back only once the new set is known.
        var fields = new List<RecipeColumn>(a.Fields);
        if (fields.Contains(b))
        {
            // Removing the last remaining field is ignored, so a condition never ends up with no
            // fields.
            if (fields.Count == 1)
                return;
            fields.Remove(b);
        }
        else
        {
            fields.Add(b);
        }

        // Rebuilding from TextFields puts the fields into canonical order. For example, Fields
        // [Notes] toggled with Name becomes [Name, Notes], not [Notes, Name].
        a.Fields = TextFields.Where(fields.Contains).ToList();
    }

    public static void SetSingleField(this Condition a, RecipeColumn b)
    {
        // Picking the field that is already the only one keeps the current comparison and value,
        // rather than resetting them.
        if (a.Fields.Count == 1 && a.Field == b)
            return;

        a.Field = b;
        // The first allowed option becomes the comparison. For a text column that is Vegetarian,
        // and for Difficulty it is Baked.
        a.Comparison = GetOptions(b).FirstOrDefault();
        a.Value = CreateDefaultValue(b);
    }

    public static RecipeFilterFlags[] GetOptions(this RecipeColumn a)
    {
        // Difficulty falls in the Minimal subset, so it has to be caught before the subset switch
        // to get its own two-option list.
        if (a == RecipeColumn.Difficulty)
            return new[] { RecipeFilterFlags.Baked, RecipeFilterFlags.Grilled };

        return RecipeFieldInfo.GetKind(a) switch
        {
            RecipeSubset.Minimal => new[]
            {
                RecipeFilterFlags.Vegetarian, RecipeFilterFlags.Vegan, RecipeFilterFlags.Baked, RecipeFilterFlags.Grilled,
                RecipeFilterFlags.GlutenFree, RecipeFilterFlags.DairyFree, RecipeFilterFlags.Quick, RecipeFilterFlags.Spicy
            },
            RecipeSubset.Basic => new[]
            {
                RecipeFilterFlags.Baked, RecipeFilterFlags.Grilled, RecipeFilterFlags.Soup, RecipeFilterFlags.Dessert,
                RecipeFilterFlags.Salad, RecipeFilterFlags.Breakfast, RecipeFilterFlags.Drink
            },
            RecipeSubset.Standard => new[] { RecipeFilterFlags.Snack, RecipeFilterFlags.Sauce },
            RecipeSubset.Categories => new[]
            {
                RecipeFilterFlags.Beef, RecipeFilterFlags.Pork, RecipeFilterFlags.Eggs, RecipeFilterFlags.Cheese
            },
            RecipeSubset.Cookbooks => new[] { RecipeFilterFlags.Nuts, RecipeFilterFlags.Fruit },
            RecipeSubset.Thumbnail => new[] { RecipeFilterFlags.Present, RecipeFilterFlags.Pasta },
            RecipeSubset.Tags => new[]
            {
                RecipeFilterFlags.HasNone, RecipeFilterFlags.HasAny, RecipeFilterFlags.Fish, RecipeFilterFlags.Poultry
            },
            _ => Array.Empty<RecipeFilterFlags>()
        };
    }

    /// <summary>
    /// Returns null for any option not listed.
    /// </summary>
    public static string GetTitle(this RecipeFilterFlags a)
    {
        switch (a)
        {
            case RecipeFilterFlags.Vegetarian:
                return Strings.ThumbnailFitText;
            case RecipeFilterFlags.Vegan:
                return Strings.ThumbnailCropText;
            case RecipeFilterFlags.GlutenFree:
                return Strings.ThumbnailPaddingText;
            case RecipeFilterFlags.DairyFree:
                return Strings.ThumbnailBorderText;
            case RecipeFilterFlags.Quick:
                return Strings.ThumbnailShadowText;
            case RecipeFilterFlags.Spicy:
                return Strings.ThumbnailRoundedText;
            case RecipeFilterFlags.Baked:
                return Strings.PrintMarginText;
            case RecipeFilterFlags.Grilled:
                return Strings.PrintHeaderText;
            case RecipeFilterFlags.Soup:
                return Strings.LayoutGridText;
            case RecipeFilterFlags.Salad:
                return Strings.LayoutListText;
            case RecipeFilterFlags.Dessert:
                return Strings.LayoutCardText;
            case RecipeFilterFlags.Breakfast:
                return Strings.LayoutCompactText;
            case RecipeFilterFlags.Drink:
                return Strings.LayoutWideText;
            case RecipeFilterFlags.Snack:
                return Strings.LayoutNarrowText;
            case RecipeFilterFlags.Sauce:
                return Strings.LayoutTileText;
            case RecipeFilterFlags.Beef:
                return Strings.LayoutColumnText;
            case RecipeFilterFlags.Pork:
                return Strings.LayoutRowText;
            case RecipeFilterFlags.Eggs:
                return Strings.LayoutSpacingText;
            case RecipeFilterFlags.Nuts:
                return Strings.LayoutMarginText;
            case RecipeFilterFlags.Fruit:
                return Strings.LayoutPaddingText;
            case RecipeFilterFlags.Cheese:
                return Strings.LayoutAlignText;
            case RecipeFilterFlags.Present:
                return Strings.ThumbnailTopText;
            case RecipeFilterFlags.Pasta:
                return Strings.ThumbnailBottomText;
            case RecipeFilterFlags.HasNone:
                return Strings.HasNone;
            case RecipeFilterFlags.HasAny:
                return Strings.ThumbnailCenterText;
            case RecipeFilterFlags.Fish:
                return Strings.ThumbnailStretchText;
            case RecipeFilterFlags.Poultry:
                return Strings.ThumbnailFillText;
            default:
                return null;
        }
    }

    /// <summary>
    /// These five options are inserted into a shared format string; every other option uses its
    /// plain title.
    /// </summary>
    public static string GetDisplayTitle(this RecipeFilterFlags a)
    {
        if (a is RecipeFilterFlags.Soup or RecipeFilterFlags.Salad or RecipeFilterFlags.Dessert
            or RecipeFilterFlags.Breakfast or RecipeFilterFlags.Drink)
        {
            return string.Format(Strings.PrintLayoutText, GetTitle(a));
        }

        return GetTitle(a);
    }

    /// <summary>
    /// Options that return false are rendered without a value part by FormatSelection.
    /// </summary>
    public static bool HasValueOption(this RecipeFilterFlags a) =>
        a switch
        {
            RecipeFilterFlags.Quick or RecipeFilterFlags.Spicy or RecipeFilterFlags.Snack or RecipeFilterFlags.Sauce
                or RecipeFilterFlags.Present or RecipeFilterFlags.Pasta or RecipeFilterFlags.HasNone
                or RecipeFilterFlags.HasAny or RecipeFilterFlags.Fish or RecipeFilterFlags.Poultry
                or RecipeFilterFlags.Cheese => false,
            _ => true
        };

    /// <summary>
    /// Only the three time columns carry a hint, which FormatHint appends after numeric values.
    /// </summary>
    public static string GetHint(this RecipeColumn a)
        => a is RecipeColumn.PrepTime or RecipeColumn.CookTime or RecipeColumn.TotalTime
            ? Strings.MuteText
            : null;

    /// <summary>
    /// Text columns and Difficulty start with empty text, and the Basic columns start at zero.
    /// Category and cookbook columns start with an empty item list. The Standard, Thumbnail and
    /// Tags columns start with no value.
    /// </summary>
    public static FilterValue CreateDefaultValue(this RecipeColumn a) =>
        RecipeFieldInfo.GetKind(a) switch
        {
            RecipeSubset.Minimal => FilterValue.FromText(""),
            RecipeSubset.Basic => FilterValue.FromNumber(0d),
            RecipeSubset.Categories or RecipeSubset.Cookbooks => FilterValue.FromItems(Array.Empty<string>()),
            _ => FilterValue.None
        };

    public static string FormatFilter(this Group2 a)
    {
        // Terms are joined with one of two lookup strings depending on whether the group needs all
        // of its terms or any of them.
        var separator = a.Logic == Group2.GroupLogic.All
            ? ResourceStrings.Lookup(63705)
            : ResourceStrings.Lookup(63708);
        // Empty pieces are dropped before joining, so an empty nested group leaves no doubled
        // separator.
        return string.Join(separator, a.Terms.Select(FormatTerm).Where(x => !string.IsNullOrEmpty(x)));
    }

    private static string FormatTerm(Term a)
    {
        // A nested group is rendered recursively and wrapped in a pair of lookup strings.
        if (a.HasGroup)
        {
            var text = FormatFilter(a.Group);
            if (!string.IsNullOrEmpty(text))
            {
                return ResourceStrings.Lookup(63691) + text + ResourceStrings.Lookup(63682);
            }

            // An empty nested group yields an empty string, which the caller filters out.
            return "";
        }

        return FormatSelection(a.Clause);
    }

    public static string FormatSelection(this Condition a)
    {
        var separator = ResourceStrings.Lookup(63056);
        // Options without a value render as titles plus option only. Otherwise the value is
        // appended after a second separator.
        if (!HasValueOption(a.Comparison))
        {
            return JoinFieldTitles(a) + separator + GetDisplayTitle(a.Comparison);
        }

        return $"{JoinFieldTitles(a)}{separator}{GetDisplayTitle(a.Comparison)}{separator}{FormatValue(a)}";
    }

    /// <summary>
    /// Text is wrapped between two lookup strings. A number is followed by the column hint, and a
    /// range becomes start, separator, end, then hint. A flag picks one of two strings, and an
    /// items value becomes a sorted list of names. Any other kind renders empty.
    /// </summary>
    private static string FormatValue(Condition a) =>
        a.Value.Kind switch
        {
            FilterValue.FilterValueKind.Text => ResourceStrings.Lookup(63048) + a.Value.Text + ResourceStrings.Lookup(63073),
            FilterValue.FilterValueKind.Number => FormatNumber(a.Value.Number) + FormatHint(a),
            FilterValue.FilterValueKind.Range => FormatNumber(a.Value.RangeStart) + ResourceStrings.Lookup(63005)
                                                 + FormatNumber(a.Value.RangeEnd) + FormatHint(a),
            FilterValue.FilterValueKind.Flag => a.Value.Flag
                ? ResourceStrings.Lookup(62994)
                : ResourceStrings.Lookup(62999),
            FilterValue.FilterValueKind.Items => FormatItems(a),
            _ => ""
        };

    private static string FormatItems(Condition a)
    {
        // The field decides which store resolves the names. For other fields the list is empty, so
        // the rendered text is empty.
        var items = SortedItemsFor(a.Value.ItemsOrEmpty, a.Field);
        return string.Join(ResourceStrings.Lookup(62990), items);
    }

    /// <summary>
    /// Each stored name is looked up in the matching store. Names that are not found, or whose
    /// status equals a set lookup string, are dropped. The survivors are sorted by display name,
    /// current culture, ignoring case. Any column other than Categories or Cookbooks gives an empty
    /// list.
    /// </summary>
    public static List<string> SortedItemsFor(List<string> a, RecipeColumn b)
    {
        IEnumerable<string> names;
        switch (b)
        {
            case RecipeColumn.Categories:
                names = a.Select(x => Stores.RecipeCategories.FindByName(x))
                    .Where(x => x != null && x.Status != ResourceStrings.Lookup(63507))
                    .Select(x => x.DisplayName);
                break;
            case RecipeColumn.Cookbooks:
                names = a.Select(x => Stores.Cookbooks.FindByName(x))
                    .Where(x => x != null && x.Status != ResourceStrings.Lookup(63529))
                    .Select(x => x.DisplayName);
                break;
            default:
                return new List<string>();
        }

        return names.OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    private static string FormatHint(Condition a)
    {
        var hint = GetHint(a.Field);
        if (hint == null)
            return "";
        return ResourceStrings.Lookup(62989) + hint;
    }

    /// <summary>
    /// Whole numbers lose their decimal part. For example, 30.0 prints as "30", while 2.5 stays
    /// "2.5" in the current culture's format.
    /// </summary>
    private static string FormatNumber(double a)
        => a == Math.Round(a)
            ? ((long)a).ToString()
            : a.ToString();
}
