/*
 * Four orderings for pantry items; Aisle is the zero default value.
 */
namespace Paprika.Shared.Database.Queries
{
    public enum PantrySortOrder
    {
        Aisle,
        Added,
        Expires,
        InStock
    }
}
