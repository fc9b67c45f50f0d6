/*
 * Hosts the meal planner's day, week and month views, switching between them with radio buttons
 * and remembering the choice in AppSettings2. Grocery-list, print and email actions all read meals
 * from whichever view is current through GetAllMeals and GetSelectedMeals. The Refresh methods
 * keep the other two views on the same date when one of them changes date; each view calls back
 * into this control for that.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Paprika.Windows.Groceries;
using Recipes;
using Meal = Recipes.MealPlanEntry;
using MealKind = Paprika.Shared.Models.Meal.MType;
using Telerik.Windows;
using Telerik.Windows.Controls;
using Strings = Paprika.Localization.Strings;

namespace Paprika.Windows.Meals
{
	/// <summary>
	/// Interaction logic for Meals.xaml
	/// </summary>
	public partial class MealsView : Base.TabSubsectionControl<MealViewType>, global::Recipes.IPrintable
	{
		public MealsView() : base()
		{
			InitializeComponent();
		}

		#region Events
		protected override void ControlLoaded(object sender, RoutedEventArgs e)
		{
			base.ControlLoaded(sender, e);

			ContentPanel = Grid;
			// The stored int is also used as an index into the radio buttons, so the buttons must
			// appear in the same order as the MealViewType values.
			var viewMode = (MealViewType)AppSettings2.MealPlannerView2;
			Show2(viewMode);

			((RadRadioButton)ViewModeRadioButtons.ChildrenOfType<RadRadioButton>().ToList()[
				(int)viewMode]).IsChecked = true;
		}

		private void AddRecipes_Clicked(object e, RoutedEventArgs f)
		{
			AddMeal(MealKind.Recipe);
		}

		private void AddNote_Clicked(object e, RoutedEventArgs f)
		{
			AddMeal(MealKind.Note);
		}

		private void AddMenu_Clicked(object e, RoutedEventArgs f)
		{
			AddMeal(MealKind.Menu);
		}

		private void ViewMode_Click(object e, RoutedEventArgs f)
		{
			var viewModeButton = (RadRadioButton)e;
			// Each button's Tag holds its MealViewType; the choice is saved so the same view opens
			// next time.
			var viewMode = (MealViewType)viewModeButton.Tag;
			Show2(viewMode);
			AppSettings2.MealPlannerView2 = (int)viewMode;
		}

		private void Menu_Opened(object e, RoutedEventArgs f)
		{
			// Returns early while the current view is not loaded, leaving the menu as it was built
			// last time.
			var listbox = CurrentControl as FrameworkElement;
			if (listbox != null && !listbox.IsLoaded)
			{
				return;
			}

			string groupItemText = "";
			// The submenu is rebuilt on every opening, so the selection count and label follow the
			// current view and selection.
			AddToGroceryListMenu.Items.Clear();
			switch (SelectedKey)
			{
				case MealViewType.Day:
					groupItemText = Strings.ChooseDayIngredientsMenu;
					break;
				case MealViewType.Week:
					groupItemText = Strings.ChooseWeekIngredientsMenu;
					break;
				case MealViewType.Month:
					groupItemText = Strings.ChooseMonthIngredientsMenu;
					break;
			}

			// This item and the selection item below call ChooseIngredients_Clicked, which casts
			// the clicked item's Tag to bool: true picks all meals in the view, false only the
			// selected ones.
			ContextMenuExtensions.AddMenuItem(AddToGroceryListMenu, groupItemText, ChooseIngredients_Clicked, true, false, false, true);
			ContextMenuExtensions.AddSeparator(AddToGroceryListMenu);

			var selectedMeals = GetSelectedMeals();
			// With three meals selected the label reads as the localized text followed by " (3)";
			// the last argument is false when none are selected.
			var selectedItemText = string.Format("{0} ({1})", Strings.ChooseSelectedIngredientsMenu, selectedMeals.Count);
			ContextMenuExtensions.AddMenuItem(AddToGroceryListMenu, selectedItemText, ChooseIngredients_Clicked, false, false, false, selectedMeals.Count > 0);
		}

		private void ChooseIngredients_Clicked(object e, RoutedEventArgs f)
		{
			var isGroup = (bool)((RadMenuItem)e).Tag;
			List<Meal> meals = isGroup ? GetAllMeals() : GetSelectedMeals();
			new ChooseIngredientsDialog
			{
				Meals = meals,
				Owner = Window.GetWindow(this),
			}.ShowDialog();
		}

		private void PrintMenu_Clicked(object e, RoutedEventArgs f)
		{
			Print();
		}

		private void EmailMeal_Clicked(object e, RoutedEventArgs f)
		{
			var meals = GetAllMeals();
			// The subject joins the localized prefix with the date range covered by the current
			// view's meals.
			var subject = Strings.EmailMealsSubject + ":" + Meal.FormatDateRange(meals) + "...";
			var body = RecipeExporter.RenderMealPlan(meals, false);

			MailSender.Send(subject, body, null);
		}

		public bool CanPrint => true;
		public void Print()
		{
			var html = RecipeExporter.RenderMealPlan(GetAllMeals(), false);
			PrintService.Instance.ShowHtmlAsync(html);
		}
		#endregion

		#region Methods
		
		/// <summary>
		/// Each Refresh method updates the two views other than the one named; GetOrCreateControl
		/// builds a view that has not been shown yet.
		/// </summary>
		public void RefreshWeek(System.DateTime date)
		{
			((Week.MealWeekView)GetOrCreateControl(MealViewType.Week)).ShowWeek(date);
			((Month.MealMonthView)GetOrCreateControl(MealViewType.Month)).MonthLoaded(date);
		}

		public void RefreshDay(System.DateTime date)
		{
			((Day.MealDayView)GetOrCreateControl(MealViewType.Day)).SetDate(date);
			((Month.MealMonthView)GetOrCreateControl(MealViewType.Month)).MonthLoaded(date);
		}

		public void RefreshMonth(System.DateTime date)
		{
			((Day.MealDayView)GetOrCreateControl(MealViewType.Day)).SetDate(date);
			((Week.MealWeekView)GetOrCreateControl(MealViewType.Week)).ShowWeek(date);
		}

		private void AddMeal(MealKind kind)
		{
			// BeginInvoke queues the dialog so its modal loop starts after the current click
			// handler has returned.
			Dispatcher.BeginInvoke(new System.Action(() =>
			{
				new EditMealDialog(kind)
				{
					Owner = Window.GetWindow(this)
				}.ShowDialog();
			}));
		}

		/// <summary>
		/// Values other than Day, Week and Month produce no control.
		/// </summary>
		protected override System.Windows.UIElement CreateControl(MealViewType section)
		{
			switch (section)
			{
				case MealViewType.Day:
					return new Day.MealDayView(this);
				case MealViewType.Week:
					return new Week.MealWeekView(this);
				case MealViewType.Month:
					return new Month.MealMonthView(this);
			}

			return null;
		}

		private List<Meal> GetAllMeals()
		{
			// Both meal lookups delegate to whichever view is shown, cast to IMealPlanView.
			var mealControl = (CurrentControl as IMealPlanView);
			return mealControl.GetAllMeals();
		}

		private List<Meal> GetSelectedMeals()
		{
			var mealControl = (CurrentControl as IMealPlanView);
			return mealControl.GetSelectedMeals();
		}
		#endregion
	}
}
