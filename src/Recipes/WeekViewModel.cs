/*
 * Loads the meals of one week for the list view. SetDate sets Date and stretches the query from
 * the start of that week to the end of its last day. PerformLoad then searches the session store
 * with that query, groups the results into a DateSectionedList with one section per weekday, and
 * wraps it in a MealCollectionViewModel of MealItemViewModel rows. The constructor starts at
 * today.
 */
namespace Recipes {
    public class WeekViewModel : CollectionScreen<MealPlanEntry> {
        private System.DateTime date;

        /// <summary>
        /// Backing field for Meals; assigning it directly skips the SetField call in the Meals
        /// setter.
        /// </summary>
        public GroupedCollection mealItems;

        public System.DateTime Date {
            get {
                return this.date;
            }
            set {
                this.date = value;
            }
        }

        public DateRangeFilter Query {
            get {
                return this.query;
            }
            set {
                this.query = value;
            }
        }

        private DateRangeFilter query = new DateRangeFilter();

        public GroupedCollection Meals {
            get {
                return mealItems;
            }
            set {
                this.SetField(ref mealItems, value, ResourceStrings.Lookup(88351));
            }
        }

        public WeekViewModel() {
            this.SetDate(System.DateTime.Today);
        }

        protected override void PerformLoad() {
            System.Collections.Generic.IEnumerable<MealPlanEntry> meals = Stores.Sessions.Search(Query);
            DateSectionedList list = new DateSectionedList(Query);
            // Entries are grouped by their DateTitle, and Dates is assigned the week's days before
            // ProcessResults runs.
            list.GroupKeySelector = (item) => {
                return ((MealPlanEntry) item).DateTitle;
            };
            list.Dates = DateTimeExtensions.GetWeekDays(Date);
            list.ProcessResults(meals);
            this.Collection = list;
            this.Meals = new MealCollectionViewModel(list, (item) => {
                return new MealItemViewModel((MealPlanEntry) item);
            });
            // Only a DateSection whose IsToday is true gets a detail text, the uppercased
            // SubmitText; every other group, including groups that are not DateSection, gets null.
            this.Meals.DetailFormatter = (group) => {
                if (!((group as DateSection)?.IsToday ?? false))
                    return null;
                return Strings.SubmitText.ToUpper(System.Globalization.CultureInfo.CurrentCulture);
            };
        }

        public void SetDate(System.DateTime newDate) {
            Date = newDate;
            Query.From = DateTimeExtensions.StartOfWeek(Date);
            // EndOfDay on the week's last day lets the range include meals at any time on that
            // day.
            Query.To = DateTimeExtensions.EndOfDay(DateTimeExtensions.EndOfWeek(Date));
        }
    }
}
