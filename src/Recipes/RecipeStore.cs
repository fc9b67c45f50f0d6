/*
 * Data access for Recipe4 rows, built on EntityRepository and its Database. Most methods pair a
 * resource-stored SQL string with a parameter dictionary. The three search methods share
 * BuildSearchQuery, which turns a RecipeFilter3 into joins, WHERE clauses and ordering, and
 * returns SQL text that each caller appends to its own prefix. Several setters go through
 * SaveRecipeField or SaveRecipe, which refresh SyncHash and Status in memory before writing.
 * ForEachRecipe runs a caller's action over many recipes inside one transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Recipes;

public class RecipeStore : EntityRepository<Recipe4>
{
    public RecipeStore() : base(ResourceStrings.Lookup(22535))
    {
    }

    public bool DeleteRecipe(Recipe4 recipe, bool add)
    {
        // Returns the base ExistsWhere result; add only chooses between an extra resource string
        // and null as the second argument.
        return ExistsWhere(recipe, add ? ResourceStrings.Lookup(22562) : null);
    }

    public IEnumerable<Recipe4> SearchRecipes(RecipeFilter3 filter)
    {
        (var isAuto, var parameters) = BuildSearchQuery(filter);
        // isAuto holds the SQL text returned by BuildSearchQuery, which is appended after this
        // query's resource prefix.
        var sql = ResourceStrings.Lookup(22736) + isAuto;
        return ItemFlagExtensions.FlagItems(Database.QueryMany<Recipe4>(sql, parameters));
    }

    public IEnumerable<Recipe4> SearchRecipesAlt(RecipeFilter3 filter)
    {
        (var isAuto, var parameters) = BuildSearchQuery(filter);
        // Same filter text and parameters as SearchRecipes, appended to a different resource
        // prefix.
        var sql = ResourceStrings.Lookup(21793) + isAuto;
        return ItemFlagExtensions.FlagItems(Database.QueryMany<Recipe4>(sql, parameters));
    }

    public Recipe4 GetRecipeByUid(string uid)
    {
        // A null or empty uid returns null without touching the database.
        if (string.IsNullOrEmpty(uid))
            return null;
        var sql = ResourceStrings.Lookup(21259);
        var parameters = new Dictionary<string, object>
        {
            {ResourceStrings.Lookup(21169), uid}
        };
        var i = Database.QuerySingle<Recipe4>(sql, parameters);
        // Only a found recipe is marked IsDerived; ForEachRecipe uses that flag to decide whether
        // to reload the recipe by Id.
        if (i != null)
            i.IsDerived = true;
        return i;
    }

    public IEnumerable<Recipe4> GetRecipesInCookbook(Paprika.Shared.Models.Cookbook cookbook)
    {
        var sql = ResourceStrings.Lookup(28259);
        var parameters = new Dictionary<string, object>
        {
            {ResourceStrings.Lookup(28311), ResourceStrings.Lookup(25932)}
        };
        // The default cookbook and other cookbooks append different clauses; only the non-default
        // branch binds the cookbook's Uid.
        if (cookbook.IsDefault)
        {
            sql += ResourceStrings.Lookup(25960);
        }
        else
        {
            sql += ResourceStrings.Lookup(25866);
            parameters[ResourceStrings.Lookup(25425)] = cookbook.Uid;
        }

        return ItemFlagExtensions.FlagItems(Database.QueryMany<Recipe4>(sql, parameters));
    }

    public IEnumerable<Recipe4> SearchRecipeSummaries(RecipeFilter3 filter)
    {
        (var isAuto, var parameters) = BuildSearchQuery(filter);
        var sql = ResourceStrings.Lookup(25410) + isAuto;
        // Unlike the other searches, results are returned without passing through FlagItems.
        return Database.QueryMany<Recipe4>(sql, parameters);
    }

    public int CountRecipes()
    {
        var sql = ResourceStrings.Lookup(25380);
        var parameters = new Dictionary<string, object>
        {
            {ResourceStrings.Lookup(25585), ResourceStrings.Lookup(25576)}
        };
        return Database.QueryScalar<int>(sql, parameters);
    }

    public int CountPendingRecipes()
    {
        var sql = ResourceStrings.Lookup(25568);
        var parameters = new Dictionary<string, object>
        {
            {ResourceStrings.Lookup(109832), ResourceStrings.Lookup(109827)}
        };
        return Database.QueryScalar<int>(sql, parameters);
    }

    /// <summary>
    /// Recipes created since midnight, for the free mode's daily limit.
    /// </summary>
    public int GetTodayCount()
    {
        var parameters = new Dictionary<string, object> { ["today"] = DateTime.Today };
        // DateTime.Today is the current local date at 00:00, so the count covers rows whose
        // created value is at or after the start of the local day; tableName comes from the base
        // class.
        return Database.QueryScalar<int>($"SELECT COUNT(*) FROM {tableName} WHERE created >= @today", parameters);
    }

    public bool RecipeExists(string uid)
    {
        var sql = ResourceStrings.Lookup(109883);
        var parameters = new Dictionary<string, object>
        {
            {ResourceStrings.Lookup(117304), uid}
        };
        // Any count above zero means the uid exists.
        return Database.QueryScalar<long>(sql, parameters) > 0;
    }

    public bool HasUnsyncedRecipe(string uid)
    {
        var sql = ResourceStrings.Lookup(120267);
        var parameters = new Dictionary<string, object>
        {
            {ResourceStrings.Lookup(120253), uid},
            {ResourceStrings.Lookup(120249), ResourceStrings.Lookup(120240)}
        };
        // True when the query's count for this uid and the fixed resource value is above zero.
        return Database.QueryScalar<long>(sql, parameters) > 0;
    }

    public string GetRecipeUidById(long id)
    {
        var sql = ResourceStrings.Lookup(119809);
        var parameters = new Dictionary<string, object>
        {
            {ResourceStrings.Lookup(120025), id}
        };
        return Database.QueryScalar<string>(sql, parameters);
    }

    private string BuildCategoryList(RecipeCategory category, Dictionary<string, object> parameters)
    {
        // Wraps the one category in a list so both overloads share one naming scheme for
        // parameters.
        return BuildCategoryList(new List<RecipeCategory> {category}, parameters);
    }

    private string BuildCategoryList(List<RecipeCategory> categories, Dictionary<string, object> parameters)
    {
        // Category objects are turned into names by the shared Stores.RecipeCategories repository;
        // each name becomes one bound parameter.
        var names = Stores.RecipeCategories.GetCategoryNames(categories);
        var placeholders = new List<string>();
        foreach (var name in names)
        {
            // Keys come from the dictionary's current size, so each added name gets a new suffix
            // as it grows. For example, with 3 entries already present, two names become
            // categoryName3 and categoryName4. Repeated calls on the same dictionary therefore
            // keep their keys distinct.
            var key = "categoryName" + parameters.Count;
            parameters[key] = name;
            placeholders.Add("@" + key);
        }

        // An empty names list yields an empty string.
        return string.Join(ResourceStrings.Lookup(120020), placeholders);
    }

    /// <summary>
    /// Returns SQL text to append after a caller's prefix, together with its parameters. The text
    /// is the joins, a separator, the WHERE clauses, then the ordering. The where list always gets
    /// at least one entry, either the Criteria clause or the two defaults, so the joined condition
    /// is never empty.
    /// </summary>
    private (string, Dictionary<string, object>) BuildSearchQuery(RecipeFilter3 filter)
    {
        var join = "";
        var where = new List<string>();
        var parameters = new Dictionary<string, object>
        {
            { ResourceStrings.Lookup(120018), ResourceStrings.Lookup(120013) }
        };
        // With Criteria, the SearchQueryBuilder clause replaces the two default clauses, and its
        // parameters are merged in, overwriting any key of the same name.
        if (filter.Criteria != null)
        {
            (var whereHash, var whereHashParameters) = new SearchQueryBuilder().BuildQuery(filter.Criteria);
            where.Add(whereHash);
            foreach (var p in whereHashParameters)
                parameters[p.Key] = p.Value;
        }
        else
        {
            where.Add(ResourceStrings.Lookup(130386));
            where.Add(ResourceStrings.Lookup(130359));
        }

        if (filter.IsStrict)
        {
            where.Add(ResourceStrings.Lookup(130514));
            // IsStrict adds one clause and binds its parameter to true.
            parameters[ResourceStrings.Lookup(130266)] = true;
        }

        // cats takes MultiValue or SingleValue. Criteria forces RecipeFilter2.All, which matches
        // no case below, so no category join or clause is added.
        object cats = filter.UseSearchCookbooks ? filter.MultiValue : filter.SingleValue;
        if (filter.Criteria != null)
            cats = RecipeFilter2.All;
        switch (cats)
        {
            case RecipeFilter2.Hard:
                where.Add(ResourceStrings.Lookup(130256));
                parameters[ResourceStrings.Lookup(130290)] = true;
                break;
            // A single category gets one join plus one clause that wraps its placeholder list
            // between two resource strings.
            case RecipeCategory single:
                join += ResourceStrings.Lookup(130279);
                where.Add(ResourceStrings.Lookup(129875) + BuildCategoryList(single, parameters) + ResourceStrings.Lookup(129899));
                break;
            case RecipeFilter2.Quick:
                where.Add(ResourceStrings.Lookup(129897));
                break;
            case List<RecipeCategory> multiple:
            {
                // Match-all adds one join per category, each embedding its loop index i and its
                // own placeholder list; for example, two categories give two joins built with i =
                // 0 and i = 1, and no where clause.
                if (filter.MatchAllCategories)
                {
                    for (var i = 0; i < multiple.Count; i++)
                    {
                        join += $"{ResourceStrings.Lookup(129603)}{i}{ResourceStrings.Lookup(77228)}{i}{ResourceStrings.Lookup(76887)}{i}{ResourceStrings.Lookup(76867)}{BuildCategoryList(multiple[i], parameters)}{ResourceStrings.Lookup(129899)}";
                    }
                }
                else
                {
                    // Match-any uses the same join and clause as the single case, with every
                    // category in one placeholder list.
                    join += ResourceStrings.Lookup(130279);
                    where.Add(ResourceStrings.Lookup(129875) + BuildCategoryList(multiple, parameters) + ResourceStrings.Lookup(129899));
                }

                break;
            }
        }

        // Without Criteria, this parameter is bound to whether cats equals RecipeFilter2.Favorite;
        // with Criteria it is not bound at all.
        if (filter.Criteria == null)
            parameters[ResourceStrings.Lookup(76910)] = cats is RecipeFilter2.Favorite;

        if (filter.SearchText != null && !StringExtensions.IsBlank(filter.SearchText))
        {
            // An empty SearchFields list falls back to searching Name only.
            List<ShoppingField> fields = filter.SearchFields.Count > 0 ? filter.SearchFields : [ShoppingField.Name];
            var search = string.Join(ResourceStrings.Lookup(83095), fields.Select(x => ColumnExtensions.KeyOf(x)));
            var words = SearchTokenizer.SplitSearchTerms(filter.SearchText);
            // If tokenizing gives no words, no text-search clause or parameter is added.
            if (words.Count > 0)
            {
                var contains = SearchTokenizer.JoinTerms(words);
                var clause = ResourceStrings.Lookup(91011) + search + ResourceStrings.Lookup(94458) + contains + ResourceStrings.Lookup(129899);
                // The assembled text clause is stored as a parameter value rather than spliced
                // into the SQL, and a separate fixed clause is added to the where list.
                parameters[ResourceStrings.Lookup(179299)] = clause;
                where.Add(ResourceStrings.Lookup(179228));
            }
        }

        // Cookbook scoping applies only when there is no Criteria and AllCookbooks is false.
        if (filter.Criteria == null && !filter.AllCookbooks)
        {
            if (filter.UseSearchCookbooks)
            {
                var cookbookClause = RecipeFilter3.BuildCookbookQuery(filter.SearchCookbooks, parameters, ResourceStrings.Lookup(179012));
                // BuildCookbookQuery may return null, and then no cookbook clause is added.
                if (cookbookClause is not null)
                {
                    where.Add(cookbookClause);
                }
            }
            else if (filter.Cookbook.IsDefault)
            {
                where.Add(ResourceStrings.Lookup(179052));
            }
            else
            {
                where.Add(ResourceStrings.Lookup(178749));
                // Only a non-default single cookbook binds a Uid parameter.
                parameters[ResourceStrings.Lookup(178902)] = filter.Cookbook.Uid;
            }
        }

        var sql = join + ResourceStrings.Lookup(178864) + string.Join(ResourceStrings.Lookup(178849), where);
        sql += ResourceStrings.Lookup(178518);
        // Ordering always keys on SingleValue, even when MultiValue or a forced All chose the
        // categories. Easy and Medium get fixed resource orderings, and any other value uses
        // filter.Sort.Describe().
        switch (filter.SingleValue)
        {
            case RecipeFilter2.Easy:
                sql += ResourceStrings.Lookup(177667);
                break;
            case RecipeFilter2.Medium:
                sql += ResourceStrings.Lookup(181710);
                break;
            default:
                sql += filter.Sort.Describe();
                break;
        }
        return (sql, parameters);
    }


    public void SetRecipeField(Recipe4 recipe, string value)
    {
        var sql = ResourceStrings.Lookup(181215);
        var parameters = new Dictionary<string, object>
        {
            { ResourceStrings.Lookup(181164), recipe.Uid },
            { ResourceStrings.Lookup(181155), value }
        };
        // Binds the recipe's Uid and the value only; SyncHash and Status are left as they are.
        Database.Execute(sql, parameters);
    }

    public void SetRecipeValue(Recipe4 recipe, string value)
    {
        var sql =
            ResourceStrings.Lookup(180820);
        var parameters = new Dictionary<string, object>
        {
            { ResourceStrings.Lookup(180777), recipe.Uid },
            { ResourceStrings.Lookup(180956), value }
        };
        // Same shape as SetRecipeField but runs a different resource statement.
        Database.Execute(sql, parameters);
    }

    public void RemoveAllCategories(Recipe4 recipe)
    {
        var sql = ResourceStrings.Lookup(180945);
        var parameters = new Dictionary<string, object>
        {
            {ResourceStrings.Lookup(180878), recipe.Uid}
        };

        // Binds only the recipe's Uid.
        Database.Execute(sql, parameters);
    }

    public void SetRecipeRating(Recipe4 recipe)
    {
        // Goes through the base SetField, not SaveRecipeField, so SyncHash and Status are not
        // refreshed here.
        SetField(recipe, ResourceStrings.Lookup(180869), recipe.SelectedIngredients);
    }

    public void SetRecipeNotes(Recipe4 recipe)
    {
        SetField(recipe, ResourceStrings.Lookup(180572), recipe.SelectedDirection);
    }

    public void SetRecipeFavorite(Recipe4 recipe)
    {
        // Writes recipe.IsPinned to the resource-named column; SaveRecipeField also refreshes
        // SyncHash and Status.
        SaveRecipeField(recipe, ResourceStrings.Lookup(180555), recipe.IsPinned);
    }

    public void SetRecipeMadeIt(Recipe4 recipe)
    {
        // Writes recipe.OnFavorites through SaveRecipeField.
        SaveRecipeField(recipe, ResourceStrings.Lookup(180545), recipe.OnFavorites);
    }

    public void SetRecipeRead(Recipe4 recipe)
    {
        // Writes recipe.InTrash through SaveRecipeField.
        SaveRecipeField(recipe, ResourceStrings.Lookup(180594), recipe.InTrash);
    }

    public List<Recipe4> ForEachRecipe(IEnumerable<Recipe4> recipes, Action<Recipe4> action, bool reload = false)
    {
        var list = new List<Recipe4>();
        // The action and the enumeration of recipes both run inside one transaction, so a lazy
        // sequence is evaluated there too.
        Database.RunInTransaction(() =>
        {
            foreach (var r in recipes)
            {
                action(r);
                // With reload, only IsDerived recipes, such as those returned by GetRecipeByUid,
                // are re-read by Id after the action; all others are added as passed.
                list.Add(reload && r.IsDerived ? GetById(r.Id) : r);
            }
        });
        return list;
    }

    public void SetRecipeHash(Recipe4 recipe)
    {
        // Writes recipe.Scale through SaveRecipeField.
        SaveRecipeField(recipe, ResourceStrings.Lookup(180587), recipe.Scale);
    }

    public void SaveCookbook(Recipe4 recipe)
    {
        // Writes the recipe's CookbookUid through SaveRecipeField.
        SaveRecipeField(recipe, ResourceStrings.Lookup(180581), recipe.CookbookUid);
    }

    public long? InsertRecord(string name)
    {
        var sql = ResourceStrings.Lookup(180502);
        var parameters = new Dictionary<string, object>
        {
            { ResourceStrings.Lookup(180727), name },
            { ResourceStrings.Lookup(180720), false },
            { ResourceStrings.Lookup(180289), ResourceStrings.Lookup(180340) }
        };
        // Binds the name, a literal false and a resource constant, and returns the scalar result
        // as a nullable long.
        return Database.QueryScalar<long?>(sql, parameters);
    }

    public bool IsRecipeInGroup(Recipe4 recipe, Group2 group)
    {
        (var where, var parameters) = new SearchQueryBuilder().BuildQuery(group);
        // Wraps the group's generated clause between two resource strings.
        var sql = ResourceStrings.Lookup(180246) + where + ResourceStrings.Lookup(180431);
        // recipe.Id is set after the builder's parameters exist, so it overwrites any builder
        // parameter of the same name.
        parameters[ResourceStrings.Lookup(180429)] = recipe.Id;
        return Database.QueryScalar<long>(sql, parameters) > 0;
    }

    public List<Recipe4> GetRecipesInCookbooks(List<Paprika.Shared.Models.Cookbook> cookbooks)
    {
        var parameters = new Dictionary<string, object>();
        // BuildCookbookFilter fills parameters in place, so the dictionary must be the one passed
        // to the query.
        var sql = BuildCookbookFilter(cookbooks, parameters);
        return Database.QueryMany<Recipe4>(sql, parameters).ToList();
    }

    /// <summary>
    /// Static so other code can reuse it with its own dictionary. The cookbook clause is appended
    /// only when BuildCookbookQuery returns non-null; otherwise the base query runs with no
    /// cookbook restriction.
    /// </summary>
    public static string BuildCookbookFilter(List<Paprika.Shared.Models.Cookbook> cookbookList, Dictionary<string, object> parameters)
    {
        var sql = ResourceStrings.Lookup(180355);
        parameters[ResourceStrings.Lookup(188180)] = ResourceStrings.Lookup(188175);
        var cookbooks = RecipeFilter3.BuildCookbookQuery(cookbookList, parameters, ResourceStrings.Lookup(188197));
        if (cookbooks != null)
        {
            sql += ResourceStrings.Lookup(188025) + cookbooks + ResourceStrings.Lookup(188016);
        }

        return sql;
    }

    public Recipe4 FindRecipeByNameAndSource(string name, string source, string uid)
    {
        // Trimming comes first, so whitespace-only names or sources count as empty and return
        // null; a null uid is bound as an empty string.
        name = name?.Trim();
        source = source?.Trim();
        if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(source))
            return null;
        var sql = ResourceStrings.Lookup(187933);
        var parameters = new Dictionary<string, object>
        {
            { ResourceStrings.Lookup(186714), ResourceStrings.Lookup(186700) },
            { ResourceStrings.Lookup(186679), uid ?? "" },
            { ResourceStrings.Lookup(186667), name },
            { ResourceStrings.Lookup(186660), source }
        };

        return Database.QuerySingle<Recipe4>(sql, parameters);
    }

    public List<Recipe4> GetRecentRecipes(int limit, string filter = null)
    {
        var sql = ResourceStrings.Lookup(186847);
        // Binds a resource constant, the long 2, the optional filter (null when omitted) and the
        // row limit.
        var parameters = new Dictionary<string, object>
        {
            { ResourceStrings.Lookup(186569), ResourceStrings.Lookup(186592) },
            { ResourceStrings.Lookup(186503), 2L },
            { ResourceStrings.Lookup(186559), filter },
            { ResourceStrings.Lookup(186206), limit }
        };

        return Database.QueryMany<Recipe4>(sql, parameters).ToList();
    }

    public bool UpdateRecipeDetails(Recipe4 recipe)
    {
        var sql = ResourceStrings.Lookup(186191);
        var parameters = new Dictionary<string, object>
        {
            {ResourceStrings.Lookup(185906), recipe.Id},
            {ResourceStrings.Lookup(185905), recipe.SyncHash},
            {ResourceStrings.Lookup(185898), recipe.CookMinutes},
            {ResourceStrings.Lookup(185895), recipe.PrepMinutes},
            {ResourceStrings.Lookup(185888), recipe.TotalMinutes},
            {ResourceStrings.Lookup(186074), recipe.ServingsMin},
            {ResourceStrings.Lookup(186062), recipe.ServingsMax},
            {ResourceStrings.Lookup(186050), recipe.MetadataVersion}
        };

        // True only when exactly one row changed; zero rows, for example no row with this Id,
        // gives false.
        return Database.Execute(sql, parameters) == 1;
    }

    public List<Recipe4> GetAllRecipes()
    {
        var sql = ResourceStrings.Lookup(186106);
        // Results pass through FlagItems and are materialized into a list.
        return ItemFlagExtensions.FlagItems(Database.QueryMany<Recipe4>(sql, null)).ToList();
    }

    public List<string> GetRecipeCategories(Recipe4 recipe)
    {
        var sql = ResourceStrings.Lookup(185997);
        var parameters = new Dictionary<string, object>
        {
            { ResourceStrings.Lookup(185702), recipe.Uid }
        };

        return Database.QueryMany<string>(sql, parameters).ToList();
    }

    public bool IsRecipeDeleted(Recipe4 recipe)
    {
        var sql = ResourceStrings.Lookup(185629);
        var parameters = new Dictionary<string, object>
        {
            { ResourceStrings.Lookup(185640), recipe.Uid }
        };

        // Returns the query's scalar converted to bool.
        return Database.QueryScalar<bool>(sql, parameters);
    }


    /// <summary>
    /// Updates the recipe in memory first, then writes one column plus Status and SyncHash by Id.
    /// The column text is spliced into the SQL twice and also used as a parameter key, so it must
    /// work both as a column name and as a parameter name.
    /// </summary>
    protected void SaveRecipeField(Recipe4 recipe, string column, object value)
    {
        // SyncHash is generated before Status is changed on the next line.
        recipe.SyncHash = recipe.GenerateSyncHash();
        recipe.Status = ResourceStrings.Lookup(185636);
        var sql = $"{ResourceStrings.Lookup(185821)}{column}{ResourceStrings.Lookup(185801)}{column}{ResourceStrings.Lookup(185794)}";
        var parameters = new Dictionary<string, object>
        {
            [ResourceStrings.Lookup(185736)] = recipe.Id,
            [column] = value,
            [ResourceStrings.Lookup(185735)] = recipe.Status,
            [ResourceStrings.Lookup(185790)] = recipe.SyncHash
        };

        Database.Execute(sql, parameters);
    }

    public void SaveRecipe(Recipe4 recipe)
    {
        // Same hash-then-status order as SaveRecipeField, but with a different status value; only
        // Id, Status and SyncHash are written.
        recipe.SyncHash = recipe.GenerateSyncHash();
        recipe.Status = ResourceStrings.Lookup(185780);
        var sql = ResourceStrings.Lookup(185773);
        var parameters = new Dictionary<string, object>
        {
            { ResourceStrings.Lookup(185440), recipe.Id },
            { ResourceStrings.Lookup(185375), recipe.Status },
            { ResourceStrings.Lookup(185366), recipe.SyncHash }
        };
        Database.Execute(sql, parameters);
    }
}
