/*
 * Loads meal plan entries for a 42-day calendar grid and keeps one DayCell per day. SetWeek starts
 * the grid at StartOfCalendarMonth of the given date and sets the shared DateRangeFilter to cover
 * all 42 dates. PerformLoad searches with that filter and groups the entries by date title into a
 * DateSectionedList given those dates. It then builds one cell per group. Later collection changes
 * rebuild the meal list of only the affected day's cell.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace Recipes
{
    public class WeekPlanViewModel : CollectionScreen<MealPlanEntry>
    {
        private DateTime gCurrentDate;
        private List<DateTime> fWeekDates;
        public List<DayCell> DayCells;

        public DateTime WeekStart
        {
            get => gCurrentDate;
            set => gCurrentDate = value;
        }

        public List<DateTime> Dates
        {
            get => fWeekDates;
            set => fWeekDates = value;
        }

        public DateRangeFilter DateRange
        {
            get => mDateRange;
            set => mDateRange = value;
        }

        public List<DayCell> Cells
        {
            get => DayCells;
            set => SetField(ref DayCells, value, ResourceStrings.Lookup(88086));
        }

        private DateRangeFilter mDateRange =
            new DateRangeFilter();

        public WeekPlanViewModel()
        {
            SetWeek(DateTime.Today);
        }


        protected override void PerformLoad()
        {
            IEnumerable<MealPlanEntry> data = Stores.Sessions.Search(mDateRange);

            DateSectionedList newModel = new(mDateRange)
            {
                MoveBetweenGroups = false,
                GroupKeySelector = (vm) => ((MealPlanEntry)vm).DateTitle,
                Dates = fWeekDates,
            };

            newModel.ProcessResults(data);

            Collection = newModel;

            List<DayCell> items = new List<DayCell>();

            for (int i = 0; i < newModel.Groups.Count; i++)
            {
                Group3 day = newModel.Groups[i];

                // Group i is paired with Dates[i], so this relies on the list producing its groups
                // in the order of the dates it was given.
                DateTime date = newModel.Dates[i];

                DayCell newWmp = new()
                {
                    Date = date,
                    IsInSelectedWeek = DateTimeExtensions.IsSameMonth(date, WeekStart),
                    IsToday = DateTimeExtensions.IsSameDay(date, DateTime.Today),
                    Meals = ToMealItems(day.Items.Cast<MealPlanEntry>())
                };

                items.Add(newWmp);
            }

            Cells = items;
        }




        protected override void CollectionChanged(object a, NotifyCollectionChangedEventArgs b)
        {
            base.CollectionChanged(a, b);

            switch (b.Action)
            {
                // Each case refreshes the day of the first changed item; Move refreshes both its
                // old and its new day.
                case NotifyCollectionChangedAction.Add:
                    RefreshMealsForDate(b.NewItems[0] as MealPlanEntry);
                    break;

                case NotifyCollectionChangedAction.Remove:
                    RefreshMealsForDate(b.OldItems[0] as MealPlanEntry);
                    break;

                case NotifyCollectionChangedAction.Move:
                    RefreshMealsForDate(b.OldItems[0] as MealPlanEntry);
                    RefreshMealsForDate(b.NewItems[0] as MealPlanEntry);
                    break;

                case NotifyCollectionChangedAction.Replace:
                    RefreshMealsForDate(b.OldItems[0] as MealPlanEntry);
                    break;

                case NotifyCollectionChangedAction.Reset:
                    // Cells is emptied in place, so later refreshes find no cell until PerformLoad
                    // runs again.
                    Cells.Clear();
                    break;
            }
        }

        private void RefreshMealsForDate(MealPlanEntry meal)
        {
            if (meal == null || !meal.Date.HasValue)
                return;

            // Find which cell this date belongs to
            int dayIndex = fWeekDates.IndexOf(meal.Date.Value.Date);

            // The lookup uses the date without its time, so a 14:00 entry matches its day. A date
            // outside the grid gives -1 and nothing is refreshed.
            if (dayIndex >= 0 && dayIndex < Cells.Count)
            {
                // Get new queried meals for that date
                DayCell targetCell = Cells[dayIndex];

                // Groups shares its index with Cells, since PerformLoad builds both in date order.
                Group3 targetGroup = Collection.Groups[dayIndex];

                targetCell.Meals = ToMealItems(targetGroup.Items.Cast<MealPlanEntry>());
            }
        }


        public List<MealItemViewModel> ToMealItems(IEnumerable<MealPlanEntry> meals)
        {
            List<MealItemViewModel> newItems = new();

            foreach (MealPlanEntry meal in meals)
            {
                newItems.Add(new(meal));
            }

            return newItems;
        }

        public void SetWeek(DateTime dateInTargetMonth)
        {
            WeekStart = dateInTargetMonth;

            Dates = DateTimeExtensions.GetDays(DateTimeExtensions.StartOfCalendarMonth(WeekStart), 42);

            // 42 days make six full weeks; To is the end of the last day, so entries at any time
            // on that day are found.
            mDateRange.From = Dates.First();
            mDateRange.To = DateTimeExtensions.EndOfDay(Dates.Last());
        }

    }

}
