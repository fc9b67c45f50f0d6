/*
 * Resolves a parsed ingredient line and food into a mass resolution result.
 */
namespace Recipes
{
  public interface IQuantityResolver
  {
    MassResolutionResult Resolve( ParsedIngredientLine line, Ingredient2 ingredient, Food food, decimal? value = default );
  }
}
