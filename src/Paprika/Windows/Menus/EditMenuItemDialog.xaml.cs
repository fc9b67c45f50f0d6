/*
 * Dialog that adds or edits one menu entry, either a recipe or a note, placed on a day and a meal
 * type. The constructor fixes the entry kind, and the caller sets Menu and, when editing, Item
 * before the window loads. WindowLoaded builds the day list from Menu.Days, fills the fields from
 * an existing Item and loads the meal types. ChooseRecipeClick updates Recipe and whether saving
 * is allowed. SaveClick writes the fields into the item, stores it, publishes an ItemAssignment
 * and closes the dialog with a true result.
 */
namespace Paprika.Windows.Menus
{
	using System.Collections.Generic;
	using System.Linq;
	using System.Windows;
	using Base;
	using Meals;
	using global::Recipes;
	using Menu = global::Recipes.MealPlan;
	using MenuItem = global::Recipes.MealPlanEntry2;
	using MenuItemKind = Shared.Models.MenuItem.MType;
	using MealType = global::Recipes.ApiResponse;
	using Recipe = global::Recipes.Recipe4;
	using Strings = Paprika.Localization.Strings;

	public partial class EditMenuItemDialog : BaseWindow
	{
		private Menu menu;
		private MenuItem theItem;
		private MenuItemKind itemType;
		private Recipe theRecipe;
		private List<MealType> mealTypes;

		public Menu Menu
		{
			get
			{
				return menu;
			}
			set
			{
				menu = value;
			}
		}

		public MenuItem Item
		{
			get
			{
				return theItem;
			}
			set
			{
				theItem = value;
			}
		}

		public MenuItemKind TheItemType
		{
			get
			{
				return itemType;
			}
			set
			{
				itemType = value;
			}
		}

		public Recipe Recipe
		{
			get
			{
				return theRecipe;
			}
			set
			{
				theRecipe = value;
			}
		}

		public EditMenuItemDialog(MenuItemKind type)
		{
			InitializeComponent();
			TheItemType = type;
		}

		protected override void WindowLoaded(object sender, RoutedEventArgs e)
		{
			base.WindowLoaded(sender, e);

			this.Title = Item == null ? Strings.AddItem : Strings.EditItem;

			switch (TheItemType)
			{
				case MenuItemKind.Recipe:
					FirstFieldLabel.Text = Strings.Recipe;
					break;
				case MenuItemKind.Note:
					FirstFieldLabel.Text = Strings.Note;
					break;
			}

			RecipeButton.Visibility = TheItemType == MenuItemKind.Recipe ? Visibility.Visible : Visibility.Collapsed;
			NoteText.Visibility = TheItemType == MenuItemKind.Note ? Visibility.Visible : Visibility.Collapsed;

			// With no Menu the list falls back to a single day.
			var days = this.Menu?.Days ?? 1;
			// Days of 7 gives 1..7 as longs, so index i stands for day i + 1.
			var daysList = Enumerable.Range(1, (int)days).Select(v => (long)v).ToList();

			this.DayComboBox.ItemsSource = daysList;
			this.DayComboBox.SelectedIndex = 0;

			if (this.Item != null)
			{
				if (this.TheItemType == MenuItemKind.Note)
				{
					NoteText.Text = this.Item.Name;
				}

				if (this.Item.RecipeUid != null)
				{
					this.Recipe = Stores.MealGroupService.GetRecipeByUid(this.Item.RecipeUid);
					RecipeButton.Content = this.Recipe?.DisplayName;
				}

				// Converts the 1-based day to an index, for example day 3 selects index 2.
				DayComboBox.SelectedIndex = (int)this.Item.Day - 1;
			}

			// Uses the existing item's type, or the default category's Uid for a new item.
			var currentMealTypeUId = this.Item?.TypeUid ?? CategoryRegistry.Instance.GetDefaultCategory()?.Uid;

			mealTypes = Stores.Devices.FetchAll();
			this.TypeComboBox.ItemsSource = mealTypes;
			// If no meal type matches, FindIndex returns -1, nothing is selected, and SaveClick
			// then returns without saving.
			this.TypeComboBox.SelectedIndex = mealTypes.FindIndex(mt => mt.Uid == currentMealTypeUId);

			if (this.itemType == MenuItemKind.Recipe)
			{
				// A recipe entry cannot be saved until a recipe is known, whether loaded from the
				// item or chosen later.
				this.SaveButton.IsEnabled = this.Recipe != null;
			}

			if (this.TheItemType == MenuItemKind.Note)
			{
				this.NoteText.Focus();
			}
		}

		private void ChooseRecipeClick(object sender, RoutedEventArgs e)
		{
			var dialog = new ChooseRecipeDialog();
			dialog.Owner = this;

			if (dialog.ShowDialog() == true)
			{
				this.Recipe = dialog.Recipe;
				this.SaveButton.IsEnabled = this.Recipe != null;

				RecipeButton.Content = this.Recipe != null ? this.Recipe.DisplayName : Strings.ChooseRecipe;
			}
		}

		private void SaveClick(object sender, RoutedEventArgs e)
		{
			// Nothing is saved until a meal type is selected.
			if (TypeComboBox.SelectedIndex < 0)
			{
				return;
			}

			var mealType = mealTypes[TypeComboBox.SelectedIndex];
			var note = NoteText.Text;

			var item = this.Item;
			// An edited item is published with ListKind.Custom and a new one with
			// ListKind.Shopping.
			var settableAction = ListKind.Custom ;

			if (item == null)
			{
				item = new MenuItem();
				// Adding requires Menu to be set, because its Uid is copied into the new item.
				item.MenuUid = Menu.Uid;

				settableAction = ListKind.Shopping;
			}

			// For recipe entries Recipe is non-null here, since Save is enabled only once a recipe
			// exists.
			item.Name = this.TheItemType == MenuItemKind.Note ? note : this.Recipe.DisplayName;
			item.RecipeUid = this.TheItemType == MenuItemKind.Recipe ? Recipe?.Uid : null;
			item.TypeUid = mealType.Uid;
			// Turns the selected index back into a 1-based day.
			item.Day = DayComboBox.SelectedIndex + 1;

			Stores.Devices.Touch(mealType);
			Stores.Images.Save(item, true);

			var messenger = MessageBus.Instance;
			messenger.Publish(new ItemAssignment(item, settableAction, true), typeof(MenuItem));

			// Setting DialogResult closes the window and makes ShowDialog return true to the
			// caller.
			this.DialogResult = true;
		}

		private void CancelClick(object sender, RoutedEventArgs e)
		{
			this.DialogResult = false;
		}
	}
}
