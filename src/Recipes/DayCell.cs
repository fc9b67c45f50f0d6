/*
 * Holds one day of a calendar grid: its date, whether it falls in the selected period, whether it
 * is today, the meal view models shown for it, and a highlight flag. Only Meals and IsHighlighted
 * go through SetField; the other three are plain field writes.
 */
using System;
using System.Collections.Generic;

namespace Recipes
{
    public class DayCell : ObservableModel
    {
        private DateTime date;
        private bool isInSelectedWeek;
        private bool isToday;
        private List<MealItemViewModel> meals;
        private bool isHighlighted;

        public DateTime Date
        {
            get => date;
            set => date = value;
        }

        public bool IsInSelectedWeek
        {
            get => isInSelectedWeek;
            set => isInSelectedWeek = value;
        }

        public bool IsToday
        {
            get => isToday;
            set => isToday = value;
        }

        public List<MealItemViewModel> Meals
        {
            get => meals;
            // WeekPlanViewModel replaces this with a whole new list rather than editing the old
            // one.
            set => SetField(ref meals, value, ResourceStrings.Lookup(88113));
        }

        public bool IsHighlighted
        {
            get => isHighlighted;
            set => SetField(ref isHighlighted, value, ResourceStrings.Lookup(88313));
        }
    }

}
