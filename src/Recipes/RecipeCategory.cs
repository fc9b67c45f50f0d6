/*
 * A syncable category entity mapped to columns, forming a tree through ParentUid and scoped to a
 * cookbook through CookbookUid. Its child count is read lazily from the category store unless a
 * value is set. Deleting it first clears ParentUid on each category the store's search returns for
 * this one and publishes an assignment message per category. Static helpers build titles from a
 * filter, a category or a list of categories, and filter a category list by name while keeping
 * ancestors of matches.
 */
using Paprika.Shared.Models;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;

namespace Recipes
{
    public class RecipeCategory : SyncableEntity, IOrderable
    {
        /// <summary>
        /// Backing cache for ChildCount; null until the first read or set.
        /// </summary>
        private long? _childCount;

        /// <summary>The category's name.</summary>
        [Column("name")]
        public string Name { get; set; }

        [Column("order_flag")]
        public long OrderFlag { get; set; }

        [Column("parent_uid")]
        public string ParentUid { get; set; }

        [Column("cookbook_uid")]
        public string CookbookUid { get; set; }

        [Column("is_expanded")]
        public bool IsExpanded { get; set; }

        [IgnoreOnWrite]
        [Column("level")]
        public long Level { get; set; }

        [IgnoreOnWrite]
        [Column("child_count")]
        public long ChildCount
        {
            get
            {
                // A read with nothing cached queries the store through CountRecipes and keeps the
                // result; later reads reuse it, and only the setter replaces it.
                if (!_childCount.HasValue)
                {
                    _childCount = Stores.RecipeCategories.CountRecipes(this);
                }

                return _childCount.Value;
            }
            set => _childCount = value;
        }

        /// <summary>
        /// Never null, so callers such as JoinDisplayNames see a missing name as blank text.
        /// </summary>
        public string DisplayName => Name ?? string.Empty;

        /// <summary>
        /// Whether <paramref name="recipe"/> belongs to the same cookbook
        /// as this category.
        /// </summary>
        public bool IsInCookbook(Recipe4 recipe) =>
            recipe != null && Cookbook.SameCookbook(CookbookUid, recipe.CookbookUid);

        /// <summary>
        /// Entries keep insertion order; the second entry holds a bool from comparing Status with
        /// the same looked-up text used as its key, and the cookbook id passes through
        /// Cookbook.NullIfLocalOwner.
        /// </summary>
        public override OrderedDictionary ToDictionary()
        {
            return new OrderedDictionary()
            {
                [ResourceStrings.Lookup(698)] = Uid,
                [ResourceStrings.Lookup(335)] = Status == ResourceStrings.Lookup(335),
                [ResourceStrings.Lookup(5871)] = OrderFlag,
                [ResourceStrings.Lookup(5779)] = Name,
                [ResourceStrings.Lookup(19139)] = ParentUid,
                [ResourceStrings.Lookup(23838)] = Cookbook.NullIfLocalOwner(CookbookUid),
            };
        }

        /// <summary>
        /// Detaches the child categories and removes this category.
        /// </summary>
        public override void DeleteEntity()
        {
            // Synced categories are not removed here: after children are detached, the category is
            // passed to Register. Unsynced ones go through DeleteEntityFromSync, which removes
            // them from the store.
            if (IsSynced)
            {
                RecomputeParentChain();
                Stores.RecipeCategories.Register(this);
            }
            else
            {
                DeleteEntityFromSync();
            }
        }

        /// <summary>
        /// Detaches the child categories and removes this category.
        /// </summary>
        public override void DeleteEntityFromSync()
        {
            // Children are detached before Delete, so their saved ParentUid is already null when
            // this category leaves the store.
            RecomputeParentChain();
            Stores.RecipeCategories.Delete(this);
        }

        private void RecomputeParentChain()
        {
            // The cookbook is found with FindByName using CookbookUid; when that returns null,
            // CookbookManager's default cookbook is used, created if absent.
            RecipeFilter filter = new RecipeFilter(Stores.Cookbooks.FindByName(CookbookUid) ?? CookbookManager.Instance.GetOrCreateDefaultCookbook());
            filter.ReferenceRecipe = this;

            // Each category returned for a filter referencing this one has ParentUid cleared and
            // is saved before its ItemAssignment is published, so subscribers receive it after the
            // save.
            foreach (RecipeCategory child in Stores.RecipeCategories.SearchCategories(filter))
            {
                child.ParentUid = null;
                Stores.RecipeCategories.Save(child, true);

                MessageBus.Instance.Publish<ItemAssignment>(new ItemAssignment(child, ListKind.Custom, true), typeof(RecipeCategory));
            }
        }

        /// <summary>
        /// Returns a title representing a RecipeCategory entity or collection of entities.
        /// </summary>
        public static string GetTitle(object obj)
        {
            // Checks run in order RecipeFilter2, RecipeCategory, then exactly
            // List<RecipeCategory>; any other type, including other category collections and null,
            // yields null.
            if (obj is RecipeFilter2)
            {
                RecipeFilter2 filter = (RecipeFilter2)obj;
                return SortKindExtensions.GetTitle(filter);
            }
            else if (obj is RecipeCategory)
            {
                RecipeCategory category = (RecipeCategory)obj;
                return category.DisplayName;
            }
            else if (obj is List<RecipeCategory>)
            {
                List<RecipeCategory> categories = (List<RecipeCategory>)obj;
                return JoinDisplayNames(categories);
            }

            return null;
        }

        /// <summary>
        /// Returns a title representing a collection of category entities.
        /// </summary>
        public static string JoinDisplayNames(IEnumerable<RecipeCategory> categories)
        {
            // Drops categories whose Status equals a looked-up value and those whose names are
            // blank.
            List<RecipeCategory> filteredcategories = categories.Where(m => m.Status != ResourceStrings.Lookup(23862) && !StringExtensions.IsBlank(m.DisplayName)).ToList();

            if (filteredcategories.Count == 0)
            {
                // An empty result, including an empty input, returns Strings.SubtractText rather
                // than an empty string.
                return Strings.SubtractText;
            }

            List<string> names = filteredcategories.Select(m => m.DisplayName).ToList();
            // Sorting is culture-aware and case-insensitive, so input order does not change the
            // title.
            names.Sort(StringComparer.CurrentCultureIgnoreCase);

            return string.Join(ResourceStrings.Lookup(23822), names);
        }

        /// <summary>
        /// Returns the categories matching a search phrase, keeping every
        /// ancestor of a match so the filtered list still reads as a tree.
        /// A category is a match when its name contains the phrase
        /// (case-insensitive) or has at least one matching descendant.
        /// </summary>
        public static List<RecipeCategory> FilterByTitle(
            IEnumerable<RecipeCategory> categories, string phrase)
        {
            // A null input becomes an empty list, and a null, empty or whitespace phrase returns
            // every category unfiltered.
            List<RecipeCategory> source = categories?.ToList() ?? new List<RecipeCategory>();
            string needle = phrase?.Trim();
            if (string.IsNullOrEmpty(needle))
            {
                return source;
            }

            // Children are grouped by ParentUid once so the recursion can fetch a category's
            // children directly; categories without a parent are not grouped under any key.
            Dictionary<string, List<RecipeCategory>> childrenByParent =
                source.Where(m => !string.IsNullOrEmpty(m.ParentUid))
                    .GroupBy(m => m.ParentUid)
                    .ToDictionary(g => g.Key, g => g.ToList());

            bool HasMatchingDescendant(RecipeCategory category, HashSet<string> visited)
            {
                // The visited set ends the search on cycles and repeated nodes, and a category
                // with no Uid has no children to look up.
                if (category.Uid == null || !visited.Add(category.Uid))
                {
                    return false;
                }

                return childrenByParent.TryGetValue(category.Uid, out List<RecipeCategory> children)
                    && children.Any(child =>
                        (child.Name?.IndexOf(needle, StringComparison.CurrentCultureIgnoreCase) >= 0)
                        || HasMatchingDescendant(child, visited));
            }

            // Results keep source order, and each candidate starts with a fresh visited set.
            // Example: parent "Desserts" with child "Cakes" and phrase "cake" keeps both, Desserts
            // through its matching descendant.
            return source.Where(m =>
                (m.Name?.IndexOf(needle, StringComparison.CurrentCultureIgnoreCase) >= 0)
                || HasMatchingDescendant(m, new HashSet<string>())).ToList();
        }
    }
}
