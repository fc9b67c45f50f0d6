using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Telerik.Windows.Controls;
using Paprika.ViewModel;
using Paprika.Model;
using Paprika.Shared.Models;
using Paprika.Windows.Meals.Day;

namespace Paprika.Windows.Meals.Day {
    public partial class MealDayView : MealView<MealDayViewModel> {
        private MealsGroup mMealsGroup;
        private MealsView mMealsView;

        public MealDayView(MealsView mealsView) {

            InitializeComponent();
            this.mMealsView = mealsView;
        }

        /// <summary>
        /// The view model may not exist when SetDate is first called, so a pending date kept in
        /// mDate is applied here before the first fetch.
        /// </summary>
        protected override void ControlLoaded(object sender, RoutedEventArgs e) {
            base.ControlLoaded(sender, e);
            if (mDate.HasValue) {
                ViewModel.SetDate(mDate.Value);
            }
            Fetch();
            SetWeekNumber();
            RadContextMenu.SetContextMenu(ListBox, ContextMenu);
            // The group helper is created only after the list box exists; ViewModelLoaded
            // dereferences it, so it must run after this.
            mMealsGroup = new MealsGroup(ListBox);
        }

        protected override void ViewModelLoaded() {
            base.ViewModelLoaded();
            mMealsGroup.Collection = ViewModel.Collection;
            mMealsGroup.Meals = ViewModel.Meals;
            mMealsGroup.Date = ViewModel.Date;
        }

        /// <summary>
        /// Day navigation moves this view first, then tells the parent view the resulting date.
        /// </summary>
        private void PreviousButton_Clicked(object sender, RoutedEventArgs e) {
            SetDate(DateHelper.PrevDay(ViewModel.Date));
            mMealsView.ChangeCurrentDate(ViewModel.Date);
        }

        private void NextButton_Clicked(object sender, RoutedEventArgs e) {
            SetDate(DateHelper.NextDay(ViewModel.Date));
            mMealsView.ChangeCurrentDate(ViewModel.Date);
        }

        /// <summary>
        /// Pastes copies of the copied meals into the group under the right-clicked item, on the
        /// currently shown date.
        /// </summary>
        protected override void PasteClicked(object sender, RoutedEventArgs e) {
            RadListBoxItem item = ContextMenu.GetClickedElement<RadListBoxItem>();

            var viewModel = mMealsGroup.GetViewModelByItem(item);
            // A right-click outside any meal item gives no group, so nothing is pasted.
            if (viewModel == null) return;

            if (mCopiedMeals == null) return;

            MealsGroupViewModel collection = ViewModel.Collection as MealsGroupViewModel;
            MealGroup groupMeal = collection.MealsGroups[viewModel.Group];

            // Each copy is a new Meal, so the copied originals are left untouched; only name and
            // state carry over, while date and group come from the paste target.
            foreach (Meal meal in mCopiedMeals) {
                Meal newMeal = new Meal();
                newMeal.Name = meal.Name;
                newMeal.Date = ViewModel.Date;
                newMeal.State = meal.State;
                newMeal.GroupId = ((IMealGroup)groupMeal).GroupId;
                newMeal.GroupKind = MealGroupKinds.Instance.GetKind(groupMeal);

                // The index is read again for every meal, so each one is ordered after whatever
                // the previous pass saved.
                newMeal.Index = Database.Meals.GetMaxIndex(ViewModel.Date);

                Database.Meals.Save(newMeal);

                // The add message is sent per saved meal so listeners can update without a full
                // refetch.
                AppMessenger.Default.Send(new MsgMeal(newMeal, MsgMeal.Kind.Add, true), typeof(Meal));
            }

            DeselectAll();
        }

        public override Meal GetRightClickedMeal() {
            MealViewModel viewModel = ContextMenu.GetClickedItem<RadListBoxItem>() as MealViewModel;
            return viewModel?.Meal;
        }

        public override List<Meal> GetAllMeals() {
            return ViewModel.Collection.Flatten().Cast<Meal>().ToList();
        }

        public override List<Meal> GetSelectedMeals() {
            return ListBox.SelectedItems
                          .OfType<MealViewModel>()
                          .Select(x => x.Meal)
                          .ToList();
        }

        public override void DeselectAll() {
            ListBox.SelectedItems.Clear();
        }


        /// <summary>
        /// Before the view model exists the date is only remembered; ControlLoaded applies it
        /// later.
        /// </summary>
        public void SetDate(DateTime date) {
            var vm = ViewModel;
            if (vm != null) {
                ViewModel.SetDate(date);
                SetWeekNumber();
                Fetch();
            } else {
                mDate = date;
            }
        }


        /// <summary>
        /// Shows the full long date text in the header.
        /// </summary>
        private void SetWeekNumber() {
            HeaderText.Text = ViewModel.Date.ToLongDateString();
        }
    }
}
