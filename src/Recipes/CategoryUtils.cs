/*
 * Suggests categories for a recipe and turns the suggested names into category objects for one
 * cookbook. LoadCategoriesAsync builds a fingerprint from the recipe fields, the language and the
 * cookbook's sorted category names. It asks the online service only when the single-entry cache
 * holds nothing for that fingerprint. It then drops suggestions that match the cookbook's own name
 * or the recipe's current categories, and resolves the rest against the cookbook catalog. The
 * cache and the ignored-name set are shared static state guarded by CacheLock. Names of newly
 * created categories join the ignored set, so later fingerprints leave them out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Paprika.Shared.Models;

namespace Recipes;

/// <summary>
/// Suggests recipe categories through the online service and matches the
/// suggested names against the categories already known for a cookbook.
/// </summary>
public static class CategoryUtils
{
    /// <summary>Delay before the suggestion call.</summary>
    public static TimeSpan RetryDelay { get; set; }

    /// <summary>
    /// Guards CacheFingerprint, CachedCategories and IgnoredNames together, so a reader never sees
    /// a fingerprint paired with another call's list.
    /// </summary>
    private static readonly object CacheLock = new object();
    /// <summary>
    /// Lowercased cleaned names of categories this class created; they are left out of the
    /// fingerprint only, not out of the names sent to the service.
    /// </summary>
    private static readonly HashSet<string> IgnoredNames = new HashSet<string>();
    /// <summary>
    /// The cache holds a single fingerprint and its list; a new result replaces the previous one.
    /// </summary>
    private static string CacheFingerprint;
    private static List<string> CachedCategories;

    public static Task<List<RecipeCategory>> LoadCategoriesAsync(RecipeDraft3 recipe, Cookbook cookbook,
        System.Collections.Generic.IEnumerable<RecipeCategory> categories,
        bool onlyExisting, CancellationToken cancellationToken)
    {
        // Forwards the draft's already-trimmed fields unchanged to the string overload.
        return LoadCategoriesAsync(
            recipe.Name,
            recipe.Url,
            recipe.Ingredients,
            recipe.Servings,
            recipe.Notes,
            cookbook,
            categories,
            onlyExisting,
            cancellationToken);
    }

    public static async Task<List<RecipeCategory>> LoadCategoriesAsync(string name, string url,
        string ingredients, string servings, string notes, Cookbook cookbook,
        System.Collections.Generic.IEnumerable<RecipeCategory> categories,
        bool onlyExisting, CancellationToken cancellationToken)
    {
        // Sorted names keep the fingerprint the same however the store orders its categories.
        var allCategoryNames = GetSortedNames(GetCategoriesByName(cookbook).Values);
        // Null categories count as none, both for the service call and for ExcludeExistingNames
        // below.
        var recentNames = GetSortedNames(categories ?? Enumerable.Empty<RecipeCategory>());
        var source = CultureLanguage.CurrentLanguage;

        // Ignored names are removed here only, so a category this class just created does not
        // change the key for the next recipe.
        var fingerprint = BuildCacheKey(name, url, ingredients, ExcludeIgnoredNames(allCategoryNames), source, servings, notes);
        var extracted = GetCachedCategories(fingerprint);
        if (extracted == null)
        {
            // The wait happens only on a cache miss and ends early with an exception if the token
            // is cancelled.
            if (RetryDelay > TimeSpan.Zero)
                await Task.Delay(RetryDelay, cancellationToken);

            extracted = await TaskExtensions.RunAsync(() => ApiClient.Instance.SearchWithOptions(
                name, url, ingredients, allCategoryNames, recentNames, source, servings, notes,
                cancellationToken));

            // Empty or null results are not stored, so the next call with the same inputs asks the
            // service again.
            SetCachedCategories(fingerprint, extracted);
        }

        // Stops before any filtering when cancellation arrived during the service call or on a
        // cache hit.
        cancellationToken.ThrowIfCancellationRequested();
        // The default cookbook passes a null name, which turns off the cookbook-name filter.
        var result = ResolveCategories(
            ExcludeExistingNames(FilterByCookbookName(extracted, cookbook.IsDefault ? null : cookbook.DisplayName), categories),
            cookbook, GetCategoriesByName(cookbook), onlyExisting);
        // Only categories with Id 0, which ResolveCategories created and nobody has saved, are
        // remembered.
        RememberIgnoredNames(result.Where(IsUnordered));
        return result;
    }

    public static List<string> ExcludeIgnoredNames(IEnumerable<string> names)
    {
        lock (CacheLock)
        {
            // Matching is on the lowercased name, so "Soup" is excluded when "soup" was
            // remembered.
            return (names ?? Enumerable.Empty<string>())
                .Where(n => !IgnoredNames.Contains(n.ToLowerInvariant()))
                .ToList();
        }
    }

    public static void RememberIgnoredNames(IEnumerable<RecipeCategory> categories)
    {
        lock (CacheLock)
        {
            foreach (var category in categories ?? Enumerable.Empty<RecipeCategory>())
            {
                var name = StringExtensions.ToCleanText(category.DisplayName);
                if (!StringExtensions.IsBlank(name))
                    IgnoredNames.Add(name.ToLowerInvariant());
            }
        }
    }

    public static string BuildCacheKey(string name, string url, string ingredients,
        IEnumerable<string> categoryNames, string source, string servings = null, string notes = null)
    {
        // Null parts become empty strings, so null and "" produce the same key, and fields are
        // split by the U+001F separator.
        return string.Join("\u001F", new[]
        {
            name ?? "",
            url ?? "",
            ingredients ?? "",
            string.Join(ResourceStrings.Lookup(7208), categoryNames ?? Enumerable.Empty<string>()),
            source ?? "",
            servings ?? "",
            notes ?? ""
        });
    }

    /// <summary>
    /// Returns a copy of the cached names for a fingerprint without any I/O, or null.
    /// </summary>
    public static List<string> GetCachedCategories(string fingerprint)
    {
        lock (CacheLock)
        {
            // Hands out a copy so callers cannot change the cached list.
            return fingerprint != null && fingerprint == CacheFingerprint && CachedCategories != null
                ? new List<string>(CachedCategories)
                : null;
        }
    }

    public static void SetCachedCategories(string fingerprint, List<string> extracted)
    {
        if (extracted == null || extracted.Count == 0)
            return;
        lock (CacheLock)
        {
            CacheFingerprint = fingerprint;
            CachedCategories = new List<string>(extracted);
        }
    }

    public static void ClearCache()
    {
        lock (CacheLock)
        {
            CacheFingerprint = null;
            CachedCategories = null;
            IgnoredNames.Clear();
        }
    }

    /// <summary>
    /// Lowercase cleaned name -> category for the cookbook, last instance per key.
    /// </summary>
    public static Dictionary<string, RecipeCategory> GetCategoriesByName(Cookbook cookbook)
    {
        // Keys are the cleaned display names in lower case, the same form ResolveCategories looks
        // up.
        var catalog = new Dictionary<string, RecipeCategory>();
        var filter = new RecipeFilter(cookbook);
        foreach (var existing in Stores.RecipeCategories.FetchAllCategories(filter))
        {
            var key = StringExtensions.ToCleanText(existing.DisplayName);
            if (!StringExtensions.IsBlank(key))
                catalog[key.ToLowerInvariant()] = existing;
        }
        return catalog;
    }

    /// <summary>
    /// Cleaned, non-blank category names sorted case-insensitively.
    /// </summary>
    public static List<string> GetSortedNames(IEnumerable<RecipeCategory> categories)
    {
        var names = categories.Select(c => StringExtensions.ToCleanText(c.DisplayName))
            .Where(n => !StringExtensions.IsBlank(n))
            .ToList();
        // Sorted with the current culture, ignoring case.
        names.Sort(StringComparer.CurrentCultureIgnoreCase);
        return names;
    }

    public static List<string> FilterByCookbookName(IEnumerable<string> names, string cookbookName)
    {
        var list = (names ?? Enumerable.Empty<string>()).ToList();
        var normalizedName = NormalizeName(cookbookName);
        // A null or empty cookbook name normalizes to "", and then every name is kept.
        if (normalizedName.Length == 0)
            return list;
        // Example: with cookbook "Side Dish", the suggestion "Side-Dish!" normalizes to "SideDish"
        // and is dropped.
        return list.Where(n => NormalizeName(n) != normalizedName).ToList();
    }

    public static List<string> ExcludeExistingNames(IEnumerable<string> names, IEnumerable<RecipeCategory> categories)
    {
        var list = (names ?? Enumerable.Empty<string>()).ToList();
        // Names of the recipe's current categories; blanks are skipped so they cannot match a
        // suggestion that normalizes to "".
        var normalizedNames = new HashSet<string>((categories ?? Enumerable.Empty<RecipeCategory>())
            .Select(c => NormalizeName(c.DisplayName))
            .Where(n => n.Length > 0));
        if (normalizedNames.Count == 0)
            return list;
        return list.Where(n => !normalizedNames.Contains(NormalizeName(n))).ToList();
    }

    /// <summary>Tolerates case, accent, spacing and separator drift.</summary>
    public static string NormalizeName(string name)
    {
        if (string.IsNullOrEmpty(name))
            return "";
        // Keeps only letters and digits after RemoveDiacritics, so "Main - Course" becomes
        // "MainCourse"; letter case is not changed.
        return new string(StringExtensions.RemoveDiacritics(name).Where(char.IsLetterOrDigit).ToArray());
    }

    public static List<RecipeCategory> ResolveCategories(
        IEnumerable<string> extractedNames, Cookbook cookbook,
        Dictionary<string, RecipeCategory> catalog, bool onlyExisting)
    {
        var result = new List<RecipeCategory>();
        var seen = new HashSet<string>();
        // Walks the names in order, skips duplicates by lowercased name, then looks each one up in
        // the catalog. Example: ["Soup", "soup", "Dessert"] with "soup" in the catalog gives the
        // stored Soup once, then a new Dessert, or only Soup when onlyExisting is true.
        foreach (var name in extractedNames ?? Enumerable.Empty<string>())
        {
            var trimmed = name == null ? null : StringExtensions.ToCleanText(name);
            if (string.IsNullOrEmpty(trimmed))
                continue;
            if (StringExtensions.IsBlank(trimmed))
                continue;
            var key = trimmed.ToLowerInvariant();
            if (!seen.Add(key))
                continue;

            if (catalog.TryGetValue(key, out var existing))
            {
                result.Add(existing);
            }
            else if (!onlyExisting)
            {
                result.Add(NewCategory(trimmed, cookbook));
            }
        }
        return result;
    }

    // Unsaved category; it is stored later by AssignOrderFlags.
    private static RecipeCategory NewCategory(string name, Cookbook cookbook)
    {
        // A category outside the default cookbook gets its CookbookUid set; one in the default
        // cookbook leaves it unset.
        var category = new RecipeCategory();
        category.Name = name;
        if (!cookbook.IsDefault)
            category.CookbookUid = cookbook.Uid;
        return category;
    }

    public static bool IsUnordered(RecipeCategory category)
    {
        // An Id of 0 marks a category that has not been saved.
        return category.Id == 0L;
    }

    public static int AssignOrderFlags(IEnumerable<RecipeCategory> categories)
    {
        var count = 0;
        // The unsaved ones are copied to a list before any Save, and each gets the store's next id
        // as OrderFlag; the method returns how many were saved.
        foreach (var category in (categories ?? Enumerable.Empty<RecipeCategory>()).Where(IsUnordered).ToList())
        {
            category.OrderFlag = Stores.RecipeCategories.NextId();
            Stores.RecipeCategories.Save(category, true);
            MessageBus.Instance.Publish(new ItemAssignment(category, ListKind.Shopping, true), typeof(RecipeCategory));
            count++;
        }
        return count;
    }

    public static List<RecipeCategory> MergeDistinctByUid(IEnumerable<RecipeCategory> first, IEnumerable<RecipeCategory> second)
    {
        var result = new List<RecipeCategory>();
        var seen = new HashSet<string>();
        // The first occurrence of each Uid wins, with items from first placed before items from
        // second.
        foreach (var category in (first ?? Enumerable.Empty<RecipeCategory>()).Concat(second ?? Enumerable.Empty<RecipeCategory>()))
        {
            if (seen.Add(category.Uid))
                result.Add(category);
        }
        return result;
    }
}
