/*
 * A meal plan record with a name, notes, day count and sort order. Its entries are looked up in
 * Stores.Images by the plan's Uid. The flags read those entries. Deletion removes each entry
 * before the plan itself is registered with, or deleted from, Stores.Reminders, depending on
 * whether it has been synced.
 */
using System.Collections.Specialized;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;

namespace Recipes {

    #region Menus

    public class MealPlan : SyncableEntity, IOrderable {

        private string _name;
        [Column("name")]
        public string Name {
            get { return _name; }
            set { _name = value; }
        }

        private string _notes;
        [Column("notes")]
        public string Notes {
            get { return _notes; }
            set { _notes = value; }
        }

        private long _days;
        [Column("days")]
        public long Days {
            get { return _days; }
            set { _days = value; }
        }

        private long _orderFlag;
        [Column("order_flag")]
        public long OrderFlag {
            get { return _orderFlag; }
            set { _orderFlag = value; }
        }

        public override OrderedDictionary ToDictionary() {
            return new OrderedDictionary {
                { "uid", Uid },
                { "deleted", Status == "deleted" },
                { "order_flag", OrderFlag },
                { "name", Name },
                { "notes", Notes },
                { "days", Days }
            };
        }

        public bool HasUntypedEntries {
            get {
                // True when at least one entry found under this plan's Uid has a null TypeUid. The
                // store is queried on every read.
                return Stores.Images.FindByPath(Uid).Where(ee => ee.TypeUid == null).Count() > 0;
            }
        }

        public bool HasMultipleDays {
            get {
                // A Days value of 0 or 1 counts as a single day.
                return Days > 1;
            }
        }

        public string Icon {
            get {
                return "\uF271";
            }
        }

        /// <summary>
        /// Entries are removed in both paths. Each goes through its own DeleteEntity, so every
        /// entry follows its own synced or unsynced rule.
        /// </summary>
        public override void DeleteEntity() {
            if (IsSynced) {
                DeleteEntries();
                Stores.Reminders.Register(this);
                return;
            }

            DeleteEntityFromSync();
        }

        public override void DeleteEntityFromSync() {
            DeleteEntries();
            Stores.Reminders.Delete(this);
        }

        private void DeleteEntries() {
            var menuItemRecipes = Stores.Images.FindByPath(Uid);
            foreach (var m in menuItemRecipes) {
                m.DeleteEntity();

                MessageBus.Instance.Publish<ItemAssignment>(new ItemAssignment(m, ListKind.Pantry, true));
            }
        }
    }

    #endregion
}
