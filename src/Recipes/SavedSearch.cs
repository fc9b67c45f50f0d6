/*
 * A saved search stored as a syncable row with a name, ordering values and a rules string.
 * ParsedRules converts the rules text to and from Group2 through its FromJson and ToJson,
 * ToDictionary exports the row, and the two delete methods split on IsSynced.
 */
using System.Collections.Specialized;
using System.ComponentModel.DataAnnotations.Schema;

namespace Recipes
{
    public class SavedSearch : SyncableEntity, IOrderable
    {
        private string name;

        private long orderFlag;

        private long? sortOrder;

        private string rules;

        [Column("name")]
        public string Name
        {
            get
            {
                return this.name;
            }
            set
            {
                this.name = value;
            }
        }

        [Column("order_flag")]
        public long OrderFlag
        {
            get
            {
                return orderFlag;
            }
            set
            {
                orderFlag = value;
            }
        }

        [Column("sort_order")]
        public long? SortOrder
        {
            get
            {
                return sortOrder;
            }
            set
            {
                sortOrder = value;
            }
        }

        [Column("rules")]
        public string Rules
        {
            get
            {
                return rules;
            }
            set
            {
                rules = value;
            }
        }

        /// <summary>
        /// The getter parses the current Rules text on each read; assigning null stores a null
        /// Rules string because of the null-conditional call.
        /// </summary>
        public Group2 ParsedRules
        {
            get
            {
                return Group2.FromJson(Rules);
            }
            set
            {
                Rules = value?.ToJson();
            }
        }

        public override OrderedDictionary ToDictionary()
        {
            // is_default is true only when Status is exactly "default", the value of
            // ChangeState.Default.
            return new OrderedDictionary
            {
                ["local_folder"] = Uid,
                ["is_default"] = (Status == "default"),
                ["name"] = Name,
                ["order_flag"] = OrderFlag,
                ["sort_order"] = SortOrder,
                ["rules"] = Rules
            };
        }

        /// <summary>
        /// A synced search is passed to Stores.Items.Register instead of being deleted, while an
        /// unsynced one is deleted at once through DeleteEntityFromSync.
        /// </summary>
        public override void DeleteEntity()
        {
            if (IsSynced)
            {
                Stores.Items.Register(this);
            }
            else
            {
                DeleteEntityFromSync();
            }
        }

        /// <summary>
        /// Deletes from Stores.Items whatever the value of IsSynced.
        /// </summary>
        public override void DeleteEntityFromSync()
        {
            Stores.Items.Delete(this);
        }
    }
}
