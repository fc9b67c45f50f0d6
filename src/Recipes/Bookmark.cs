/*
 * Maps a bookmark row with title, URL and order columns and exposes it as an ordered key/value
 * dictionary. Deletion depends on sync state: a synced bookmark is passed to
 * Stores.Searches.Register, and an unsynced one goes through DeleteEntityFromSync to
 * Stores.Searches.Delete.
 */
using System.Collections.Specialized;
using System.ComponentModel.DataAnnotations.Schema;

namespace Recipes;

public class Bookmark : SyncableEntity, IOrderable
{
    [Column("title")]
    public string? Title { get; set; }

    [Column("url")]
    public string Url { get; set; }

    [Column("order_flag")]
    public long OrderFlag { get; set; }

    public override OrderedDictionary ToDictionary()
    {
        return new OrderedDictionary
        {
            [ResourceStrings.Lookup(62408)] = Uid,
            [ResourceStrings.Lookup(1835)] = this.Status == ResourceStrings.Lookup(1835),
            [ResourceStrings.Lookup(2013)] = this.OrderFlag,
            [ResourceStrings.Lookup(1158)] = this.Title,
            [ResourceStrings.Lookup(924)] = this.Url
        };
    }

    public override void DeleteEntity()
    {
        if (IsSynced)
        {
            Stores.Searches.Register(this);
        }
        else
        {
            DeleteEntityFromSync();
        }
    }

    public override void DeleteEntityFromSync()
    {
        Stores.Searches.Delete(this);
    }
}
