/*
 * Add-or-edit dialog for one planned meal of a fixed kind: a recipe, a free-text note, or a whole
 * menu spread over several days. The caller sets Meal to edit an entry, or may preset Recipe and
 * Date for a new one, before the window loads. Loading shows only the input for that kind and
 * preselects a meal type. Save writes each resulting meal to the session store, marks the type as
 * used, and publishes an assignment message per meal.
 */
#region

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Paprika.Windows.Base;
using Recipes;
using Meal = Recipes.MealPlanEntry;
using MealKind = Paprika.Shared.Models.Meal.MType;
using MealType = Recipes.ApiResponse;
using MenuControl = Recipes.MealPlan;
using Recipe = Recipes.Recipe4;
using Strings = Paprika.Localization.Strings;

#endregion

namespace Paprika.Windows.Meals {
	public partial class EditMealDialog {
		#region Properties

		public Meal Meal { get; set; }
		public DateTime? Date { get; set; }
		public MealKind Type { get; set; }
		public Recipe Recipe { get; set; }
		public MenuControl Menu { get; set; }

		#endregion

		#region Fields

		private List<MealType> mealTypes;

		#endregion

		public EditMealDialog(MealKind type) {
			InitializeComponent();
			Type = type;
		}

		protected override void WindowLoaded(object sender, RoutedEventArgs e) {
			base.WindowLoaded(sender, e);

			Title = Meal == null ? Strings.AddMeal : Strings.EditMeal;

			switch (Type) {
				case MealKind.Recipe:
					FirstFieldLabel.Text = Strings.Recipe;
					break;
				case MealKind.Note:
					FirstFieldLabel.Text = Strings.Note;
					break;
				case MealKind.Menu:
					FirstFieldLabel.Text = Strings.Menu;
					break;
			}

			RecipeButton.Visibility = Type == MealKind.Recipe ? Visibility.Visible : Visibility.Collapsed;
			NoteText.Visibility = Type == MealKind.Note ? Visibility.Visible : Visibility.Collapsed;
			MenuButton.Visibility = Type == MealKind.Menu ? Visibility.Visible : Visibility.Collapsed;

			// A non-null Meal means edit mode, and its own date, note text and recipe take
			// precedence over any preset values.
			if (Meal != null) {
				Calendar.SelectedDate = Meal.Date;
				if (Type == MealKind.Note) {
					NoteText.Text = Meal.Name;
				}
				if (Meal.RecipeUid != null) {
					Recipe = Stores.MealGroupService.GetRecipeByUid(Meal.RecipeUid);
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

			// Edited meals keep their type, and new ones start on the registry's default category,
			// if there is one.
			var selectedTypeId = Meal?.TypeUid ?? CategoryRegistry.Instance.GetDefaultCategory()?.Uid;

			mealTypes = Stores.Devices.FetchAll();

			TypeComboBox.ItemsSource = mealTypes;
			// FindIndex returns -1 when no loaded type matches, which leaves the combo without a
			// selection, and Save then refuses unless the kind is a menu without untyped entries.
			TypeComboBox.SelectedIndex = mealTypes.FindIndex(mealType => mealType.Uid == selectedTypeId);

			switch (Type) {
				case MealKind.Recipe:
					SaveButton.IsEnabled = Recipe != null;
					return;
				case MealKind.Menu:
					SaveButton.IsEnabled = Menu != null;
					// The type choice matters only for a menu that reports untyped entries, so the
					// combo is enabled just for those.
					TypeComboBox.IsEnabled = Menu != null && Menu.HasUntypedEntries;
					return;
			}

			if (Type == MealKind.Note) {
				NoteText.Focus();
			}
		}

		private void RecipeButtonClick(object sender, RoutedEventArgs e) {
			var recipesDialog = new ChooseRecipeDialog {Owner = this};

			// Only a confirmed dialog changes the recipe; a confirmed dialog with nothing selected
			// clears it and disables Save.
			if (recipesDialog.ShowDialog() == true) {
				Recipe = recipesDialog.Recipe;
				SaveButton.IsEnabled = Recipe != null;

				RecipeButton.Content = Recipe?.DisplayName ?? Strings.ChooseRecipe;
			}
		}

		private void ChooseMenuButtonClick(object sender, RoutedEventArgs e) {
			var dialog = new ChooseMealMenuDialog {Owner = this};

			dialog.MenuSelected += DialogOpenMenu;
			dialog.ShowDialog();
		}

		private void SaveButtonClick(object sender, RoutedEventArgs e) {
			// Takes the loaded type at the combo's selection; with no selection the dialog stays
			// open unless a menu needs no chosen type.
			var selectedMealType = TypeComboBox.SelectedIndex >= 0 ? mealTypes[TypeComboBox.SelectedIndex] : null;
			if (selectedMealType == null && (Type != MealKind.Menu || Menu.HasUntypedEntries)) {
				return;
			}

			var date = Calendar.SelectedDate ?? DateTime.Today;
			var name = NoteText.Text;

			if (Type == MealKind.Recipe || Type == MealKind.Note) {
				var meal = Meal;
				// Existing meals are published as Custom and new ones as Shopping, the same
				// mapping EditMealTypeDialog uses for types.
				var actionType = ListKind.Custom;

				if (meal == null) {
					meal = new Meal();
					actionType = ListKind.Shopping;
				}

				meal.Name = Type == MealKind.Note ? name : Recipe.DisplayName;
				meal.Date = date;
				meal.RecipeUid = Type == MealKind.Recipe ? Recipe?.Uid : null;
				meal.TypeUid = selectedMealType.Uid;
				// Takes the next order value for that day from the session store.
				meal.OrderFlag = Stores.Sessions.NextId(date);
				Stores.Devices.Touch(selectedMealType);

				Stores.Sessions.Save(meal, true);

				MessageBus.Instance.Publish(new ItemAssignment(meal, actionType, true), typeof(Meal));
			} else if (Type == MealKind.Menu) {
				// Loads the menu's entries by its uid; an empty menu shows an error and keeps the
				// dialog open.
				var menuItems = Stores.Images.FindByPath(Menu.Uid).ToList();

				if (menuItems.Count == 0) {
					ShowError(Strings.MenuIsEmpty, null);
					return;
				}

				var start = date;

				foreach (var menuItem in menuItems) {
					// An entry's own resolved category wins, and the dialog's chosen type is only
					// the fallback.
					var newMealType = CategoryRegistry.Instance.ResolveCategory(menuItem) ?? selectedMealType;

					// Day counts from one, starting at the chosen date: with a start on a Monday,
					// Day 1 lands on Monday and Day 3 on Wednesday.
					var meal = new Meal {
						Name = menuItem.Name,
						Date = start.AddDays(menuItem.Day - 1),
						RecipeUid = menuItem.RecipeUid,
						TypeUid = newMealType.Uid,
						OrderFlag = Stores.Sessions.NextId(start.AddDays(menuItem.Day - 1)),
					};

					if (Menu.HasUntypedEntries) {
						Stores.Devices.Touch(selectedMealType);
					}

					Stores.Sessions.Save(meal);

					MessageBus.Instance.Publish(new ItemAssignment(meal, ListKind.Shopping, true), typeof(Meal));
				}
			}

			DialogResult = true;
		}

		private void CancelButtonClick(object sender, RoutedEventArgs e) {
			DialogResult = false;
		}

		/// <summary>
		/// Detaching first means each menu dialog delivers at most one selection; a null menu
		/// resets the button text and disables Save.
		/// </summary>
		private void DialogOpenMenu(object sender, MenuControl e) {
			(sender as ChooseMealMenuDialog).MenuSelected -= DialogOpenMenu;

			Menu = e;
			SaveButton.IsEnabled = Menu != null;
			MenuButton.Content = Menu != null ? Menu.Name : Strings.ChooseMenu;
			TypeComboBox.IsEnabled = Menu != null && Menu.HasUntypedEntries;
		}
	}
}
