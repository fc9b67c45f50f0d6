/*
 * Queries RecipePhoto rows by name, by a set of recipes, by a flag, or for a recipe while
 * excluding given photos, and also counts them. Lists are expanded into numbered parameters, one
 * per element, and joined into an IN-style fragment. The remaining filters are fixed WHERE
 * fragments joined with the same separator.
 */
using System.Collections.Generic;

namespace Recipes;

public class ShoppingRepository : EntityRepository<RecipePhoto>
{
    public ShoppingRepository() : base(ResourceStrings.Lookup(17252))
    {
    }

    public bool FindWithFlag(RecipePhoto photo, bool flag)
    {
        // When flag is false, ExistsWhere receives null instead of an extra condition.
        return ExistsWhere(photo, flag ? ResourceStrings.Lookup(17174) : null);
    }

    public IEnumerable<RecipePhoto> GetItemsByName(string name)
    {
        var query = ResourceStrings.Lookup(17162);
        var dynamicWhere = new List<string>();
        var parameters = new Dictionary<string, object>();

        dynamicWhere.Add(ResourceStrings.Lookup(17198));
        parameters[ResourceStrings.Lookup(17365)] = ResourceStrings.Lookup(17356);
        dynamicWhere.Add(ResourceStrings.Lookup(17348));
        parameters[ResourceStrings.Lookup(17389)] = name;

        query = query + ResourceStrings.Lookup(17376) + string.Join(ResourceStrings.Lookup(17304), dynamicWhere);
        query += ResourceStrings.Lookup(17298);
        return Database.QueryMany<RecipePhoto>(query, parameters);
    }

    public IEnumerable<RecipePhoto> GetItemsByIngredients(List<Recipe4> recipes)
    {
        var query = ResourceStrings.Lookup(17328);
        var dynamicWhere = new List<string>();
        var parameters = new Dictionary<string, object>();

        dynamicWhere.Add(ResourceStrings.Lookup(16980));
        parameters[ResourceStrings.Lookup(16962)] = ResourceStrings.Lookup(17021);
        dynamicWhere.Add(ResourceStrings.Lookup(17013));
        // A constant false is bound for the second fragment.
        parameters[ResourceStrings.Lookup(16916)] = false;

        var placeholders = new List<string>();
        // Each recipe gets its own parameter. For example, three recipes bind recipeUid0,
        // recipeUid1 and recipeUid2, and their placeholders fill the list fragment.
        for (var i = 0; i < recipes.Count; i++)
        {
            parameters["recipeUid" + i] = recipes[i].Uid;
            placeholders.Add("@recipeUid" + i);
        }

        var uids = string.Join(ResourceStrings.Lookup(16902), placeholders);
        dynamicWhere.Add(ResourceStrings.Lookup(16900) + uids + ResourceStrings.Lookup(16934));

        query = query + ResourceStrings.Lookup(16932) + string.Join(ResourceStrings.Lookup(17116), dynamicWhere);
        query += ResourceStrings.Lookup(17110);
        return Database.QueryMany<RecipePhoto>(query, parameters);
    }

    /// <summary>
    /// Photo Uids become numbered photoUid placeholders inside the query text. The recipe Uid and a
    /// fixed value are bound after the list is built.
    /// </summary>
    public IEnumerable<RecipePhoto> GetItemsExcluding(Recipe4 recipe, List<RecipePhoto> photos)
    {
        var parameters = new Dictionary<string, object>();
        var placeholders = new List<string>();
        for (var i = 0; i < photos.Count; i++)
        {
            parameters["photoUid" + i] = photos[i].Uid;
            placeholders.Add("@photoUid" + i);
        }

        var uids = string.Join(ResourceStrings.Lookup(17140), placeholders);
        var query = ResourceStrings.Lookup(17135) + uids + ResourceStrings.Lookup(16714);

        parameters[ResourceStrings.Lookup(16712)] = ResourceStrings.Lookup(16763);
        parameters[ResourceStrings.Lookup(16749)] = recipe.Uid;
        return Database.QueryMany<RecipePhoto>(query, parameters);
    }

    /// <summary>
    /// The count is read as a 32-bit scalar, unlike the long used in
    /// CategoryRepository2.CountRecipes.
    /// </summary>
    public int CountItems(Recipe4 recipe)
    {
        var query = ResourceStrings.Lookup(16658);
        var parameters = new Dictionary<string, object>();
        parameters[ResourceStrings.Lookup(16879)] = recipe.Uid;
        parameters[ResourceStrings.Lookup(16788)] = ResourceStrings.Lookup(16467);
        return Database.QueryScalar<int>(query, parameters);
    }
}
