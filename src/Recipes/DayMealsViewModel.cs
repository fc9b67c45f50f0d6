/*
 * Loads the meal plan entries for one selected day and shows them grouped by meal type. SetDate
 * narrows the shared DateRangeFilter to that day. PerformLoad searches the store with that filter
 * and groups the results into an AisleSectionedList. It then wraps the list in a
 * DayMealsCollection, which turns group headers into colored rows and entries into
 * MealItemViewModels.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Recipes
{
    public class DayMealsViewModel : CollectionScreen<MealPlanEntry>
    {
        private DateTime npt;
        public GroupedCollection mealItems;

        public DateTime SelectedDate
        {
            get => npt;
            set => npt = value;
        }

        public DateRangeFilter DateRange
        {
            get => mDateRange;
            set => mDateRange = value;
        }

        public GroupedCollection Meals
        {
            get => mealItems;
            set => SetField(ref mealItems, value, ResourceStrings.Lookup(86854));
        }

        private DateRangeFilter mDateRange =
            new DateRangeFilter();

        public DayMealsViewModel()
        {
            SetDate(DateTime.Today);
        }

        protected override void PerformLoad()
        {
            IEnumerable<MealPlanEntry> data = Stores.Sessions.Search(mDateRange);

            AisleSectionedList newModel = new(mDateRange)
            {
                GroupKeySelector = (vm) => ((MealPlanEntry)vm).TypeTitle
            };

            newModel.ProcessResults(data);

            Collection = newModel;

            Meals = new DayMealsCollection(newModel, (meal) => new MealItemViewModel((MealPlanEntry)meal));
        }

        public void SetDate(DateTime date)
        {
            SelectedDate = date;

            // The range runs from the day's start to its end, so a meal at any time that day, such
            // as 18:30, is inside it.
            mDateRange.From = DateTimeExtensions.TruncateToDate(date);
            mDateRange.To = DateTimeExtensions.EndOfDay(date);
        }

    }

    public class DayMealsCollection : GroupedCollection
    {

        public DayMealsCollection(ObservableCollection<object> source, Func<object, ObservableModel> itemFactory) : base(source, itemFactory)
        {
        }

        protected override object CreateViewModel(object item)
        {
            if (!(item is Group3 group))
            {
                return base.CreateViewModel(item);
            }

            // The cast relies on the wrapped collection being the AisleSectionedList built in
            // PerformLoad. A group's position in Groups picks its entry in Aisles, so both lists
            // must keep the same order.
            AisleSectionedList sections = (AisleSectionedList)Collection;

            ApiResponse aisle = sections.Aisles[sections.Groups.IndexOf(group)];

            return new LabeledEntryRow(group, aisle.Color);
        }
    }


}
