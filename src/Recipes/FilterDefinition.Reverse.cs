/*
 * Each recipe column and each filter option maps to a lookup string, and that string maps back
 * again, so a column or option can be written as a key and parsed back. Each class holds a forward
 * dictionary written out by hand and a reverse dictionary built from it by swapping pairs. Columns
 * are also sorted into subsets, which other code uses to choose comparisons and default values.
 */
using System.Collections.Generic;
using System.Linq;

namespace Recipes;

public static class RecipeFieldInfo
{
    /// <summary>
    /// Forward table from column to key string. Every column that GetKey may receive needs an entry
    /// here. Every value must be distinct, or building the reverse table fails.
    /// </summary>
    private static readonly Dictionary<RecipeColumn, string> Keys = new()
    {
        { RecipeColumn.Name, ResourceStrings.Lookup(63689) },
        { RecipeColumn.Title, ResourceStrings.Lookup(63680) },
        { RecipeColumn.Description, ResourceStrings.Lookup(63732) },
        { RecipeColumn.Notes, ResourceStrings.Lookup(63723) },
        { RecipeColumn.Servings2, ResourceStrings.Lookup(63717) },
        { RecipeColumn.Source, ResourceStrings.Lookup(63641) },
        { RecipeColumn.SourceUrl, ResourceStrings.Lookup(63632) },
        { RecipeColumn.Author, ResourceStrings.Lookup(63679) },
        { RecipeColumn.PrepTime, ResourceStrings.Lookup(63098) },
        { RecipeColumn.CookTime, ResourceStrings.Lookup(62292) },
        { RecipeColumn.TotalTime, ResourceStrings.Lookup(62285) },
        { RecipeColumn.Servings, ResourceStrings.Lookup(62275) },
        { RecipeColumn.Difficulty, ResourceStrings.Lookup(62328) },
        { RecipeColumn.Rating, ResourceStrings.Lookup(62319) },
        { RecipeColumn.Calories, ResourceStrings.Lookup(62310) },
        { RecipeColumn.Protein, ResourceStrings.Lookup(62234) },
        { RecipeColumn.Carbs, ResourceStrings.Lookup(62227) },
        { RecipeColumn.Categories, ResourceStrings.Lookup(62219) },
        { RecipeColumn.Cookbooks, ResourceStrings.Lookup(62270) },
        { RecipeColumn.Thumbnail, ResourceStrings.Lookup(62260) },
        { RecipeColumn.Tags, ResourceStrings.Lookup(62250) },
    };

    /// <summary>
    /// This is built from Keys during static initialisation, which works because static field
    /// initialisers run in textual order. ToDictionary throws ArgumentException on a repeated key,
    /// so two columns sharing one lookup string would make the type fail to initialise.
    /// </summary>
    private static readonly Dictionary<string, RecipeColumn> FieldsByKey = Keys.ToDictionary(x => x.Value, y => y.Key);

    /// <summary>
    /// These four columns are also the first four that GetKind places in the Basic subset.
    /// </summary>
    public static readonly RecipeColumn[] TimeAndServingFields =
    {
        RecipeColumn.PrepTime, RecipeColumn.CookTime, RecipeColumn.TotalTime, RecipeColumn.Servings
    };

    /// <summary>
    /// The indexer throws KeyNotFoundException for a column missing from Keys, instead of returning
    /// null.
    /// </summary>
    public static string GetKey(this RecipeColumn a) => Keys[a];

    /// <summary>
    /// This returns null for a null or unknown key rather than throwing. The null test comes first
    /// because Dictionary.TryGetValue throws ArgumentNullException on a null key.
    /// </summary>
    public static RecipeColumn? ParseField(string a)
        => a != null && FieldsByKey.TryGetValue(a, out var field)
            ? field
            : null;

    /// <summary>
    /// Unlisted columns fall to Minimal: the eight text columns and Difficulty. For example, Rating
    /// maps to Basic and Author maps to Minimal.
    /// </summary>
    public static RecipeSubset GetKind(this RecipeColumn a) =>
        a switch
        {
            RecipeColumn.PrepTime or RecipeColumn.CookTime or RecipeColumn.TotalTime
                or RecipeColumn.Servings or RecipeColumn.Rating => RecipeSubset.Basic,
            RecipeColumn.Calories or RecipeColumn.Protein or RecipeColumn.Carbs => RecipeSubset.Standard,
            RecipeColumn.Thumbnail => RecipeSubset.Thumbnail,
            RecipeColumn.Tags => RecipeSubset.Tags,
            RecipeColumn.Categories => RecipeSubset.Categories,
            RecipeColumn.Cookbooks => RecipeSubset.Cookbooks,
            _ => RecipeSubset.Minimal
        };
}

public static class OptionInfo
{
    /// <summary>
    /// Forward table from option to key string, with the same rules as the column table: full
    /// coverage for GetOptionKey, and distinct values for the reverse map.
    /// </summary>
    private static readonly Dictionary<RecipeFilterFlags, string> Keys = new()
    {
        { RecipeFilterFlags.Vegetarian, ResourceStrings.Lookup(63622) },
        { RecipeFilterFlags.Vegan, ResourceStrings.Lookup(63663) },
        { RecipeFilterFlags.GlutenFree, ResourceStrings.Lookup(63326) },
        { RecipeFilterFlags.DairyFree, ResourceStrings.Lookup(63317) },
        { RecipeFilterFlags.Quick, ResourceStrings.Lookup(63306) },
        { RecipeFilterFlags.Spicy, ResourceStrings.Lookup(63298) },
        { RecipeFilterFlags.Baked, ResourceStrings.Lookup(63353) },
        { RecipeFilterFlags.Grilled, ResourceStrings.Lookup(63344) },
        { RecipeFilterFlags.Soup, ResourceStrings.Lookup(63334) },
        { RecipeFilterFlags.Salad, ResourceStrings.Lookup(63258) },
        { RecipeFilterFlags.Dessert, ResourceStrings.Lookup(63251) },
        { RecipeFilterFlags.Breakfast, ResourceStrings.Lookup(63294) },
        { RecipeFilterFlags.Drink, ResourceStrings.Lookup(63278) },
        { RecipeFilterFlags.Snack, ResourceStrings.Lookup(63270) },
        { RecipeFilterFlags.Sauce, ResourceStrings.Lookup(63265) },
        { RecipeFilterFlags.Present, ResourceStrings.Lookup(63449) },
        { RecipeFilterFlags.Pasta, ResourceStrings.Lookup(63440) },
        { RecipeFilterFlags.HasNone, ResourceStrings.Lookup(63430) },
        { RecipeFilterFlags.HasAny, ResourceStrings.Lookup(63486) },
        { RecipeFilterFlags.Fish, ResourceStrings.Lookup(63475) },
        { RecipeFilterFlags.Poultry, ResourceStrings.Lookup(63461) },
        { RecipeFilterFlags.Beef, ResourceStrings.Lookup(63378) },
        { RecipeFilterFlags.Pork, ResourceStrings.Lookup(63366) },
        { RecipeFilterFlags.Eggs, ResourceStrings.Lookup(63418) },
        { RecipeFilterFlags.Cheese, ResourceStrings.Lookup(63411) },
        { RecipeFilterFlags.Nuts, ResourceStrings.Lookup(63395) },
        { RecipeFilterFlags.Fruit, ResourceStrings.Lookup(63067) },
    };

    /// <summary>
    /// This is built after Keys in textual order. A repeated lookup string would throw during type
    /// initialisation.
    /// </summary>
    private static readonly Dictionary<string, RecipeFilterFlags> OptionsByKey = Keys.ToDictionary(x => x.Value, y => y.Key);

    public static string GetOptionKey(this RecipeFilterFlags a) => Keys[a];

    /// <summary>
    /// Like ParseField, this returns null for a null or unmatched key.
    /// </summary>
    public static RecipeFilterFlags? ParseOption(string a)
        => a != null && OptionsByKey.TryGetValue(a, out var option)
            ? option
            : null;
}
