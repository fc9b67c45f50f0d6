namespace Paprika.Windows.Menus
{
	using System.Collections.Generic;
	using System.Linq;
	using System.Windows;
	using Base;
	using Meals;
	using Shared.Logic;
	using Shared.Models;
	using MenuItem = Shared.Models.MenuItem;
	using Recipe = Shared.Models.Recipe;
	using Strings = Paprika.Localization.Strings;

	public partial class EditMenuItemDialog : BaseWindow
	{
		private Menu menu;
		private MenuItem theItem;
		private MenuItem.ItemType itemType;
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

		public MenuItem.ItemType TheItemType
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

		public EditMenuItemDialog(MenuItem.ItemType type)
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
				case MenuItem.ItemType.Recipe:
					FirstFieldLabel.Text = Strings.Recipe;
					break;
				case MenuItem.ItemType.Note:
					FirstFieldLabel.Text = Strings.Note;
					break;
			}

			RecipeButton.Visibility = TheItemType == MenuItem.ItemType.Recipe ? Visibility.Visible : Visibility.Collapsed;
			NoteText.Visibility = TheItemType == MenuItem.ItemType.Note ? Visibility.Visible : Visibility.Collapsed;

			// With no menu the day list still holds one day, so day 1 is always selectable.
			var days = this.Menu?.Days ?? 1;
			var daysList = Enumerable.Range(1, (int)days).Select(v => (long)v).ToList();

			this.DayComboBox.ItemsSource = daysList;
			this.DayComboBox.SelectedIndex = 0;

			if (this.Item != null)
			{
				if (this.TheItemType == MenuItem.ItemType.Note)
				{
					NoteText.Text = this.Item.Name;
				}

				if (this.Item.RecipeUID != null)
				{
					this.Recipe = Paprika.RecipeManager.Recipes.GetRecipeWithUID(this.Item.RecipeUID);
					RecipeButton.Content = this.Recipe?.DisplayName;
				}

				// Item.Day is one-based while the combo index is zero-based; day 3 selects index
				// 2.
				DayComboBox.SelectedIndex = (int)this.Item.Day - 1;
			}

			// An existing item keeps its own meal type; a new item starts on the user's default,
			// and if neither matches a loaded type FindIndex gives -1 and nothing is selected.
			var currentMealTypeUId = this.Item?.MealTypeUID ?? PaprikaApp.CurrentUser.GetDefaultMealType()?.UID;

			mealTypes = Paprika.RecipeManager.MealTypes.GetAllMealTypes();
			this.TypeComboBox.ItemsSource = mealTypes;
			this.TypeComboBox.SelectedIndex = mealTypes.FindIndex(mt => mt.UID == currentMealTypeUId);

			// A recipe item cannot be saved until a recipe is known, either loaded from the item
			// or chosen in the picker.
			if (this.itemType == MenuItem.ItemType.Recipe)
			{
				this.SaveButton.IsEnabled = this.Recipe != null;
			}

			if (this.TheItemType == MenuItem.ItemType.Note)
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
			// Assumes a meal type is selected; an index of -1 here throws.
			var mealType = mealTypes[TypeComboBox.SelectedIndex];
			var note = NoteText.Text;

			var item = this.Item;
			var settableAction = EventType.Update ;

			if (item == null)
			{
				item = new MenuItem();
				item.MenuUID = Menu.UID;
				// A new item inherits the trash state of its menu so it is not shown outside a
				// trashed menu.
				item.IsInTrash = Paprika.RecipeManager.MenuItems.IsUidInTrash(Menu.UID);

				settableAction = EventType.Add;
			}

			// For recipe items the name is the recipe's display name, which relies on Save being
			// enabled only once Recipe is set.
			item.Name = this.TheItemType == MenuItem.ItemType.Note ? note : this.Recipe.DisplayName;
			// Note items never keep a recipe link, even when editing an item that had one.
			item.RecipeUID = this.TheItemType == MenuItem.ItemType.Recipe ? Recipe?.UID : null;
			item.MealTypeUID = mealType.UID;
			item.Day = DayComboBox.SelectedIndex + 1;

			// The meal type's last-used time is updated before the item is saved and the change is
			// announced.
			Paprika.RecipeManager.MealTypes.UpdatedLastUsed(mealType);
			Paprika.RecipeManager.MenuItems.Save(item, true);

			var messenger = MessageManager.Messenger;
			// Listeners learn whether this was an add or an update through settableAction.
			messenger.Send(new RecordedSettableMessage(item, settableAction, true), typeof(MenuItem));

			this.DialogResult = true;
		}

		private void CancelClick(object sender, RoutedEventArgs e)
		{
			this.DialogResult = false;
		}
	}
}
