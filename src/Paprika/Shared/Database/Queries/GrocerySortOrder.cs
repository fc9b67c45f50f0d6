/*
 * Two orderings for grocery items, by aisle or by recipe.
 */
namespace Paprika.Shared.Database.Queries
{
    public enum GrocerySortOrder
    {
        Aisle,
        Recipe
    }
}
