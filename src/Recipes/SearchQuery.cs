/*
 * Search parameters are held here, and Create builds criteria from free text, a choice of fields
 * and an optional base group. Each search term becomes a text condition over the mapped columns.
 * The terms are ANDed with the base, either appended to an All group or placed next to the base
 * wrapped in a new All group. Name and Identifier stay at their defaults.
 */
using System.Collections.Generic;
using System.Linq;

namespace Recipes;

public class SearchQuery
{
    public string Name { get; set; } = "";

    public Group2 Criteria { get; set; } = new Group2(Group2.GroupLogic.All, null);

    public SortOrder2? SinceDate { get; set; }

    public string Identifier { get; set; }

    public static SearchQuery Create(string a, List<ShoppingField> b, Group2 c)
    {
        var fields = ToColumns(b);
        var terms = SearchTokenizer.SplitSearchTerms(a)
            .Select(x => new Term(new Condition(fields, RecipeFilterFlags.Vegetarian, FilterValue.FromText(x))))
            .ToList();

        // With no text and no base group, a single empty-text condition is added so the criteria
        // are never empty.
        if (terms.Count == 0 && c == null)
        {
            terms.Add(new Term(new Condition(fields, RecipeFilterFlags.Vegetarian, FilterValue.FromText(""))));
        }

        var group = c == null
            ? new Group2(Group2.GroupLogic.All, null)
            : Group2.FromJson(c.ToJson());

        if (terms.Count > 0)
        {
            if (group.Logic == Group2.GroupLogic.All)
            {
                group.Terms.AddRange(terms);
            }
            else
            {
                // An Any group cannot take the terms directly without ORing them, so it is nested
                // as one term of a new All group.
                var wrapper = new Group2(Group2.GroupLogic.All, null)
                {
                    Logic = Group2.GroupLogic.All,
                    Terms = { new Term(group) }
                };
                wrapper.Terms.AddRange(terms);
                group = wrapper;
            }
        }

        return new SearchQuery { Criteria = group };
    }

    private static List<RecipeColumn> ToColumns(List<ShoppingField> a)
    {
        // With no fields chosen, the search covers Name alone.
        if (a == null || a.Count == 0)
            return new List<RecipeColumn> { RecipeColumn.Name };

        // Distinct removes repeats. Several unmatched fields can all map to Name.
        return a.Select(ToColumn).Distinct().ToList();
    }

    /// <summary>
    /// Each shopping field is mapped to a recipe column. For example, Image maps to Title, and any
    /// unlisted field maps to Name.
    /// </summary>
    private static RecipeColumn ToColumn(ShoppingField a) =>
        a switch
        {
            ShoppingField.Image => RecipeColumn.Title,
            ShoppingField.Description => RecipeColumn.Description,
            ShoppingField.Servings => RecipeColumn.Servings2,
            ShoppingField.Notes => RecipeColumn.Notes,
            ShoppingField.Source => RecipeColumn.Source,
            ShoppingField.SourceUrl => RecipeColumn.SourceUrl,
            _ => RecipeColumn.Name
        };
}
