/*
 * One entry in a meal plan, tied to its plan by MenuUid and to a day, type and recipe by further
 * ids, with an optional scale kept as text. It builds display strings from those fields and
 * serializes to a column-keyed dictionary. On delete, it is registered with Stores.Images when
 * synced and deleted from it otherwise.
 */
using System.Collections.Specialized;
using System.ComponentModel.DataAnnotations.Schema;

namespace Recipes {

    public class MealPlanEntry2 : SyncableEntity {

        public static string DefaultName = "faa59b49-1e01-49ae-8955-2ea8cd454469";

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

        private long _day;
        [Column("day")]
        public long Day {
            get { return _day; }
            set { _day = value; }
        }

        private string _menuUid;
        [Column("menu_uid")]
        public string MenuUid {
            get { return _menuUid; }
            set { _menuUid = value; }
        }

        private string _typeUid;
        [Column("type_uid")]
        public string TypeUid {
            get { return _typeUid; }
            set { _typeUid = value; }
        }

        private string _recipeUid;
        [Column("recipe_uid")]
        public string RecipeUid {
            get { return _recipeUid; }
            set { _recipeUid = value; }
        }

        private bool _IsIngredient;
        [Column("is_ingredient")]
        public bool IsIngredient {
            get { return _IsIngredient; }
            set { _IsIngredient = value; }
        }

        private string _scale;
        [Column("scale")]
        public string Scale {
            get { return _scale; }
            set { _scale = value; }
        }

        /// <summary>
        /// Returns null for an empty scale, for one the Fraction parser returns null for, and for
        /// one equal to 1, so only a real change is shown. For example, "2" gives " * 2" while
        /// "2/2" gives null. The label repeats the raw Scale text, not the parsed value.
        /// </summary>
        public string ScaleLabel {
            get {
                if (string.IsNullOrEmpty(Scale)) {
                    return null;
                }

                Fraction f = Fraction.ParseWithParser(Scale);
                if (f == null || f.ToDouble() == 1d) {
                    return null;
                }

                return " * " + Scale;
            }
        }

        public string DayTitle {
            get {
                // Day is passed as the single format argument to Strings.CityText.
                return string.Format(Strings.CityText, Day);
            }
        }

        public string DisplayName {
            get {
                return Name ?? "";
            }
        }

        public override OrderedDictionary ToDictionary() {
            return new OrderedDictionary {
                { "uid", Uid },
                { "deleted", Status == "deleted" },
                { "name", Name },
                { "order_flag", OrderFlag },
                { "day", Day },
                { "menu_uid", MenuUid },
                { "recipe_uid", RecipeUid },
                { "type_uid", TypeUid },
                { "is_ingredient", IsIngredient },
                { "scale", Scale }
            };
        }

        /// <summary>
        /// A synced entry is registered with the store instead of being deleted. An unsynced one is
        /// deleted straight away.
        /// </summary>
        public override void DeleteEntity() {
            if (IsSynced) {
                Stores.Images.Register(this);
                return;
            }

            DeleteEntityFromSync();
        }

        public override void DeleteEntityFromSync() {
            Stores.Images.Delete(this);
        }

        /// <summary>
        /// None is the zero value, so an unset EntryKind reads as None.
        /// </summary>
        public enum EntryKind {
            None = 0,
            Recipe = 1,
            Note = 2
        }
    }
}
