/*
 * Category choices for filtering recipe queries, with None as the last value.
 */
namespace Paprika.Shared.Database.Queries
{
    public enum CategoryFilter
    {
        AllRecipes,
        MostRecent,
        TopRated,
        Favorites,
        Uncategorized,
        Trash,
        None
    }
}
