/*
 * Shows one day's meals in a list box inside a calendar page. The user can step between days, open
 * a meal's recipe, and paste copied meals into a meal-type section. Every date change goes through
 * SetDate. Before the view model exists, the date is kept in PasteDate and applied on load; after
 * that, SetDate updates the view model, reloads the title and fetches. Each view-model load hands
 * the fresh collection, grouped list and date to the drag handler. The navigation methods also ask
 * the owning calendar page to refresh its other views.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

using Telerik.Windows.Controls;

namespace Recipes
{
    public partial class DayMealsWindow : MealListPage<DayMealsViewModel>
    {
        private ScheduleDragHandler dragHandler;
        private MealCalendarPage calendarPage;

        public DayMealsWindow(MealCalendarPage owner)
        {

            InitializeComponent();

            AutomationExtensions.SetAutomationId(mealListBox, ResourceStrings.Lookup(87270));

            calendarPage = owner;
        }



        protected override void ControlLoaded(object a, RoutedEventArgs b)
        {
            base.ControlLoaded(a, b);

            // A date requested before load was parked in PasteDate by SetDate. Applying it here,
            // before Fetch, keeps the first load from showing today's meals instead.
            if (PasteDate.HasValue)
            {
                viewModel.SetDate(PasteDate.Value);
            }

            Fetch();

            // ReloadAll builds the title from SelectedDate, which is already final here, whether
            // it came from PasteDate or from the constructor's today.
            ReloadAll();

            RadContextMenu.SetContextMenu(mealListBox, MealContextMenu);

            // Created on the first load only, so ViewModelLoaded must not run before ControlLoaded
            // or dragHandler is still null. A later load reuses it, so its drop handlers are not
            // registered on the list box again.
            dragHandler ??= new(mealListBox);
        }

        protected override void ViewModelLoaded()
        {
            base.ViewModelLoaded();

            dragHandler.Collection = viewModel.Collection;
            dragHandler.ListModel = viewModel.Meals;
            dragHandler.DropDate = viewModel.SelectedDate;
        }

        public override void ShowPrevious()
        {
            SetDate(DateTimeExtensions.PreviousDay(viewModel.SelectedDate));

            calendarPage.RefreshSecondAndThirdViews(viewModel.SelectedDate);
        }

        public override void ShowNext()
        {
            SetDate(DateTimeExtensions.NextDay(viewModel.SelectedDate));

            calendarPage.RefreshSecondAndThirdViews(viewModel.SelectedDate);
        }


        public override DateTime CurrentDate
        {
            get
            {
                return viewModel.SelectedDate;
            }
        }

        public override void ShowDate(DateTime date)
        {
            SetDate(date);

            // viewModel is null before load; SetDate then only parked the date, so the given date
            // is used for the refresh.
            calendarPage.RefreshSecondAndThirdViews(viewModel?.SelectedDate ?? date);
        }

        private void OnMealDoubleClick(object a, RoutedEventArgs b)
        {
            MealItemViewModel daily = (RoutedEventArgsExtensions.GetDataContextOfType<RadListBoxItem>(b) as MealItemViewModel);

            PushNotesToRecipe(daily?.Meal);
        }

        protected override void PasteClicked(object a, RoutedEventArgs b)
        {
            RadListBoxItem item = MealContextMenu.GetClickedElement<RadListBoxItem>();
            GridPosition cell = dragHandler.GetIndexPath(item);

            // If the clicked row has no grid position, or nothing has been copied, the paste does
            // nothing.
            if (cell == null)
                return;

            if (CopiedEntries == null)
                return;

            // cell.Section indexes the sections, and Aisles is kept in the same order, so each
            // pasted meal takes the meal type of the right-clicked section.
            ApiResponse aisle = (viewModel.Collection as AisleSectionedList)
                .Aisles[cell.Section];

            foreach (MealPlanEntry meal in CopiedEntries)
            {
                MealPlanEntry itemCopy = new()
                {
                    Name = meal.Name,
                    Date = viewModel.SelectedDate,
                    RecipeUid = meal.RecipeUid,
                    TypeUid = aisle.Uid,
                    OriginalType = CategoryRegistry.Instance.GetOrder(aisle)
                };

                // NextId is called once per copy, after the previous copy was saved, so each
                // pasted meal asks for its own order value.
                itemCopy.OrderFlag = Stores.Sessions.NextId(viewModel.SelectedDate);

                Stores.Sessions.Save(itemCopy);

                MessageBus.Instance.Publish(new ItemAssignment(itemCopy, ListKind.Shopping, true), typeof(MealPlanEntry));
            }

            DeselectAll();
        }
        public override MealPlanEntry GetRightClickedMeal()
        {
            return (ContextMenuExtensions.GetClickedDataContext<RadListBoxItem>(MealContextMenu) as MealItemViewModel)?.Meal;
        }

        public override List<MealPlanEntry> GetAllMeals()
        {
            return viewModel.Collection.Flatten().Cast<MealPlanEntry>().ToList();
        }

        public override List<MealPlanEntry> GetSelectedMeals()
        {
            return mealListBox.SelectedItems
                .OfType<MealItemViewModel>()
                .Select((vm) => vm.Meal)
                .ToList();
        }


        public override void DeselectAll()
        {
            mealListBox.SelectedItems.Clear();
        }

        public override DateTime? GetDateForPaste()
        {
            return viewModel?.SelectedDate;
        }

        public void SetDate(DateTime dateInTargetMonth)
        {
            if (viewModel != null)
            {
                viewModel.SetDate(dateInTargetMonth);

                // ReloadAll runs before Fetch here, so the title and the calendar refresh already
                // use the new date.
                ReloadAll();
                Fetch();
            }
            else
            {
                PasteDate = dateInTargetMonth;
            }
        }

        private void ReloadAll()
        {
            Title = viewModel.SelectedDate.ToLongDateString();
            TitleIsToday = DateTimeExtensions.IsSameDay(viewModel.SelectedDate, DateTime.Today);

            calendarPage.RefreshIfCurrent(this);
        }

    }
}
