/*
 * Recipe fields a search can target; Name is the zero default.
 */
namespace Paprika.Shared.Database.Queries
{
    public enum RecipeSearchContext
    {
        Name,
        Ingredient,
        Directions,
        Description,
        Notes,
        Source,
        SourceUrl
    }
}
