/*
 * Shows the meals of one date in a list box, lets the user step a day back or forward, and pastes
 * copied meals into the section that was right-clicked. ControlLoaded applies any date stored
 * before the view model existed, fetches, sets the header, attaches the context menu and creates
 * the group helper; ViewModelLoaded then gives that helper the collection, meal list and selected
 * date. Every date change goes through SetDate, which either updates the view model and refetches
 * or keeps the date in PasteDate until load. The navigation paths also ask the parent MealsView to
 * refresh its week for the new date.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Telerik.Windows.Controls;
using Recipes;
using Meal = Recipes.MealPlanEntry;
using MealsGroup = Recipes.ScheduleDragHandler;
using Paprika.Windows.Meals.Day;

namespace Paprika.Windows.Meals.Day {
    public partial class MealDayView : MealView<MealDayViewModel> {
        /// <summary>
        /// Group helper bound to ListBox; null until the first ControlLoaded.
        /// </summary>
        private MealsGroup mMealsGroup;
        /// <summary>
        /// Parent view, told to refresh its week after each navigation.
        /// </summary>
        private MealsView mMealsView;

        public MealDayView(MealsView mealsView) {

            InitializeComponent();
            this.mMealsView = mealsView;
        }

        protected override void ControlLoaded(object sender, RoutedEventArgs e) {
            base.ControlLoaded(sender, e);
            // A date requested before the view model existed was kept in PasteDate by SetDate and
            // is applied here before the first fetch.
            if (PasteDate.HasValue) {
                ViewModel.SetDate(PasteDate.Value);
            }
            Fetch();
            SetWeekNumber();
            RadContextMenu.SetContextMenu(ListBox, MealContextMenu);
            // The group helper is created only after the list box exists; ViewModelLoaded
            // dereferences it, so it must run after this. It is created on the first load only,
            // so its drop handlers are not registered on the list box again.
            mMealsGroup ??= new MealsGroup(ListBox);
        }

        /// <summary>
        /// Points the group helper at the freshly loaded collection, meal list and selected date,
        /// so drops are dated to this day.
        /// </summary>
        protected override void ViewModelLoaded() {
            base.ViewModelLoaded();
            mMealsGroup.Collection = ViewModel.Collection;
            mMealsGroup.ListModel = ViewModel.Meals;
            mMealsGroup.DropDate = ViewModel.SelectedDate;
        }

        private void PreviousButton_Clicked(object sender, RoutedEventArgs e) {
            // The day moves first, then the parent's week is refreshed from the new selected date.
            SetDate(DateTimeExtensions.PreviousDay(ViewModel.SelectedDate));
            mMealsView.RefreshWeek(ViewModel.SelectedDate);
        }

        private void NextButton_Clicked(object sender, RoutedEventArgs e) {
            SetDate(DateTimeExtensions.NextDay(ViewModel.SelectedDate));
            mMealsView.RefreshWeek(ViewModel.SelectedDate);
        }

        protected override void PasteClicked(object sender, RoutedEventArgs e) {
            RadListBoxItem item = MealContextMenu.GetClickedElement<RadListBoxItem>();

            // GetIndexPath maps the right-clicked item to its section; when it gives null, nothing
            // is pasted.
            var viewModel = mMealsGroup.GetIndexPath(item);
            if (viewModel == null) return;

            if (CopiedEntries == null) return;

            AisleSectionedList collection = ViewModel.Collection as AisleSectionedList;
            // The clicked item's section picks the group whose Uid and registry order become the
            // type of every pasted meal.
            ApiResponse groupMeal = collection.Aisles[viewModel.Section];

            // Each copied entry yields a new entry with the same name and recipe, dated to the
            // selected day; the copied entries themselves are left as they are.
            foreach (Meal meal in CopiedEntries) {
                Meal newMeal = new Meal();
                newMeal.Name = meal.Name;
                newMeal.Date = ViewModel.SelectedDate;
                newMeal.RecipeUid = meal.RecipeUid;
                newMeal.TypeUid = groupMeal.Uid;
                newMeal.OriginalType = CategoryRegistry.Instance.GetOrder(groupMeal);

                // NextId is asked for the selected date once per meal, each time just before that
                // meal is saved.
                newMeal.OrderFlag = Stores.Sessions.NextId(ViewModel.SelectedDate);

                Stores.Sessions.Save(newMeal);

                // Each saved meal is published on the message bus before the next copy is built.
                MessageBus.Instance.Publish(new ItemAssignment(newMeal, ListKind.Shopping, true), typeof(Meal));
            }

            DeselectAll();
        }

        /// <summary>
        /// Gives null when the right-click was not on a meal item.
        /// </summary>
        public override Meal GetRightClickedMeal() {
            MealItemViewModel viewModel = MealContextMenu.GetClickedDataContext<RadListBoxItem>() as MealItemViewModel;
            return viewModel?.Meal;
        }

        public override List<Meal> GetAllMeals() {
            // Flattens every section into one list; Cast expects each flattened item to be a Meal.
            return ViewModel.Collection.Flatten().Cast<Meal>().ToList();
        }

        /// <summary>
        /// OfType drops any selected item that is not a MealItemViewModel.
        /// </summary>
        public override List<Meal> GetSelectedMeals() {
            return ListBox.SelectedItems
                          .OfType<MealItemViewModel>()
                          .Select(x => x.Meal)
                          .ToList();
        }

        public override void DeselectAll() {
            ListBox.SelectedItems.Clear();
        }

        public override DateTime? GetDateForPaste() {
            // Null while no view model is loaded.
            return ViewModel?.SelectedDate;
        }

        public override void ShowPrevious() {
            // Reuses the click handler, which ignores its arguments, so the parent week is
            // refreshed too.
            PreviousButton_Clicked(this, null);
        }

        public override void ShowNext() {
            NextButton_Clicked(this, null);
        }

        public override DateTime CurrentDate => ViewModel.SelectedDate;

        public override void ShowDate(DateTime date) {
            SetDate(date);
            mMealsView.RefreshWeek(ViewModel.SelectedDate);
        }

        private void ListBox_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            // Passes null when the double-click was not on a meal item.
            PushNotesToRecipe((RoutedEventArgsExtensions.GetDataContextOfType<RadListBoxItem>(e) as MealItemViewModel)?.Meal);
        }


        /// <summary>
        /// Before the view model exists only PasteDate is set; ControlLoaded applies it later.
        /// </summary>
        public void SetDate(DateTime date) {
            var vm = ViewModel;
            if (vm != null) {
                ViewModel.SetDate(date);
                SetWeekNumber();
                Fetch();
            } else {
                PasteDate = date;
            }
        }


        private void SetWeekNumber() {
            // The header shows the selected date as a long date string.
            HeaderText.Text = ViewModel.SelectedDate.ToLongDateString();
        }
    }
}
