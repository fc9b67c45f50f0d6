/*
 * Builds parameterised SQL queries over recipe categories and runs them through the inherited
 * Database helper. Most methods assemble the same way: a list of WHERE fragments and a parameter
 * dictionary grow together, are joined into one query string and are then passed to QueryMany,
 * QueryFirst or QueryScalar. Cookbook scoping recurs throughout: the default cookbook adds one
 * fragment and binds nothing, while any other cookbook adds a different fragment and binds its
 * Uid. GetRecipeCategoryNames instead loads categories and recipe links separately and joins them
 * in memory.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using Paprika.Shared.Models;

namespace Recipes;

public class CategoryRepository2 : EntityRepository<RecipeCategory>
{
    /// <summary>
    /// The looked-up string is handed to the base repository, which uses it for its own generic
    /// operations.
    /// </summary>
    public CategoryRepository2() : base(ResourceStrings.Lookup(18050))
    {
    }

    /// <summary>
    /// The reference recipe picks one of two clauses, and the cookbook picks another pair. For
    /// example, no reference recipe plus a non-default cookbook gives three fragments, with only
    /// the cookbook Uid bound next to the fixed first parameter.
    /// </summary>
    public IEnumerable<RecipeCategory> SearchCategories(RecipeFilter filter)
    {
        var parameters = new Dictionary<string, object>();
        parameters[ResourceStrings.Lookup(29361)] = ResourceStrings.Lookup(29012);

        var dynamicWhere = new List<string>();
        dynamicWhere.Add(ResourceStrings.Lookup(99322));

        // Only the non-null branch binds a recipe Uid, so the fragment chosen for null must not
        // refer to that parameter.
        if (filter.ReferenceRecipe == null)
        {
            dynamicWhere.Add(ResourceStrings.Lookup(99297));
        }
        else
        {
            dynamicWhere.Add(ResourceStrings.Lookup(99205));
            parameters[ResourceStrings.Lookup(99235)] = filter.ReferenceRecipe.Uid;
        }

        if (filter.Cookbook.IsDefault)
        {
            dynamicWhere.Add(ResourceStrings.Lookup(98902));
        }
        else
        {
            dynamicWhere.Add(ResourceStrings.Lookup(98936));
            parameters[ResourceStrings.Lookup(98834)] = filter.Cookbook.IsDefault ? null : filter.Cookbook.Uid;
        }

        // Ordering falls back to the first fragment for every sort key except Id.
        var orderBy = ResourceStrings.Lookup(98823);
        if (filter.SortKey == NameSortKind.Id)
        {
            orderBy = ResourceStrings.Lookup(99021);
        }

        var where = string.Join(ResourceStrings.Lookup(98963), dynamicWhere);
        // The WHERE text comes before the joining fragment and the ORDER BY choice, so the order
        // of concatenation matters.
        var query = ResourceStrings.Lookup(98957) + where + ResourceStrings.Lookup(106334) + orderBy;
        return Database.QueryMany<RecipeCategory>(query, parameters);
    }

    /// <summary>
    /// Applies the same cookbook scoping as SearchCategories, but with no recipe filter and no
    /// ordering fragment.
    /// </summary>
    public IEnumerable<RecipeCategory> FetchAllCategories(RecipeFilter filter)
    {
        var parameters = new Dictionary<string, object>();
        parameters[ResourceStrings.Lookup(106240)] = ResourceStrings.Lookup(106286);

        var dynamicWhere = new List<string>();
        dynamicWhere.Add(ResourceStrings.Lookup(106391));

        if (filter.Cookbook.IsDefault)
        {
            dynamicWhere.Add(ResourceStrings.Lookup(106368));
        }
        else
        {
            dynamicWhere.Add(ResourceStrings.Lookup(106413));
            parameters[ResourceStrings.Lookup(106104)] = filter.Cookbook.IsDefault ? null : filter.Cookbook.Uid;
        }

        var where = string.Join(ResourceStrings.Lookup(106093), dynamicWhere);
        var query = ResourceStrings.Lookup(105997) + where;
        return Database.QueryMany<RecipeCategory>(query, parameters);
    }

    /// <summary>
    /// The cookbook decides both a column fragment and a condition fragment, so the two stay
    /// consistent. A parent adds a join, a condition and a bound Uid; without one, both pieces stay
    /// empty and the query is built from the fixed segments alone.
    /// </summary>
    public IEnumerable<RecipeCategory> ListCategoriesForCookbook(NameSortKind sortKind, Cookbook cookbook, RecipeCategory parent = null)
    {
        var parameters = new Dictionary<string, object>();
        var cookbookColumn = cookbook.IsDefault ? ResourceStrings.Lookup(105849) : ResourceStrings.Lookup(106144);
        var cookbookCondition = cookbook.IsDefault ? ResourceStrings.Lookup(105733) : ResourceStrings.Lookup(105826);

        if (!cookbook.IsDefault)
        {
            parameters[ResourceStrings.Lookup(105772)] = cookbook.Uid;
        }

        var parentJoin = "";
        var parentCondition = "";
        if (parent != null)
        {
            parameters[ResourceStrings.Lookup(105761)] = parent.Uid;
            parentJoin = ResourceStrings.Lookup(105949);
            parentCondition = ResourceStrings.Lookup(105933);
        }

        // The first ordering is used only when sortKind equals the enum's default value.
        var orderBy = sortKind == default(NameSortKind) ? ResourceStrings.Lookup(105966) : ResourceStrings.Lookup(105979);

        var query = $"{ResourceStrings.Lookup(105882)}{cookbookColumn}{ResourceStrings.Lookup(105272)}{parentJoin}{ResourceStrings.Lookup(105438)}{cookbookCondition}{ResourceStrings.Lookup(105091)}{parentCondition}{ResourceStrings.Lookup(105127)}{orderBy}{ResourceStrings.Lookup(104806)}";
        return Database.QueryMany<RecipeCategory>(query, parameters);
    }

    public List<string> GetCategoryNames(List<RecipeCategory> categories)
    {
        var parameters = new Dictionary<string, object>();
        var placeholders = new List<string>();
        for (var i = 0; i < categories.Count; i++)
        {
            parameters["uid" + i] = categories[i].Uid;
            placeholders.Add("@uid" + i);
        }

        var uids = string.Join(ResourceStrings.Lookup(104873), placeholders);
        var query = ResourceStrings.Lookup(104871) + uids + ResourceStrings.Lookup(104650);
        return Database.QueryMany<string>(query, parameters).ToList();
    }

    /// <summary>
    /// Returns a single count for the category, read as a 64-bit scalar.
    /// </summary>
    public long CountRecipes(RecipeCategory category)
    {
        var query = ResourceStrings.Lookup(104030);
        var parameters = new Dictionary<string, object>();
        parameters[ResourceStrings.Lookup(103937)] = ResourceStrings.Lookup(103992);
        parameters[ResourceStrings.Lookup(103984)] = category.Uid;
        return Database.QueryScalar<long>(query, parameters);
    }

    /// <summary>
    /// QueryFirst returns the first matching row. A null parentUid selects a different clause and
    /// binds no parent parameter.
    /// </summary>
    public RecipeCategory FindCategory(string name, string parentUid, Cookbook cookbook)
    {
        var dynamicWhere = new List<string>();
        dynamicWhere.Add(ResourceStrings.Lookup(103641));
        dynamicWhere.Add(ResourceStrings.Lookup(103623));

        var parameters = new Dictionary<string, object>();
        parameters[ResourceStrings.Lookup(103659)] = ResourceStrings.Lookup(103650);
        parameters[ResourceStrings.Lookup(103578)] = name;

        if (parentUid == null)
        {
            dynamicWhere.Add(ResourceStrings.Lookup(103575));
        }
        else
        {
            dynamicWhere.Add(ResourceStrings.Lookup(103554));
            parameters[ResourceStrings.Lookup(103595)] = parentUid;
        }

        if (cookbook.IsDefault)
        {
            dynamicWhere.Add(ResourceStrings.Lookup(103262));
        }
        else
        {
            dynamicWhere.Add(ResourceStrings.Lookup(103243));
            parameters[ResourceStrings.Lookup(103276)] = cookbook.Uid;
        }

        var query = ResourceStrings.Lookup(103265) + string.Join(ResourceStrings.Lookup(103224), dynamicWhere) + ResourceStrings.Lookup(103218);
        return Database.QueryFirst<RecipeCategory>(query, parameters);
    }

    /// <summary>
    /// Matches on name and cookbook only, with no parent condition, unlike FindCategory.
    /// </summary>
    public RecipeCategory GetCategoryByName(string name, Cookbook cookbook)
    {
        var dynamicWhere = new List<string>();
        dynamicWhere.Add(ResourceStrings.Lookup(103211));
        dynamicWhere.Add(ResourceStrings.Lookup(103374));

        var parameters = new Dictionary<string, object>();
        parameters[ResourceStrings.Lookup(103360)] = ResourceStrings.Lookup(103419);
        parameters[ResourceStrings.Lookup(103411)] = name;

        if (cookbook.IsDefault)
        {
            dynamicWhere.Add(ResourceStrings.Lookup(103404));
        }
        else
        {
            dynamicWhere.Add(ResourceStrings.Lookup(103321));
            parameters[ResourceStrings.Lookup(103354)] = cookbook.Uid;
        }

        var where = string.Join(ResourceStrings.Lookup(103343), dynamicWhere);
        var query = ResourceStrings.Lookup(103330) + where;
        return Database.QueryFirst<RecipeCategory>(query, parameters);
    }

    public IEnumerable<RecipeCategory> GetCategoriesForIngredient(Recipe4 recipe)
    {
        var query = ResourceStrings.Lookup(103037);
        var parameters = new Dictionary<string, object>();
        parameters[ResourceStrings.Lookup(102841)] = recipe.Uid;
        parameters[ResourceStrings.Lookup(102828)] = ResourceStrings.Lookup(102823);
        return Database.QueryMany<RecipeCategory>(query, parameters);
    }

    /// <summary>
    /// All categories are loaded and keyed by Uid first. ToDictionary throws if two rows share a
    /// Uid.
    /// </summary>
    public Dictionary<string, string> GetRecipeCategoryNames(IReadOnlyCollection<string> recipeUids = null)
    {
        var parameters = new Dictionary<string, object>();
        parameters[ResourceStrings.Lookup(102475)] = ResourceStrings.Lookup(118765);

        var categories = Database.QueryMany<RecipeCategory>(ResourceStrings.Lookup(118687), parameters)
            .ToDictionary(category => category.Uid);

        var query = ResourceStrings.Lookup(120649);
        // The recipe filter is applied only for a non-null collection of at most 500 uids. For
        // null or larger sets the link query is unfiltered, so the result can include recipes that
        // were not asked for.
        if (recipeUids != null && recipeUids.Count <= 500)
        {
            query += ResourceStrings.Lookup(120588);
            // The parameter dictionary from the category query is reused here, so its first entry
            // is still bound.
            parameters[ResourceStrings.Lookup(120791)] = recipeUids;
        }

        var categoriesByRecipe = new Dictionary<string, List<RecipeCategory>>();
        foreach (var link in Database.QueryMany<RecipeCategoryLink>(query, parameters))
        {
            // Links whose category was not loaded are skipped. A recipe whose links all fail this
            // check gets no entry in the result.
            if (categories.TryGetValue(link.CategoryUid, out var category))
            {
                if (!categoriesByRecipe.TryGetValue(link.RecipeUid, out var list))
                {
                    categoriesByRecipe[link.RecipeUid] = list = new List<RecipeCategory>();
                }

                list.Add(category);
            }
        }

        // The categories of each recipe keep the order in which the link rows arrived.
        return categoriesByRecipe.ToDictionary(pair => pair.Key, pair => RecipeCategory.JoinDisplayNames(pair.Value));
    }

    public IEnumerable<RecipeCategory> FindCategoriesById(long[] ids)
    {
        // The ids are joined into the SQL text as numbers instead of being bound as parameters.
        var idList = string.Join(ResourceStrings.Lookup(120414), ids);
        var query = ResourceStrings.Lookup(120412) + idList + ResourceStrings.Lookup(120426);
        return Database.QueryMany<RecipeCategory>(query, null);
    }

    public void MarkCategoryDirty(RecipeCategory category)
    {
        // Writes only the category's IsExpanded value into the named field.
        SetField(category, ResourceStrings.Lookup(120485), category.IsExpanded);
    }

    /// <summary>
    /// The Column attributes name the result columns that each link property is read from.
    /// </summary>
    private class RecipeCategoryLink
    {
        [Column("recipe_uid")]
        public string RecipeUid { get; set; }

        [Column("category_uid")]
        public string CategoryUid { get; set; }
    }
}
