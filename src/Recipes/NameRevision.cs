/*
 * Maps a name and a revision number onto the name and revision columns through Column attributes,
 * alongside what ModelBase supplies.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace Recipes;

public class NameRevision : ModelBase
{
    private string name;
    [Column("name")]
    public string Name
    {
        get { return name; }
        set { name = value; }
    }

    private long revision;
    [Column("revision")]
    public long Revision
    {
        get { return revision; }
        set { revision = value; }
    }
}
