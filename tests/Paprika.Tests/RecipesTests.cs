using Recipes;
using Xunit;

namespace Paprika.Tests;

public class RecipesTests
{
    [Fact]
    public void WordSearchIgnoresAccentsAndCaseAndTakesTheLastWordAsPrefix()
    {
        Assert.True(SearchTokenizer.ContainsSequence("Crème Brûlée, with berries", "creme BRU"));
        Assert.False(SearchTokenizer.ContainsSequence("Crème Brûlée, with berries", "brulee creme"));
        Assert.False(SearchTokenizer.ContainsSequence("Crème Brûlée", ""));
        Assert.Equal(["naive", "cafe", "2"], SearchTokenizer.NormalizeWords("Naïve  CAFÉ-2"));
    }

    [Fact]
    public void SmartSearchFindsAFieldInNestedGroups()
    {
        var inner = new Group2(Group2.GroupLogic.Any, [new Term(new Condition(RecipeColumn.CookTime, RecipeFilterFlags.Vegetarian, FilterValue.FromNumber(20)))]);
        var group = new Group2(Group2.GroupLogic.All, [new Term(new Condition(RecipeColumn.Name, RecipeFilterFlags.Vegetarian, FilterValue.FromText("soup"))), new Term(inner)]);

        Assert.True(group.ContainsField(RecipeColumn.CookTime));
        Assert.False(group.ContainsField(RecipeColumn.Notes));
    }
}
