/*
 * An aisle record with a name, sort order and default flag that serializes to a dictionary. When
 * deleted, it first deletes every pantry item filed under it. Both delete paths run the private
 * Delete exactly once. A synced aisle is then registered with the subscriptions store, and an
 * unsynced one is deleted from that store.
 */
using System.Collections.Specialized;
using System.ComponentModel.DataAnnotations.Schema;

namespace Recipes {

    public class Aisle2 : SyncableEntity, IOrderable {

        private string _name;
        [Column("name")]
        public string Name {
            get { return _name; }
            set { _name = value; }
        }

        private long _orderFlag;
        [Column("order_flag")]
        public long OrderFlag {
            get { return _orderFlag; }
            set { _orderFlag = value; }
        }

        private bool _default;
        [Column("is_default")]
        public bool IsDefault {
            get { return _default; }
            set { _default = value; }
        }

        public string DisplayName {
            get {
                // A Name equal to Strings.UncategorizedText is shown as Strings.AddressText. The
                // setter leaves Name alone when given the text already shown.
                if (Name == Strings.UncategorizedText)
                    return Strings.AddressText;
                else
                    return Name ?? "";
            }
            set {
                if (value != DisplayName) {
                    Name = value;
                }
            }
        }

        public string Icon {
            get {
                return "\uE11d";
            }
        }

        public override OrderedDictionary ToDictionary() {
            return new OrderedDictionary { 
            { "uid", Uid },
            { "deleted", Status == "deleted" },
            { "name", Name },
            { "order_flag", OrderFlag },
            { "is_default", IsDefault }
        };
        }

        /// <summary>
        /// A synced aisle has its items removed and is registered rather than deleted. An unsynced
        /// one goes through DeleteEntityFromSync, which removes the items itself.
        /// </summary>
        public override void DeleteEntity() {
            if (IsSynced) {
                Delete();
                Stores.Subscriptions.Register(this);
                return;
            }

            DeleteEntityFromSync();
        }

        public override void DeleteEntityFromSync() {
            Delete();
            Stores.Subscriptions.Delete(this);
        }

        private void Delete() {

            // Finds items through a StockFilter whose Store is this aisle, deletes each one, and
            // publishes an ItemAssignment typed to PantryItem.
            StockFilter query = new StockFilter();
            query.Store = this;

            var groceryItems = Stores.ItemLists.SearchItems(query);
            foreach (PantryItem g in groceryItems) {

                g.DeleteEntity();
                MessageBus.Instance.Publish<ItemAssignment>(new ItemAssignment(g, ListKind.Pantry, true), typeof(PantryItem));
            }
        }
    }
}
