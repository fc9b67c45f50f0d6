/*
 * Shows one week of meal plan entries in a sectioned list box, with drag-and-drop, a context menu
 * and previous/next navigation. ShowWeek moves the view model to a date, updates the header range
 * text and refetches. When called before the view model exists, the date is kept in PasteDate and
 * applied on load. Navigation and ShowDate report the new date back to the owning MealsView so the
 * day and month views follow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Recipes;
using Meal = Recipes.MealPlanEntry;
using MealDropManager = Recipes.MealDragHandler;
using Telerik.Windows;
using Telerik.Windows.Controls;

namespace Paprika.Windows.Meals.Week
{
	/// <summary>
	/// Interaction logic for MealWeekView.xaml
	/// </summary>
	public partial class MealWeekView : MealView<MealWeekViewModel>
	{
		private MealDropManager _dropManager;
		private MealsView _mealsView;

		public MealWeekView(MealsView mealsView)
		{
			InitializeComponent();

			_mealsView = mealsView;
		}

		#region Events
		protected override void ControlLoaded(object sender, RoutedEventArgs e)
		{
			base.ControlLoaded(sender, e);

			// Applies a date requested through ShowWeek before the view model existed, ahead of
			// the first Fetch.
			if (PasteDate.HasValue)
			{
				ViewModel.SetDate(PasteDate.Value);
			}
			Fetch();
			SetDate();

			Telerik.Windows.Controls.RadContextMenu.SetContextMenu(ListBox, MealContextMenu);
			// Created once and reused on later loads, so its drop handlers are not registered on the
			// list box again.
			_dropManager ??= new MealDropManager(ListBox);

			// The subscription is removed on unload, so only loaded week views are re-rendered
			// when the week start day changes.
			MessageBus.Instance.Subscribe<KeyHolder>(WeekStartDayChanged, AppSettings2.Key.WeekStartDay);
		}

		protected override void ControlUnloaded(object sender, RoutedEventArgs e)
		{
			base.ControlUnloaded(sender, e);

			MessageBus.Instance.Unsubscribe<KeyHolder>(WeekStartDayChanged, AppSettings2.Key.WeekStartDay);
		}

		protected override void ViewModelLoaded()
		{
			base.ViewModelLoaded();

			if (ViewModel != null)
			{
				// Relies on _dropManager having been created in ControlLoaded; each newly loaded
				// view model replaces the collections it drags within.
				_dropManager.Collection = ViewModel.Collection;
				_dropManager.ListModel = ViewModel.Meals;
			}
		}

		private void Previous_Clicked(object e, RoutedEventArgs f)
		{
			// Moves a week back, then keeps the day and month views on the new date.
			ShowWeek(DateTimeExtensions.PreviousWeek(ViewModel.Date));
			_mealsView.RefreshDay(ViewModel.Date);
		}

		private void Next_Clicked(object e, RoutedEventArgs f)
		{
			ShowWeek(DateTimeExtensions.NextWeek(ViewModel.Date));
			_mealsView.RefreshDay(ViewModel.Date);
		}

		public override Meal GetRightClickedMeal()
		{
			return (MealContextMenu.GetClickedDataContext<RadListBoxItem>() as MealItemViewModel)?.Meal;
		}

		public override List<Meal> GetAllMeals()
		{
			return ViewModel.Collection.Flatten().OfType<Meal>().ToList();
		}

		public override List<Meal> GetSelectedMeals()
		{
			return ListBox.SelectedItems.OfType<MealItemViewModel>().Select(e => e.Meal).ToList();
		}

		public override void DeselectAll()
		{
			ListBox.SelectedItems.Clear();
		}

		public override System.Nullable<System.DateTime> GetDateForPaste()
		{
			var clickedItem = MealContextMenu.GetClickedElement<RadListBoxItem>() as RadListBoxItem;

			// The drop manager maps the clicked item to its grid position, and Section indexes the
			// list's Dates; clicking outside an item gives null.
			GridPosition indexPath = _dropManager.GetIndexPath(clickedItem);
			if (indexPath == null)
			{
				return null;
			}

			return (ViewModel.Collection as DateSectionedList).Dates[indexPath.Section];
		}
		#endregion

		#region Methods
		public override void ShowPrevious()
		{
			// The null event arguments are unused by the click handler.
			Previous_Clicked(this, null);
		}

		public override void ShowNext()
		{
			Next_Clicked(this, null);
		}

		public override DateTime CurrentDate => ViewModel.Date;

		public override void ShowDate(DateTime date)
		{
			ShowWeek(date);
			_mealsView.RefreshDay(ViewModel.Date);
		}

		private void WeekStartDayChanged(KeyHolder notification)
		{
			// Re-showing the same date recomputes the week range under the new start day.
			ShowWeek(ViewModel.Date);
		}

		public void ShowWeek(System.DateTime date)
		{
			if (ViewModel != null)
			{
				ViewModel.SetDate(date);
				SetDate();
				Fetch();
			}
			else
			{
				PasteDate = date;
			}
		}

		private void SetDate()
		{
			HeaderText.Text = DateTimeExtensions.GetWeekRangeText(ViewModel.Date);
		}
		#endregion
	}
}
