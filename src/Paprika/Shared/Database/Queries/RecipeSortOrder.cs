/*
 * Recipe orderings by name, rating or recency; Name is the zero default.
 */
namespace Paprika.Shared.Database.Queries
{
    public enum RecipeSortOrder
    {
        Name,
        Rating,
        MostRecent
    }
}
