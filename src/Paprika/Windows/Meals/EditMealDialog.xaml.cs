#region

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Paprika.Shared;
using Paprika.Shared.Models;
using Paprika.Utility;
using Paprika.Windows.Base;
using Paprika.Windows.Helper;
using Strings = Paprika.Localization.Strings;

#endregion

namespace Paprika.Windows.Meals {
	public partial class EditMealDialog {
		#region Properties

		public Meal Meal { get; set; }
		public DateTime? Date { get; set; }
		public Meal.Type Type { get; set; }
		public Recipe Recipe { get; set; }
		public MenuControl Menu { get; set; }

		#endregion

		#region Fields

		private List<MealType> mealTypes;

		#endregion

		public EditMealDialog(Meal.Type type) {
			InitializeComponent();
			Type = type;
		}

		protected override void WindowLoaded(object sender, RoutedEventArgs e) {
			base.WindowLoaded(sender, e);

			Title = Meal == null ? Strings.AddMeal : Strings.EditMeal;

			switch (Type) {
				case Meal.Type.Recipe:
					FirstFieldLabel.Text = Strings.Recipe;
					break;
				case Meal.Type.Note:
					FirstFieldLabel.Text = Strings.Note;
					break;
				case Meal.Type.Menu:
					FirstFieldLabel.Text = Strings.Menu;
					break;
			}

			RecipeButton.Visibility = Type == Meal.Type.Recipe ? Visibility.Visible : Visibility.Collapsed;
			NoteText.Visibility = Type == Meal.Type.Note ? Visibility.Visible : Visibility.Collapsed;
			MenuButton.Visibility = Type == Meal.Type.Menu ? Visibility.Visible : Visibility.Collapsed;

			if (Meal != null) {
				Calendar.SelectedDate = Meal.Date;
				if (Type == Meal.Type.Note) {
					NoteText.Text = Meal.Name;
				}
				if (Meal.RecipeId != null) {
					Recipe = Database.Recipes.ById(Meal.RecipeId);
					RecipeButton.Content = Recipe?.DisplayName;
				}
			} else {
				if (Recipe != null) {
					RecipeButton.Content = Recipe.DisplayName;
				}

				if (Date != null) {
					Calendar.SelectedDate = Date;
				}
			}

			// An existing meal keeps its own type; a new meal defaults to the last used type, and
			// stays null when none is stored.
			var selectedTypeId = Meal?.TypeId ?? SettingsManager.Settings.GetLastMealType()?.Id;

			mealTypes = Database.MealTypes.All().ToList();

			TypeComboBox.ItemsSource = mealTypes;
			// FindIndex returns -1 when no type matches, leaving the combo box without a
			// selection.
			TypeComboBox.SelectedIndex = mealTypes.FindIndex(mealType => mealType.Id == selectedTypeId);

			// The early returns mean only the Note type reaches the focus call below.
			switch (Type) {
				case Meal.Type.Recipe:
					SaveButton.IsEnabled = Recipe != null;
					return;
				case Meal.Type.Menu:
					SaveButton.IsEnabled = Menu != null;
					TypeComboBox.IsEnabled = Menu != null && Menu.UseTypes;
					return;
			}

			if (Type == Meal.Type.Note) {
				NoteText.Focus();
			}
		}

		private void RecipeButtonClick(object sender, RoutedEventArgs e) {
			var recipesDialog = new ChooseRecipeDialog {Owner = this};

			if (recipesDialog.ShowDialog() == true) {
				Recipe = recipesDialog.Recipe;
				SaveButton.IsEnabled = Recipe != null;

				RecipeButton.Content = Recipe?.DisplayName ?? Strings.ChooseRecipe;
			}
		}

		private void ChooseMenuButtonClick(object sender, RoutedEventArgs e) {
			var dialog = new ChooseMealMenuDialog {Owner = this};

			dialog.OpenMenu += DialogOpenMenu;
			dialog.ShowDialog();
		}

		private void SaveButtonClick(object sender, RoutedEventArgs e) {
			// Assumes a type is selected; an index of -1 would throw here.
			var selectedMealType = mealTypes[TypeComboBox.SelectedIndex];

			// No calendar selection saves the meal for today.
			var date = Calendar.SelectedDate ?? DateTime.Today;
			var name = NoteText.Text;

			if (Type == Meal.Type.Recipe || Type == Meal.Type.Note) {
				var meal = Meal;
				var actionType = ActionType.Update;

				if (meal == null) {
					// A new meal gets its date id from the chosen date; an edited meal keeps its
					// stored DateId even if the date changes.
					meal = new Meal {DateId = Database.Meals.GetIdByDate(date)};
					actionType = ActionType.Add;
				}

				// For Recipe meals, Recipe is dereferenced here, so Save must stay disabled while
				// it is null.
				meal.Name = Type == Meal.Type.Note ? name : Recipe.DisplayName;
				meal.Date = date;
				meal.RecipeId = Type == Meal.Type.Recipe ? Recipe?.Id : null;
				meal.TypeId = selectedMealType.Id;
				meal.OrderFlag = SettingsManager.Settings.NextOrderFlag(selectedMealType);
				Database.MealTypes.SetLastUsed(selectedMealType);

				Database.Meals.Save(meal, true);

				MessageManager.Default.Send(new DatabaseMessage(meal, actionType, useDelay: true), typeof(Meal));
			} else if (Type == Meal.Type.Menu) {
				var menuItems = Database.MenuItems.AllByMenuId(Menu.Id).ToList();

				// Refuses an empty menu and keeps the dialog open instead of closing with nothing
				// added.
				if (menuItems.Count == 0) {
					ShowError(Strings.MenuIsEmpty, null);
					return;
				}

				var start = date;

				foreach (var menuItem in menuItems) {
					// A menu item's own mapped type wins; the selected type is only the fallback.
					var newMealType = SettingsManager.Settings.MapMealType(menuItem) ?? selectedMealType;

					var meal = new Meal {
						Name = menuItem.Name,
						Date = start.AddDays(menuItem.Day - 1),
						RecipeId = menuItem.RecipeId,
						DateId = Database.Meals.GetIdByDate(start.AddDays(menuItem.Day - 1)),
						TypeId = newMealType.Id,
						OrderFlag = SettingsManager.Settings.NextOrderFlag(newMealType),
					};

					if (Menu.UseTypes) {
						Database.MealTypes.SetLastUsed(selectedMealType);
					}

					Database.Meals.Save(meal);

					MessageManager.Default.Send(new DatabaseMessage(meal, ActionType.Add, useDelay: true), typeof(Meal));
				}
			}

			DialogResult = true;
		}

		private void CancelButtonClick(object sender, RoutedEventArgs e) {
			DialogResult = false;
		}

		/// <summary>
		/// Unsubscribes at once so the chooser dialog is not kept referenced by this handler.
		/// </summary>
		private void DialogOpenMenu(object sender, MenuControl e) {
			(sender as ChooseMealMenuDialog).OpenMenu -= DialogOpenMenu;

			Menu = e;
			SaveButton.IsEnabled = Menu != null;
			MenuButton.Content = Menu != null ? Menu.Name : Strings.ChooseMenu;
			TypeComboBox.IsEnabled = Menu != null && Menu.UseTypes;
		}
	}
}
