/*
 * Pairs a source line's text (JSON key l) with the ingredient overrides that belong to it (key i),
 * kept in list order.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Recipes;
namespace Paprika.Shared.Nutrition;
public sealed record RecipeLineOverride(string SourceLine,IReadOnlyList<RecipeCompactIngredientOverride>Ingredients)
{
#region Properties
    private readonly string sourceLine=SourceLine;
    /// <summary>
    /// The list reference is stored as given, not copied.
    /// </summary>
    private readonly IReadOnlyList<RecipeCompactIngredientOverride>ingredients=Ingredients;
    [JsonPropertyName("l")]
    public string SourceLine{get=>sourceLine;init=>sourceLine=value;}
    [JsonPropertyName("i")]
    public IReadOnlyList<RecipeCompactIngredientOverride>Ingredients{get=>ingredients;init=>ingredients=value;}
#endregion Properties
}
