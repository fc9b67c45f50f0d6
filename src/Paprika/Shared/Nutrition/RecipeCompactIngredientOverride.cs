/*
 * Holds one ingredient's user adjustments as an immutable record: the ingredient text plus an
 * optional FdcId, quantity and unit overrides, a manual gram weight and an Excluded value, each
 * serialized under a one-letter JSON key.
 */
using System.Text.Json.Serialization;
using Recipes;
namespace Paprika.Shared.Nutrition;
public sealed record RecipeCompactIngredientOverride(string IngredientText,int?FdcId=default,ValueText?QuantityOverride=default,ValueText?UnitOverride=default,decimal?ManualGrams=default,int?Excluded=default)
{
#region Properties
    /// <summary>
    /// Each positional parameter is stored in its own readonly field, which the matching init
    /// property reads and sets, so a with-expression can replace a single value.
    /// </summary>
    private readonly string ingredientText=IngredientText;
    private readonly int?fdcId=FdcId;
    private readonly ValueText?quantityOverride=QuantityOverride;
    private readonly ValueText?unitOverride=UnitOverride;
    private readonly decimal?manualGrams=ManualGrams;
    private readonly int?excluded=Excluded;
    [JsonPropertyName("t")]
    public string IngredientText{get=>ingredientText;init=>ingredientText=value;}
    [JsonPropertyName("f")]
    public int?FdcId{get=>fdcId;init=>fdcId=value;}
    [JsonPropertyName("q")]
    public ValueText?QuantityOverride{get=>quantityOverride;init=>quantityOverride=value;}
    [JsonPropertyName("u")]
    public ValueText?UnitOverride{get=>unitOverride;init=>unitOverride=value;}
    [JsonPropertyName("g")]
    public decimal?ManualGrams{get=>manualGrams;init=>manualGrams=value;}
    [JsonPropertyName("x")]
    public int?Excluded{get=>excluded;init=>excluded=value;}
#endregion Properties
}
