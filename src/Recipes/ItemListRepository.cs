/*
 * Queries pantry items, either filtered by store, text search and stock status or listed by aisle.
 * SearchItems joins its WHERE fragments and then appends a status-specific fragment after a fixed
 * connecting fragment. GetItem binds an aisle Uid together with a fixed parameter.
 */
using System.Collections.Generic;

namespace Recipes;

public class ItemListRepository : EntityRepository<PantryItem>
{
    public ItemListRepository() : base(ResourceStrings.Lookup(178309))
    {
    }

    public IEnumerable<PantryItem> SearchItems(StockFilter filter)
    {
        var query = ResourceStrings.Lookup(178358);
        var dynamicWhere = new List<string>();
        var parameters = new Dictionary<string, object>();

        dynamicWhere.Add(ResourceStrings.Lookup(177927));
        parameters[ResourceStrings.Lookup(177958)] = ResourceStrings.Lookup(177953);

        if (filter.Store.IsDefault)
        {
            dynamicWhere.Add(ResourceStrings.Lookup(178137));
        }
        else
        {
            dynamicWhere.Add(ResourceStrings.Lookup(178055));
        }

        // The store Uid is bound in both branches, even when the default-store fragment is chosen.
        parameters[ResourceStrings.Lookup(177754)] = filter.Store.Uid;

        // A blank search adds no parameter and no fragment. The same looked-up string is placed on
        // both sides of the search text.
        if (filter.Search != null && !StringExtensions.IsBlank(filter.Search))
        {
            parameters[ResourceStrings.Lookup(177743)] = ResourceStrings.Lookup(177736) + filter.Search + ResourceStrings.Lookup(177736);
            dynamicWhere.Add(ResourceStrings.Lookup(177734));
        }

        query = query + ResourceStrings.Lookup(177690) + string.Join(ResourceStrings.Lookup(177682), dynamicWhere);
        query += ResourceStrings.Lookup(177676);

        // StockStatus values with no case here add nothing after the fragment appended at 286.
        switch (filter.Field)
        {
            case StockStatus.Available:
                query += ResourceStrings.Lookup(177885);
                break;
            case StockStatus.Low:
                query += ResourceStrings.Lookup(177811);
                break;
            case StockStatus.Unavailable:
                query += ResourceStrings.Lookup(177479);
                break;
            case StockStatus.InStock:
                query += ResourceStrings.Lookup(177600);
                break;
        }

        return Database.QueryMany<PantryItem>(query, parameters);
    }

    public IEnumerable<PantryItem> GetItem(Aisle aisle)
    {
        var query = ResourceStrings.Lookup(177581);
        var parameters = new Dictionary<string, object>();
        parameters[ResourceStrings.Lookup(177185)] = ResourceStrings.Lookup(177368);
        parameters[ResourceStrings.Lookup(177360)] = aisle.Uid;

        return Database.QueryMany<PantryItem>(query, parameters);
    }
}
