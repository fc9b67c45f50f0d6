using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Paprika.Shared.Models;
using Paprika.Utilities;
using Paprika.Windows.Data;
using Paprika.Windows.Meals.Day;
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

			// A week asked for before the view model existed is applied now, before the first
			// fetch.
			if (_lastViewRequest.HasValue)
			{
				ViewModel.SetWeekStartingAt(_lastViewRequest.Value);
			}
			Fetch();
			SetDate();

			Telerik.Windows.Controls.RadContextMenu.SetContextMenu(ListBox, _contextMenu);
			_dropManager = new MealDropManager(ListBox);

			// A new week start day moves the week boundaries, so the current week is rebuilt; the
			// observer is removed on unload.
			NotificationCenter.Current.AddObserver<SettingChangedNotification>(WeekStartDayChanged, Settings.Key.WeekStartDay);
		}

		protected override void ControlUnloaded(object sender, RoutedEventArgs e)
		{
			base.ControlUnloaded(sender, e);

			NotificationCenter.Current.RemoveObserver<SettingChangedNotification>(WeekStartDayChanged, Settings.Key.WeekStartDay);
		}

		protected override void ViewModelLoaded()
		{
			base.ViewModelLoaded();

			if (ViewModel != null)
			{
				// The drop manager gets the freshly loaded collections so drops act on the current
				// week.
				_dropManager.Collection = ViewModel.Collection;
				_dropManager.Meals = ViewModel.Meals;
			}
		}

		private void Previous_Clicked(object e, RoutedEventArgs f)
		{
			ShowWeek(Date.PreviousWeek(ViewModel.Date));
			// The day view follows to the week's date after paging.
			_mealsView.RefreshDay(ViewModel.Date);
		}

		private void Next_Clicked(object e, RoutedEventArgs f)
		{
			ShowWeek(Date.NextWeek(ViewModel.Date));
			_mealsView.RefreshDay(ViewModel.Date);
		}

		public override Paprika.Shared.Models.Meal GetRightClickedMeal()
		{
			return (Controls.GetClickedItem<RadListBoxItem>(_contextMenu) as MealViewModel)?.Meal;
		}

		public override List<Paprika.Shared.Models.Meal> GetAllMeals()
		{
			return ViewModel.Collection.Enumerated().OfType<Paprika.Shared.Models.Meal>().ToList();
		}

		public override List<Paprika.Shared.Models.Meal> GetSelectedMeals()
		{
			return ListBox.SelectedItems.OfType<MealViewModel>().Select(e => e.Meal).ToList();
		}

		public override void DeselectAll()
		{
			ListBox.SelectedItems.Clear();
		}

		public override System.Nullable<System.DateTime> GetDateForPaste()
		{
			var clickedItem = _contextMenu.GetClickedElement<RadListBoxItem>() as RadListBoxItem;

			MealIndexPath indexPath = _dropManager.GetIndexPath(clickedItem);
			if (indexPath == null)
			{
				return null;
			}

			// Section of the clicked item picks the day; a click off any item gives null so
			// nothing is pasted.
			return (ViewModel.Collection as MealCollection).Dates[indexPath.Section];
		}
		#endregion

		#region Methods
		private void WeekStartDayChanged(SettingChangedNotification notification)
		{
			ShowWeek(ViewModel.Date);
		}

		public void ShowWeek(System.DateTime date)
		{
			if (ViewModel != null)
			{
				ViewModel.SetWeekStartingAt(date);
				SetDate();
				Fetch();
			}
			else
			{
				// Stored until ControlLoaded can apply it.
				_lastViewRequest = date;
			}
		}

		private void SetDate()
		{
			HeaderText.Text = Date.GetWeek(ViewModel.Date);
		}
		#endregion
	}
}
