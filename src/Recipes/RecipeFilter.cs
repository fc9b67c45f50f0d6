/*
 * Decides whether a RecipeCategory passes a view filter and how matches are sorted. Evaluate
 * applies its checks in order: a status exclusion, an optional parent match against
 * ReferenceRecipe, then a cookbook match. The cookbook match uses the Cookbooks list when it is
 * non-empty and the single Cookbook otherwise. The constructor fills Cookbook from CookbookManager
 * when none is given. Comparer mirrors CookbookFilter's two-key sorts.
 */
using System.Collections.Generic;
using System.Linq;

namespace Recipes;

public class RecipeFilter : EntityFilter
{
    private NameSortKind sortKey;
    private RecipeCategory referenceRecipe;
    /// <summary>
    /// Defaults to true, so Evaluate requires a parent match unless a caller turns it off.
    /// </summary>
    private bool filterByCookbook = true;
    /// <summary>
    /// Starts empty, so by default Evaluate uses the single Cookbook; a null assigned here makes
    /// Evaluate throw on Count.
    /// </summary>
    private List<Paprika.Shared.Models.Cookbook> cookbooks = new List<Paprika.Shared.Models.Cookbook>();
    private Paprika.Shared.Models.Cookbook cookbook;

    public NameSortKind SortKey
    {
        get { return sortKey; }
        set { sortKey = value; }
    }

    public RecipeCategory ReferenceRecipe
    {
        get { return referenceRecipe; }
        set { referenceRecipe = value; }
    }

    public bool FilterByCookbook
    {
        get { return filterByCookbook; }
        set { filterByCookbook = value; }
    }

    public Paprika.Shared.Models.Cookbook Cookbook
    {
        get { return cookbook; }
        set { cookbook = value; }
    }

    public List<Paprika.Shared.Models.Cookbook> Cookbooks
    {
        get { return cookbooks; }
        set { cookbooks = value; }
    }

    public RecipeFilter(Paprika.Shared.Models.Cookbook selected = null)
    {
        // When Cookbooks is empty, Evaluate dereferences Cookbook, so this fallback must produce a
        // non-null cookbook.
        Cookbook = selected ?? CookbookManager.Instance.GetCurrentCookbook();
    }

    public override bool Evaluate(object item)
    {
        var category = (RecipeCategory) item;
        if (category.Status == ResourceStrings.Lookup(24156))
            return false;
        if (FilterByCookbook)
        {
            // With no ReferenceRecipe the right side is null, so only categories with a null
            // ParentUid pass; for example, ReferenceRecipe null and ParentUid "a" is rejected.
            if (category.ParentUid != ReferenceRecipe?.Uid)
                return false;
        }

        // A non-empty Cookbooks list overrides Cookbook entirely, and membership goes through
        // Cookbook.SameCookbook rather than plain uid equality.
        if (Cookbooks.Count > 0)
        {
            if (!Cookbooks.Any(cb => Paprika.Shared.Models.Cookbook.SameCookbook(cb.Uid, category.CookbookUid)))
                return false;
        }
        else if (Cookbook.IsDefault)
        {
            // For the default cookbook, only categories with no CookbookUid pass; a non-default
            // cookbook instead needs an exact Uid match.
            if (category.CookbookUid != null)
                return false;
        }
        else if (Cookbook.Uid != category.CookbookUid)
            return false;

        return true;
    }

    public override IComparer<object> Comparer
    {
        get
        {
            switch (SortKey)
            {
                case NameSortKind.Name:
                    return new CompositeSortComparer(new IComparer<object>[] {new StringSortComparer<RecipeCategory>(x => x.Name, true), new LongSortComparer<RecipeCategory>(x => x.OrderFlag, true)});
                case NameSortKind.Id:
                    return new CompositeSortComparer(new IComparer<object>[] {new LongSortComparer<RecipeCategory>(x => x.OrderFlag, true), new StringSortComparer<RecipeCategory>(x => x.Name, true)});
            }

            return null;
        }
    }
}
