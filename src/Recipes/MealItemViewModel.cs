/*
 * Wraps a MealPlanEntry for display. It adds IsHighlighted, IsSelected and StartsRun flags, which
 * are set through SetField, and read-only values derived from the entry. Category values are
 * resolved through CategoryRegistry on every read, while the recipe group is looked up once and
 * cached.
 */
namespace Recipes {
    /// <summary>
    /// Eine Mahlzeit mit Extra-Eigenschaften versehen, damit es auf UI übersichtlicher wird.
    /// </summary>
    public class MealItemViewModel : ObservableModel, IHighlightable, IStepDescriptor {
        private MealPlanEntry meal;

        private bool isHighlighted;
        private bool isSelected;

        private Recipe4 group;

        public MealPlanEntry Meal {
            get {
                return this.meal;
            }
            set {
                this.meal = value;
            }
        }

        /// <summary>
        /// Ist die Mahlzeit "aktiv"? (liegt der Drag-Drop-Cursor gerade über der Mahlzeit)
        /// </summary>
        public bool IsHighlighted {
            get {
                return isHighlighted;
            }
            set {
                this.SetField(ref isHighlighted, value, ResourceStrings.Lookup(88467));
            }
        }

        /// <summary>
        /// Ist die Mahlzeit "selektiert"? (wird sie gerade angeklickt, oder wurde sie zuvor per Mausklick ausgewählt)
        /// </summary>
        public bool IsSelected {
            get {
                return isSelected;
            }
            set {
                this.SetField(ref isSelected, value, ResourceStrings.Lookup(88451));
            }
        }
        private bool startsRun = true;

        public bool IsUngrouped {
            get {
                return Meal.RecipeUid == null;
            }
        }

        public Recipe4 Group {
            get {
                // The recipe is fetched by the meal's RecipeUid on first read and kept in group.
                // An ungrouped meal yields null, which leaves the cache empty, so the IsUngrouped
                // check runs again on each read.
                return this.group ?? (this.group = IsUngrouped ? null : Stores.MealGroupService.GetRecipeByUid(this.Meal.RecipeUid));
            }
        }

        /// <summary>
        /// The three category properties each call ResolveCategory on every read rather than
        /// storing the result; MealTypeDescription returns the resolved category's Color, not a
        /// text.
        /// </summary>
        public string MealTypeDisplayName {
            get {
                return CategoryRegistry.Instance.ResolveCategory(this.Meal).DisplayName;
            }
        }

        public string MealTypeDescription {
            get {
                return CategoryRegistry.Instance.ResolveCategory(this.Meal).Color;
            }
        }

        public string TypeUid {
            get {
                return CategoryRegistry.Instance.ResolveCategory(this.Meal).Uid;
            }
        }

        /// <summary>
        /// Starts true from the field initializer until something sets it.
        /// </summary>
        public bool StartsRun {
            get {
                return startsRun;
            }
            set {
                this.SetField(ref startsRun, value, ResourceStrings.Lookup(87445));
            }
        }

        public MealItemViewModel(MealPlanEntry meal) {
            this.Meal = meal;
        }
    }
}
