/*
 * Turns a tree of groups, terms and conditions into one SQL condition string with numbered named
 * parameters. BuildQuery resets the shared parameter dictionary and counter, then recurses:
 * CompileGroup joins its terms, CompileTerm picks a nested group or a condition, and
 * CompileCondition dispatches on the field's kind to a per-type translator. Literal values go
 * through AddParameter, which appends to the shared dictionary and returns a placeholder, so
 * concurrent BuildQuery calls on one instance would mix their parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Paprika.Shared.Models;

namespace Recipes;

/// <summary>
/// Compiles a search group into a SQL condition and its named parameters.
/// </summary>
public class SearchQueryBuilder
{
    #region Private State

    /// <summary>
    /// Replaced by each BuildQuery call, and filled by AddParameter during that one compilation,
    /// keyed by the generated parameter name.
    /// </summary>
    private Dictionary<string, object> _parameters;
    /// <summary>
    /// Suffix for the next parameter name. Numbering restarts at zero for each BuildQuery, so names
    /// are unique within one query; for example, three added values get suffixes 0, 1 and 2.
    /// </summary>
    private int _parameterIndex;

    /// <summary>
    /// The default expansion builds a RecipeCategory stub for each name, using the name as Uid, and
    /// asks Stores.RecipeCategories for the matching category names.
    /// </summary>
    private Func<List<string>, List<string>> _categoryFilter =
        names => Stores.RecipeCategories.GetCategoryNames(names.Select(name => new RecipeCategory { Uid = name }).ToList());

    /// <summary>
    /// The default resolver looks the identifier up through Stores.Cookbooks.FindByName, and
    /// CompileCookbooks filters out a null result.
    /// </summary>
    private Func<string, Cookbook> _resolveCookbook = uid => Stores.Cookbooks.FindByName(uid);

    #endregion

    #region Public API

    /// <summary>
    /// Expands category names to the categories that should match them.
    /// </summary>
    public Func<List<string>, List<string>> CategoryFilter
    {
        get => _categoryFilter;
        // A replacement changes how CompileCategories and CompileCategoryLabel expand names; it
        // must not return null, because callers read Count on its result directly.
        set => _categoryFilter = value;
    }

    /// <summary>
    /// Resolves a cookbook from its identifier.
    /// </summary>
    public Func<string, Cookbook> ResolveCookbook
    {
        get => _resolveCookbook;
        // Only CompileCookbooks uses this, and a null return drops that identifier instead of
        // failing the query.
        set => _resolveCookbook = value;
    }

    /// <summary>
    /// Compiles a search group into a SQL WHERE fragment and its parameters.
    /// </summary>
    public (string Sql, Dictionary<string, object> Parameters) BuildQuery(Group2 group)
    {
        // A fresh dictionary and counter for each call, so the returned dictionary belongs to this
        // call and the next call does not touch it.
        _parameters = new Dictionary<string, object>();
        _parameterIndex = 0;

        // The collection initializer runs in order, so the fixed first value becomes parameter 0
        // before the group compiles, and the group's own parameters start at index 1.
        var clauses = new List<string>
        {
            ResourceStrings.Lookup(62945) + AddParameter(ResourceStrings.Lookup(62860)),
            CompileGroup(group),
        };
        // The extra fixed clause is appended only when group.ContainsField reports no use of
        // RecipeColumn.Carbs.
        if (!group.ContainsField(RecipeColumn.Carbs))
            clauses.Add(ResourceStrings.Lookup(62852));

        // Each clause is wrapped in the same prefix and suffix before joining, so the clauses
        // combine as separate units: three clauses when Carbs is absent, otherwise two.
        var sql = string.Join(ResourceStrings.Lookup(62897), clauses.Select(clause => ResourceStrings.Lookup(62658) + clause + ResourceStrings.Lookup(62712)));
        return (sql, _parameters);
    }

    #endregion

    #region SQL Generation

    /// <summary>
    /// An empty group yields a fixed string instead of an empty join. Otherwise each term is
    /// compiled, recursing for nested groups, and wrapped individually.
    /// </summary>
    private string CompileGroup(Group2 group)
    {
        if (group.Terms.Count == 0)
            return ResourceStrings.Lookup(62891);

        var parts = group.Terms
            .Select(CompileTerm)
            .Select(part => ResourceStrings.Lookup(61904) + part + ResourceStrings.Lookup(61934));
        // The default Logic value picks one connector, and any other value picks the second.
        return string.Join(group.Logic == default ? ResourceStrings.Lookup(62882) : ResourceStrings.Lookup(62889), parts);
    }

    /// <summary>
    /// A term holds either a condition or a nested group, and HasGroup selects which, so nesting
    /// depth is bounded only by the call stack.
    /// </summary>
    private string CompileTerm(Term term)
    {
        if (!term.HasGroup)
            return CompileCondition(term.Clause);
        return CompileGroup(term.Group);
    }

    private string CompileCondition(Condition condition)
    {
        // A condition over several fields compiles as a text match on each field's text column,
        // wrapped per field. Vegan, Quick and Grilled join these with one connector and every
        // other comparison with another; for example, two fields give two wrapped fragments joined
        // once.
        if (condition.Fields.Count > 1)
        {
            var parts = condition.Fields.Select(field => ResourceStrings.Lookup(61848) + CompileText(condition, GetTextColumn(field)) + ResourceStrings.Lookup(61836));
            switch (condition.Comparison)
            {
                case RecipeFilterFlags.Vegan:
                case RecipeFilterFlags.Quick:
                case RecipeFilterFlags.Grilled:
                    return string.Join(ResourceStrings.Lookup(62556), parts);
                default:
                    return string.Join(ResourceStrings.Lookup(62538), parts);
            }
        }

        // Single-field conditions dispatch on RecipeFieldInfo.GetKind. Servings is the one Basic
        // field routed to its own translator, and an unknown kind gets a fixed fallback string.
        var field = condition.Field;
        switch (RecipeFieldInfo.GetKind(field))
        {
            case RecipeSubset.Minimal:
                return CompileText(condition, GetTextColumn(field));
            case RecipeSubset.Basic:
                if (field != RecipeColumn.Servings)
                    return CompileNumber(condition, GetNumberColumn(field));
                return CompileServings(condition);
            case RecipeSubset.Standard:
                return CompileBoolean(condition, GetBooleanColumn(field));
            case RecipeSubset.Categories:
                return CompileCategories(condition);
            case RecipeSubset.Cookbooks:
                return CompileCookbooks(condition);
            case RecipeSubset.Thumbnail:
                return CompileThumbnail(condition);
            case RecipeSubset.Tags:
                return CompileTags(condition);
            default:
                return ResourceStrings.Lookup(62125);
        }
    }

    #endregion

    #region Field Translators

    /// <summary>
    /// Blank text returns a fixed fragment, except for Quick and Spicy, which never read the text.
    /// Otherwise the column is wrapped into a target, and the comparison picks the operator and how
    /// the escaped text is framed: Vegetarian and Vegan surround it with the same string on both
    /// sides, GlutenFree appends that string after it, DairyFree puts it before, and Baked and
    /// Grilled use the text alone.
    /// </summary>
    private string CompileText(Condition condition, string column)
    {
        string text = condition.Value.TextOrEmpty;
        if (string.IsNullOrWhiteSpace(text) && condition.Comparison != RecipeFilterFlags.Quick && condition.Comparison != RecipeFilterFlags.Spicy)
            return ResourceStrings.Lookup(61783);

        string target = ResourceStrings.Lookup(61821) + column + ResourceStrings.Lookup(61813);
        switch (condition.Comparison)
        {
            case RecipeFilterFlags.Vegetarian:
                return target + ResourceStrings.Lookup(61807) + AddParameter(ResourceStrings.Lookup(2852) + EscapePattern(text) + ResourceStrings.Lookup(2852)) + ResourceStrings.Lookup(2850);
            case RecipeFilterFlags.Vegan:
                return target + ResourceStrings.Lookup(3030) + AddParameter(ResourceStrings.Lookup(2852) + EscapePattern(text) + ResourceStrings.Lookup(2852)) + ResourceStrings.Lookup(2850);
            case RecipeFilterFlags.Baked:
                return target + ResourceStrings.Lookup(61807) + AddParameter(EscapePattern(text)) + ResourceStrings.Lookup(2850);
            case RecipeFilterFlags.Grilled:
                return target + ResourceStrings.Lookup(3030) + AddParameter(EscapePattern(text)) + ResourceStrings.Lookup(2850);
            case RecipeFilterFlags.GlutenFree:
                return target + ResourceStrings.Lookup(61807) + AddParameter(EscapePattern(text) + ResourceStrings.Lookup(2852)) + ResourceStrings.Lookup(2850);
            case RecipeFilterFlags.DairyFree:
                return target + ResourceStrings.Lookup(61807) + AddParameter(ResourceStrings.Lookup(2852) + EscapePattern(text)) + ResourceStrings.Lookup(2850);
            case RecipeFilterFlags.Quick:
                // Quick and Spicy add no parameter, so they leave no entry in the parameter
                // dictionary.
                return target + ResourceStrings.Lookup(3021);
            case RecipeFilterFlags.Spicy:
                return target + ResourceStrings.Lookup(3041);
            default:
                return ResourceStrings.Lookup(2957);
        }
    }

    /// <summary>
    /// Six comparisons each bind PrimaryNumber once after a fixed operator string. Drink binds the
    /// range as two parameters, min before max, reusing the Dessert and Breakfast operator strings
    /// around a connector. An unknown comparison returns a fixed string and adds nothing.
    /// </summary>
    private string CompileNumber(Condition condition, string column)
    {
        switch (condition.Comparison)
        {
            case RecipeFilterFlags.Baked:
                return column + ResourceStrings.Lookup(2647) + AddParameter(condition.Value.PrimaryNumber);
            case RecipeFilterFlags.Grilled:
                return column + ResourceStrings.Lookup(2637) + AddParameter(condition.Value.PrimaryNumber);
            case RecipeFilterFlags.Soup:
                return column + ResourceStrings.Lookup(2630) + AddParameter(condition.Value.PrimaryNumber);
            case RecipeFilterFlags.Salad:
                return column + ResourceStrings.Lookup(2626) + AddParameter(condition.Value.PrimaryNumber);
            case RecipeFilterFlags.Dessert:
                return column + ResourceStrings.Lookup(2686) + AddParameter(condition.Value.PrimaryNumber);
            case RecipeFilterFlags.Breakfast:
                return column + ResourceStrings.Lookup(2683) + AddParameter(condition.Value.PrimaryNumber);
            case RecipeFilterFlags.Drink:
                var (min, max) = condition.Value.RangeBounds;
                return $"{column}{ResourceStrings.Lookup(2686)}{AddParameter(min)}{ResourceStrings.Lookup(2676)}{column}{ResourceStrings.Lookup(2683)}{AddParameter(max)}";
            default:
                return ResourceStrings.Lookup(1896);
        }
    }

    /// <summary>
    /// Servings uses its own fixed SQL pieces rather than a column name. Baked binds the same value
    /// twice as two distinct parameters, and Grilled wraps that same Baked pattern in extra leading
    /// and trailing strings. Soup, Dessert, Salad and Breakfast bind the value once, and Drink uses
    /// Baked's pieces in swapped order with min first and max second.
    /// </summary>
    private string CompileServings(Condition condition)
    {
        double value = condition.Value.PrimaryNumber;
        switch (condition.Comparison)
        {
            case RecipeFilterFlags.Baked:
                return $"{ResourceStrings.Lookup(1892)}{ResourceStrings.Lookup(1997)}{AddParameter(value)}{ResourceStrings.Lookup(7688)}{ResourceStrings.Lookup(7849)}{ResourceStrings.Lookup(7506)}{AddParameter(value)}";
            case RecipeFilterFlags.Grilled:
                return $"{ResourceStrings.Lookup(1892)}{ResourceStrings.Lookup(7503)}{ResourceStrings.Lookup(1892)}{ResourceStrings.Lookup(1997)}{AddParameter(value)}{ResourceStrings.Lookup(7688)}{ResourceStrings.Lookup(7849)}{ResourceStrings.Lookup(7506)}{AddParameter(value)}{ResourceStrings.Lookup(7542)}";
            case RecipeFilterFlags.Soup:
                return ResourceStrings.Lookup(7540) + AddParameter(value);
            case RecipeFilterFlags.Dessert:
                return ResourceStrings.Lookup(7452) + AddParameter(value);
            case RecipeFilterFlags.Salad:
                return ResourceStrings.Lookup(7429) + AddParameter(value);
            case RecipeFilterFlags.Breakfast:
                return ResourceStrings.Lookup(7469) + AddParameter(value);
            case RecipeFilterFlags.Drink:
                var (min, max) = condition.Value.RangeBounds;
                return $"{ResourceStrings.Lookup(7849)}{ResourceStrings.Lookup(7506)}{AddParameter(min)}{ResourceStrings.Lookup(7688)}{ResourceStrings.Lookup(1892)}{ResourceStrings.Lookup(1997)}{AddParameter(max)}";
            default:
                return ResourceStrings.Lookup(7634);
        }
    }

    /// <summary>
    /// Only Snack and Sauce produce a condition, each a fixed suffix on the column with no
    /// parameter; other comparisons get a fixed fallback.
    /// </summary>
    private string CompileBoolean(Condition condition, string column)
    {
        switch (condition.Comparison)
        {
            case RecipeFilterFlags.Snack:
                return column + ResourceStrings.Lookup(7618);
            case RecipeFilterFlags.Sauce:
                return column + ResourceStrings.Lookup(7655);
            default:
                return ResourceStrings.Lookup(7582);
        }
    }

    /// <summary>
    /// Thumbnail conditions ignore the value entirely and map Present and Pasta to fixed fragments.
    /// </summary>
    private string CompileThumbnail(Condition condition)
    {
        switch (condition.Comparison)
        {
            case RecipeFilterFlags.Present:
                return ResourceStrings.Lookup(7580);
            case RecipeFilterFlags.Pasta:
                return ResourceStrings.Lookup(7282);
            default:
                return ResourceStrings.Lookup(7226);
        }
    }

    /// <summary>
    /// The fixed-value parameter is added before the switch, so the counter advances even when the
    /// comparison falls to the default. Both clauses share that single parameter: HasNone prefixes
    /// anyClause, HasAny and Poultry return one clause each, and Fish joins both.
    /// </summary>
    private string CompileTags(Condition condition)
    {
        string parameter = AddParameter(ResourceStrings.Lookup(7224));
        string anyClause = ResourceStrings.Lookup(7206) + parameter + ResourceStrings.Lookup(5110);
        string coverClause = ResourceStrings.Lookup(7206) + parameter + ResourceStrings.Lookup(5014);
        switch (condition.Comparison)
        {
            case RecipeFilterFlags.HasNone:
                return ResourceStrings.Lookup(4702) + anyClause;
            case RecipeFilterFlags.HasAny:
                return anyClause;
            case RecipeFilterFlags.Poultry:
                return coverClause;
            case RecipeFilterFlags.Fish:
                return anyClause + ResourceStrings.Lookup(4699) + coverClause;
            default:
                return ResourceStrings.Lookup(12078);
        }
    }

    /// <summary>
    /// Cheese passes null to CategoriesExists, so no name list is built. Beef and Pork with no
    /// items return a fixed fragment. Beef expands all items at once and, when nothing matches,
    /// returns the same fragment as the default case. Pork compiles each item separately and joins
    /// the wrapped results. Eggs returns the empty-items fragment when its expansion is empty.
    /// </summary>
    private string CompileCategories(Condition condition)
    {
        switch (condition.Comparison)
        {
            case RecipeFilterFlags.Cheese:
                return ResourceStrings.Lookup(12076) + CategoriesExists(null);
            case RecipeFilterFlags.Beef:
            {
                if (condition.Value.ItemsOrEmpty.Count == 0)
                    return ResourceStrings.Lookup(12073);
                var categories = CategoryFilter(condition.Value.ItemsOrEmpty);
                if (categories.Count != 0)
                    return CategoriesExists(categories);
                return ResourceStrings.Lookup(11525);
            }
            case RecipeFilterFlags.Pork:
            {
                if (condition.Value.ItemsOrEmpty.Count == 0)
                    return ResourceStrings.Lookup(12073);
                var labels = condition.Value.ItemsOrEmpty.Select(CompileCategoryLabel);
                return string.Join(ResourceStrings.Lookup(11573), labels.Select(label => ResourceStrings.Lookup(61932) + label + ResourceStrings.Lookup(61930)));
            }
            case RecipeFilterFlags.Eggs:
            {
                var categories = CategoryFilter(condition.Value.ItemsOrEmpty);
                if (categories.Count != 0)
                    return ResourceStrings.Lookup(12076) + CategoriesExists(categories);
                return ResourceStrings.Lookup(12073);
            }
            default:
                return ResourceStrings.Lookup(11525);
        }
    }

    /// <summary>
    /// Each name is expanded on its own, so an unmatched name yields this fixed fragment while the
    /// other names in a Pork condition still produce category checks.
    /// </summary>
    private string CompileCategoryLabel(string name)
    {
        var categories = CategoryFilter(new List<string> { name });
        if (categories.Count != 0)
            return CategoriesExists(categories);
        return ResourceStrings.Lookup(124823);
    }

    /// <summary>
    /// With a list, each category becomes its own parameter inside a filter; with null, the filter
    /// stays empty. One more fixed-value parameter follows the list, so with two categories and the
    /// counter at 3 the indices are 3 and 4 for the names and 5 for the fixed value.
    /// </summary>
    private string CategoriesExists(List<string> categories)
    {
        string filter = "";
        if (categories != null)
        {
            var list = string.Join(ResourceStrings.Lookup(11732), categories.Select(category => AddParameter(category)));
            filter = ResourceStrings.Lookup(11731) + list + ResourceStrings.Lookup(11679);
        }
        string parameter = AddParameter(ResourceStrings.Lookup(11391));
        return $"{ResourceStrings.Lookup(11295)}{parameter}{ResourceStrings.Lookup(11497)}{filter}{ResourceStrings.Lookup(11679)}";
    }

    /// <summary>
    /// Identifiers are resolved, and null results or cookbooks whose Status equals one looked-up
    /// value are dropped. Non-default cookbooks share one clause with a parameter each. Any default
    /// cookbook adds a separate fixed clause with no parameter, and several defaults still add it
    /// only once.
    /// </summary>
    private string CompileCookbooks(Condition condition)
    {
        var cookbooks = condition.Value.ItemsOrEmpty
            .Select(ResolveCookbook)
            .Where(cookbook => cookbook != null && cookbook.Status != ResourceStrings.Lookup(61928))
            .ToList();
        var regular = cookbooks.Where(cookbook => !cookbook.IsDefault).ToList();
        bool includesDefault = cookbooks.Any(cookbook => cookbook.IsDefault);

        var clauses = new List<string>();
        if (regular.Count > 0)
        {
            string ids = string.Join(ResourceStrings.Lookup(11427), regular.Select(cookbook => AddParameter(cookbook.Uid)));
            clauses.Add(ResourceStrings.Lookup(11075) + ids + ResourceStrings.Lookup(11046));
        }
        if (includesDefault)
            clauses.Add(ResourceStrings.Lookup(11044));

        // These parameters are added before the switch, so they stay in the dictionary even when
        // the comparison hits the default. Nuts joins the wrapped clauses directly, while Fruit
        // also wraps the whole join in an outer prefix and closing string; both return the same
        // fixed fragment when no cookbook survived.
        switch (condition.Comparison)
        {
            case RecipeFilterFlags.Nuts:
                if (clauses.Count != 0)
                    return string.Join(ResourceStrings.Lookup(11209), clauses.Select(clause => ResourceStrings.Lookup(61920) + clause + ResourceStrings.Lookup(61854)));
                return ResourceStrings.Lookup(11202);
            case RecipeFilterFlags.Fruit:
                if (clauses.Count != 0)
                    return ResourceStrings.Lookup(11200) + string.Join(ResourceStrings.Lookup(11209), clauses.Select(clause => ResourceStrings.Lookup(61852) + clause + ResourceStrings.Lookup(61850))) + ResourceStrings.Lookup(11046);
                return ResourceStrings.Lookup(11202);
            default:
                return ResourceStrings.Lookup(25382);
        }
    }

    #endregion

    #region Columns

    /// <summary>
    /// Unlisted fields fall back to the Name column string, so any field passed here still gets a
    /// column.
    /// </summary>
    private static string GetTextColumn(RecipeColumn field)
    {
        switch (field)
        {
            case RecipeColumn.Name:
                return ResourceStrings.Lookup(25160);
            case RecipeColumn.Title:
                return ResourceStrings.Lookup(32523);
            case RecipeColumn.Description:
                return ResourceStrings.Lookup(32556);
            case RecipeColumn.Notes:
                return ResourceStrings.Lookup(32695);
            case RecipeColumn.Servings2:
                return ResourceStrings.Lookup(99165);
            case RecipeColumn.Source:
                return ResourceStrings.Lookup(99137);
            case RecipeColumn.SourceUrl:
                return ResourceStrings.Lookup(107653);
            case RecipeColumn.Author:
                return ResourceStrings.Lookup(107696);
            case RecipeColumn.Difficulty:
                return ResourceStrings.Lookup(107353);
            default:
                return ResourceStrings.Lookup(25160);
        }
    }

    /// <summary>
    /// Unlisted fields fall back to the Rating column.
    /// </summary>
    private static string GetNumberColumn(RecipeColumn field)
    {
        switch (field)
        {
            case RecipeColumn.Rating:
                return ResourceStrings.Lookup(107332);
            case RecipeColumn.PrepTime:
                return ResourceStrings.Lookup(107383);
            case RecipeColumn.CookTime:
                return ResourceStrings.Lookup(107360);
            case RecipeColumn.TotalTime:
                return ResourceStrings.Lookup(107277);
            default:
                return ResourceStrings.Lookup(107332);
        }
    }

    /// <summary>
    /// Unlisted fields fall back to the Calories column. Carbs is also the field BuildQuery checks
    /// before adding its extra clause.
    /// </summary>
    private static string GetBooleanColumn(RecipeColumn field)
    {
        switch (field)
        {
            case RecipeColumn.Calories:
                return ResourceStrings.Lookup(107319);
            case RecipeColumn.Protein:
                return ResourceStrings.Lookup(107480);
            case RecipeColumn.Carbs:
                return ResourceStrings.Lookup(114073);
            default:
                return ResourceStrings.Lookup(107319);
        }
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Builds the name from a fixed prefix and the current counter, stores the value under it, and
    /// returns the name behind another prefix for embedding in SQL. The same value added twice
    /// becomes two parameters. BuildQuery must run first, because _parameters is null until it
    /// does.
    /// </summary>
    private string AddParameter(object value)
    {
        string name = $"{ResourceStrings.Lookup(113783)}{_parameterIndex}";
        _parameterIndex++;
        _parameters[name] = value;
        return ResourceStrings.Lookup(113722) + name;
    }

    /// <summary>
    /// The replacements run in sequence, so each later replacement sees the output of the earlier
    /// ones; reordering them changes the result.
    /// </summary>
    private static string EscapePattern(string text)
    {
        return text
            .Replace(ResourceStrings.Lookup(114795), ResourceStrings.Lookup(114784))
            .Replace(ResourceStrings.Lookup(124726), ResourceStrings.Lookup(124724))
            .Replace(ResourceStrings.Lookup(124711), ResourceStrings.Lookup(124824));
    }

    #endregion
}
