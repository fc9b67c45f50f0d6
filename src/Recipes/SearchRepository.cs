/*
 * Searches Bookmark rows with an optional text match and a sort chosen by field. A null filter is
 * allowed: it skips the text clause and falls back to the default ordering.
 */
using System.Collections.Generic;

namespace Recipes;

public class SearchRepository() : EntityRepository<Bookmark>(ResourceStrings.Lookup(25001))
{
    public IEnumerable<Bookmark> Search(TextFilter filter)
    {
        var sql = ResourceStrings.Lookup(24664);
        var parameters = new Dictionary<string, object> { [ResourceStrings.Lookup(24717)] = ResourceStrings.Lookup(24708) };
        
        if (filter?.SearchText != null && !StringExtensions.IsBlank(filter.SearchText))
        {
            // The text is trimmed and wrapped on both sides by the same lookup fragment before
            // binding.
            parameters[ResourceStrings.Lookup(32641)] = ResourceStrings.Lookup(32272) + filter.SearchText.Trim() + ResourceStrings.Lookup(32272);
            sql += ResourceStrings.Lookup(32270);
        }
        
        // A null filter is treated as Id, which reaches the default branch, as does any value
        // other than Title or Url.
        switch (filter?.Field ?? LinkKind.Id)
        {
            case LinkKind.Title:
                sql += ResourceStrings.Lookup(32292);
                break;
            
            case LinkKind.Url:
                sql += ResourceStrings.Lookup(32507);
                break;
            
            default:
                sql += ResourceStrings.Lookup(32438);
                break;
        }
        
        return Database.QueryMany<Bookmark>(sql, parameters);
    }
}
