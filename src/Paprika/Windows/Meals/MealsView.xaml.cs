using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Paprika.Recipe;
using Paprika.Shared.Models;
using Paprika.Sync;
using Paprika.Utilities;
using Paprika.Windows.Data;
using Paprika.Windows.Groceries;
using Telerik.Windows;
using Telerik.Windows.Controls;
using Strings = Paprika.Localization.Strings;

namespace Paprika.Windows.Meals
{
	/// <summary>
	/// Interaction logic for Meals.xaml
	/// </summary>
	public partial class MealsView : global::Recipes.KeyedPanelSwitcher<MealViewType>, global::Recipes.IPrintable
	{
		public MealsView() : base()
		{
			InitializeComponent();
		}

		#region Events
		protected override void ControlLoaded(object sender, RoutedEventArgs e)
		{
			base.ControlLoaded(sender, e);

			SubsectionPanel = Grid;
			// The saved mode is cast straight to the enum and also indexes the radio buttons
			// below, so it must match a button's position.
			var viewMode = (MealViewType)Settings.LastMealViewMode;
			SwitchSubsection(viewMode);

			((RadRadioButton)ViewModeRadioButtons.ChildrenOfType<RadRadioButton>().ToList()[
				(int)viewMode]).IsChecked = true;
		}

		private void AddRecipes_Clicked(object e, RoutedEventArgs f)
		{
			AddMeal(Paprika.Shared.Models.Meal.Kind.Recipe);
		}

		private void AddNote_Clicked(object e, RoutedEventArgs f)
		{
			AddMeal(Paprika.Shared.Models.Meal.Kind.Note);
		}

		private void AddMenu_Clicked(object e, RoutedEventArgs f)
		{
			AddMeal(Paprika.Shared.Models.Meal.Kind.Menu);
		}

		private void ViewMode_Click(object e, RoutedEventArgs f)
		{
			var viewModeButton = (RadRadioButton)e;
			var viewMode = (MealViewType)viewModeButton.Tag;
			SwitchSubsection(viewMode);
			Settings.LastMealViewMode = (int)viewMode;
		}

		private void Menu_Opened(object e, RoutedEventArgs f)
		{
			// A view that has not loaded yet would have no meals to count, so the menu is left as
			// it was.
			var listbox = CurrentView as FrameworkElement;
			if (listbox != null && !listbox.IsLoaded)
			{
				return;
			}

			string groupItemText = "";
			// The items are rebuilt on every opening so the selected count and its enabled state
			// stay current.
			AddToGroceryListMenu.Items.Clear();
			switch (CurrentMode)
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

			// Tag true marks the whole day, week or month entry; ChooseIngredients_Clicked reads
			// the tag to pick all meals or only the selected ones.
			Controls.AddItem(AddToGroceryListMenu, groupItemText, ChooseIngredients_Clicked, true, false, false, true);
			Controls.AddSpaceSeparator(AddToGroceryListMenu);

			var selectedMeals = GetSelectedMeals();
			var selectedItemText = string.Format("{0} ({1})", Strings.ChooseSelectedIngredientsMenu, selectedMeals.Count);
			// Tag false, enabled only when at least one meal is selected.
			Controls.AddItem(AddToGroceryListMenu, selectedItemText, ChooseIngredients_Clicked, false, false, false, selectedMeals.Count > 0);
		}

		private void ChooseIngredients_Clicked(object e, RoutedEventArgs f)
		{
			var isGroup = (bool)((RadMenuItem)e).Tag;
			List<Paprika.Shared.Models.Meal> meals = isGroup ? GetAllMeals() : GetSelectedMeals();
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
			// The subject lists the meals then always ends with an ellipsis.
			var subject = Strings.EmailMealsSubject + ":" + Paprika.Shared.Models.Meal.ListToString(meals) + "...";
			var body = Shared.Controls.RecipeBodyControl.ToString(meals, false);

			Emailer.Send(subject, body, null);
		}

		public bool CanPrint => true;
		public void Print()
		{
			var html = Shared.Controls.RecipeBodyControl.ToString(GetAllMeals(), false);
			DevicePrinter.Instance.Print(html);
		}
		#endregion

		#region Methods
		
		/// <summary>
		/// Keeps the other two views on the date the week view moved to; each Refresh method skips
		/// the view that called it.
		/// </summary>
		public void RefreshWeek(System.DateTime date)
		{
			((Week.MealWeekView)GetView(MealViewType.Week)).ShowWeek(date);
			((Month.MealMonthView)GetView(MealViewType.Month)).SetMonthContaining(date);
		}

		public void RefreshDay(System.DateTime date)
		{
			((Day.MealDayView)GetView(MealViewType.Day)).SetDay(date);
			((Month.MealMonthView)GetView(MealViewType.Month)).SetMonthContaining(date);
		}

		public void RefreshMonth(System.DateTime date)
		{
			((Day.MealDayView)GetView(MealViewType.Day)).SetDay(date);
			((Week.MealWeekView)GetView(MealViewType.Week)).ShowWeek(date);
		}

		private void AddMeal(Paprika.Shared.Models.Meal.Kind kind)
		{
			// Queued on the dispatcher so the modal dialog opens after the current click finishes.
			Dispatcher.BeginInvoke(new System.Action(() =>
			{
				new EditMealDialog(kind)
				{
					Owner = Window.GetWindow(this)
				}.ShowDialog();
			}));
		}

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

			// Any other section has no control.
			return null;
		}

		private List<Paprika.Shared.Models.Meal> GetAllMeals()
		{
			var mealControl = (CurrentView as IMealControl);
			return mealControl.GetAllMeals();
		}

		private List<Paprika.Shared.Models.Meal> GetSelectedMeals()
		{
			var mealControl = (CurrentView as IMealControl);
			return mealControl.GetSelectedMeals();
		}
		#endregion
	}
}
