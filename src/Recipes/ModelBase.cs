/*
 * ModelBase is an empty abstract root for column-mapped models, and IdentifiedModel adds a long Id
 * marked as the primary key and mapped to the "id" column.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace Recipes
{
    public abstract class ModelBase
    {
    }
    public abstract class IdentifiedModel : ModelBase
    {
        private long id;

        /// <summary>
        /// SQLite primary key/row id.
        /// </summary>
        [PrimaryKey]
        [Column("id")]
        public long Id
        {
            get
            {
                return this.id;
            }
            set
            {
                this.id = value;
            }
        }
    }
}
