/*
 * Shows one MealPlan from MenuViewModel in a display pane and an edit pane. It lets the user save
 * the menu's name, notes and day count, add recipe or note entries, change the meal type or day of
 * entries, delete, print, share, or send ingredients to the grocery dialog. On load it creates the
 * context menu and the drag-drop handler and then calls Fetch; ViewModelLoaded then hands the
 * collection, items and menu to that handler. Most entry actions work on the list box's selected
 * MealSlotItem rows, while Edit and Open Recipe use the row that was right-clicked. Each change is
 * saved to a store and published on MessageBus, and Grid_Update keeps the empty view and buttons
 * in step with whether a menu is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

using Telerik.Windows;
using Telerik.Windows.Controls;

using Recipes;
using MenuViewModel = Paprika.Menus.MenuViewModel;
using Menu = Recipes.MealPlan;
using MenuItem = Recipes.MealPlanEntry2;
using MenuItemKind = Paprika.Shared.Models.MenuItem.MType;
using MealType = Recipes.ApiResponse;
using TagTouchSelector = Recipes.MealListDragDropHandler;
using Paprika.Windows.Base;
using Paprika.Windows.Groceries;
using Strings = Paprika.Localization.Strings;

namespace Paprika.Windows.Menus
{
    /// <summary>
    /// Interaction logic for MenuView.xaml
    /// </summary>
    public partial class MenuView : BaseControl<MenuViewModel>, global::Recipes.IPrintable
    {
        #region Variables

        /// <summary>
        /// Raised only after saving a menu that did not exist before, carrying that new menu;
        /// MenusSplitView routes it to MenusView.SetSelectedMenu.
        /// </summary>
        public event EventHandler<Menu> MenuChanged;

        TagTouchSelector _tagTouchSelector;
        /// <summary>
        /// Its items are cleared and rebuilt on every open, so it always reflects the current
        /// selection and clicked row.
        /// </summary>
        RadContextMenu _contextMenu;

        #endregion

        #region Initialization

        public MenuView()
        {
            InitializeComponent();
        }

        protected override void ControlLoaded(object sender, RoutedEventArgs e)
        {
            base.ControlLoaded(sender, e);

            _contextMenu = new RadContextMenu();
            _contextMenu.Opened += ContextMenu_Show;
            RadContextMenu.SetContextMenu(ListBox, _contextMenu);

            MenuEmptyView.Title = Strings.NoMenuSelected;
            MenuEmptyView.Description = Strings.NoMenuSelectedDescription;

            // Created before Fetch; ViewModelLoaded assigns its collection, selector and menu, so it
            // must exist before the view model finishes loading. It is created once and reused on
            // later loads, so its drop handlers are not registered on the list box again.
            _tagTouchSelector ??= new TagTouchSelector(ListBox);

            // Grid_Update runs right after Fetch and uses whatever Menu the view model holds at
            // that point, disabling Add and Actions when it is null.
            Fetch();

            Grid_Update();
        }

        protected override void ViewModelLoaded()
        {
            base.ViewModelLoaded();

            // This runs on every load, so the reused handler always works with the current
            // collection, items and menu.
            _tagTouchSelector.Collection = ViewModel.Collection;
            _tagTouchSelector.ListModel = ViewModel.Items;

            _tagTouchSelector.Plan = ViewModel.Menu;
        }
        
        #endregion

        #region Events

        /// <summary>
        /// Saves the edit pane into the current menu, or into a new one when none is set. A new
        /// menu gets its OrderFlag from Stores.Reminders.NextId() and the change kind
        /// ListKind.Shopping, while an existing menu keeps ListKind.Custom. MenuChanged is raised
        /// only for a new menu, after Fetch, so the parent list can select it.
        /// </summary>
        private void SaveButton_Click(object e, RoutedEventArgs f)
        {
            var changeType = ListKind.Custom;
            var menu = ViewModel.Menu;

            if (menu == null)
            {
                menu = new Menu() { OrderFlag = Stores.Reminders.NextId() };
                changeType = ListKind.Shopping;
            }

            menu.Name = NameTextBox.Text;
            menu.Notes = NotesTextBox.Text;
            // A stepper with no value stores 1 day.
            menu.Days = (long?)DaysStepper.Value ?? 1;
            Stores.Reminders.Save(menu, true);

            MessageBus.Instance.Publish(new ItemAssignment(menu, changeType), typeof(Menu));

            // Goes back to the display pane, which also runs Grid_Update.
            DisplayMenu_Show();

            Fetch();

            if (changeType == ListKind.Shopping)
            {
                MenuChanged?.Invoke(this, menu);
            }
        }

        private void CancelButton_Click(object e, RoutedEventArgs f)
        {
            DisplayMenu_Show();
        }

        private void EditButton_Click(object e, RoutedEventArgs f)
        {
            EditMenu_Show();
        }

        private void AddButton_Click(object e, RoutedEventArgs f)
        {
            AddItem(MenuItemKind.Recipe);
        }

        private void NewNoteButton_Click(object e, RoutedEventArgs f)
        {
            AddItem(MenuItemKind.Note);
        }

        /// <summary>
        /// Rebuilds the grocery submenu each time the dropdown opens. It adds an all-items entry
        /// tagged true, a separator, and then an entry tagged false whose label shows the selected
        /// count. That last entry is enabled only when at least one entry is selected; for example,
        /// with 2 rows selected the label formats AddXItemsToGroceryList with 2.
        /// </summary>
        private void ActionsButton_DropDownOpened(object e, RoutedEventArgs f)
        {
            var menuText = "";
            var menu = AddToGroceryListMenu.Items;

            // Clearing first keeps entries from piling up across openings.
            menu.Clear();
            ContextMenuExtensions.AddMenuItem(AddToGroceryListMenu, Strings.AddAllItemsToGroceryList, new RadRoutedEventHandler(AddIngredients_Click), true, false, false, true);
            ContextMenuExtensions.AddSeparator(AddToGroceryListMenu);

            var selectedItems = GetSelectedItems();
            menuText = string.Format(Strings.AddFormat2, Strings.AddXItemsToGroceryList, selectedItems.Count);
            ContextMenuExtensions.AddMenuItem(AddToGroceryListMenu, menuText, new RadRoutedEventHandler(AddIngredients_Click), false, false, false, (selectedItems.Count > 0));
        }

        private void AddIngredients_Click(object e, RoutedEventArgs f)
        {
            var myMenuItem = (RadMenuItem)e;
            // A true tag means every entry in the collection; a false tag means only the current
            // selection.
            var allItems = (bool)myMenuItem.Tag ? GetAllItems() : GetSelectedItems();

            var dlg = new ChooseIngredientsDialog() { MenuItems = allItems, Owner = Window.GetWindow(this) };
            dlg.ShowDialog();
        }

        private void PrintButton_Click(object e, RoutedEventArgs f)
        {
            Print();
        }

        private void ShareButton_Click(object e, RoutedEventArgs f)
        {
            // Share the menu
            var title = ViewModel.Menu.Name;
            // Uses the same rendering as Print and sends it through MailSender with the menu name
            // as the title. ViewModel.Menu must be set, because its Name is read without a null
            // check.
            var message = RecipeExporter.RenderInstructionSteps(ViewModel.Menu, ViewModel.Collection.Groups, false);
            MailSender.Send(title, message, null);
        }

        /// <summary>
        /// Rebuilds the context menu each time it opens, and adds nothing when no entries are
        /// selected. Delete, Meal Type and Day act on the whole selection. The check marks follow
        /// the right-clicked row: its meal type, None when its TypeUid is null, and its day.
        /// </summary>
        private void ContextMenu_Show(object e, RoutedEventArgs f)
        {
            var menu = _contextMenu;
            ContextMenuExtensions.ClearItems(menu);

            MenuItem gotTopItem = GetTopItem();

            System.Collections.Generic.List<MenuItem> items = GetSelectedItems();
            // Edit and Open Recipe need exactly one selected row, and it must be the one that was
            // right-clicked; for example, selecting two rows and right-clicking one gives false.
            var editable = items.Count == 1 && items[0] == gotTopItem;

            if (items.Count == 0)
            {
                return;
            }
            else
            {
                if (editable)
                {
                    ContextMenuExtensions.AddMenuItem(menu, Strings.Edit, new RadRoutedEventHandler(ContextEdit_Click));
                }

                ContextMenuExtensions.AddMenuItem(menu, Strings.Delete, new RadRoutedEventHandler(ContextDelete_Click));
                ContextMenuExtensions.AddSeparator(menu);

                var mealTypeMenu = ContextMenuExtensions.AddMenuItem(menu, Strings.MealType, null, false, false, false);

                foreach (var item in Stores.Devices.FetchAll())
                {
                    // Each entry from Stores.Devices.FetchAll() becomes a checkable option tagged
                    // with that entry; the option is checked when its Uid matches the clicked
                    // row's TypeUid.
                    ContextMenuExtensions.AddMenuItem(mealTypeMenu, item.DisplayName, new RadRoutedEventHandler(MealType_Click), item, true, gotTopItem?.TypeUid == item.Uid);
                }

                // The None option carries a null tag, and MealType_Click turns that into a null
                // TypeUid.
                ContextMenuExtensions.AddMenuItem(mealTypeMenu, Strings.None, new RadRoutedEventHandler(MealType_Click), null, true, gotTopItem != null && gotTopItem.TypeUid == null);

                // Days
                var daysMenu = ContextMenuExtensions.AddMenuItem(menu, Strings.Day, null, false, false, false);
                // Falls back to 1 when there is no view model, menu or Days value. For example,
                // Days 3 gives the options 1, 2 and 3, and Days 0 gives no options.
                var days = (ViewModel?.Menu?.Days).GetValueOrDefault(1);

                // The tags are boxed as long, so ChangeDay_Click can unbox them with its long
                // cast.
                foreach (var day in Enumerable.Range(1, (int)days).Select(i => (long)i).ToList())
                {
                    ContextMenuExtensions.AddMenuItem(daysMenu, day.ToString(), new RadRoutedEventHandler(ChangeDay_Click), day, true, gotTopItem?.Day == day);
                }

                // Here editable means gotTopItem is the single selected row.
                if (editable && gotTopItem.RecipeUid != null)
                {
                    ContextMenuExtensions.AddSeparator(_contextMenu);
                    ContextMenuExtensions.AddMenuItem(menu, Strings.OpenRecipe, new RadRoutedEventHandler(OpenRecipe_Click));
                }
            }
        }

        /// <summary>
        /// Edits the right-clicked row rather than the selection. An entry with a RecipeUid opens
        /// the dialog as a recipe, and any other entry opens it as a note.
        /// </summary>
        protected void ContextEdit_Click(object e, RoutedEventArgs f)
        {
            var menuItem = GetTopItem();

            if (menuItem != null)
            {
                var kind = (menuItem.RecipeUid != null) ? MenuItemKind.Recipe : MenuItemKind.Note;

                var dlg = new EditMenuItemDialog(kind)
                {
                    Menu = ViewModel.Menu,
                    Item = menuItem,
                    Owner = Window.GetWindow(this)
                };

                dlg.ShowDialog();
            }
        }

        protected void ContextDelete_Click(object e, RoutedEventArgs f)
        {
            var menuItems = GetSelectedItems();
            // The whole selection goes to ConfirmDelete.
            ConfirmDelete(menuItems);
        }

        /// <summary>
        /// Applies the chosen meal type to every selected entry. Entries already set to that type
        /// are skipped, so only changed entries are saved and published.
        /// </summary>
        protected void MealType_Click(object e, RoutedEventArgs f)
        {
            var mealType = (MealType)((RadMenuItem)e).Tag;

            var menuItems = GetSelectedItems();
            foreach (var menuItem in menuItems)
            {
                if (menuItem.TypeUid != mealType?.Uid)
                {
                    menuItem.TypeUid = mealType?.Uid;
                    // Each changed entry is saved through Stores.Images and published one at a
                    // time as ListKind.Custom.
                    Stores.Images.Save(menuItem, true);
                    MessageBus.Instance.Publish(new ItemAssignment(menuItem, ListKind.Custom), typeof(MenuItem));
                }
            }
        }

        /// <summary>
        /// Moves every selected entry to the tagged day. As with meal types, entries already on
        /// that day are skipped.
        /// </summary>
        protected void ChangeDay_Click(object e, RoutedEventArgs f)
        {
            var day = (long)((RadMenuItem)e).Tag;

            var menuItems = GetSelectedItems();
            foreach (var menuItem in menuItems)
            {
                if (menuItem.Day != day)
                {
                    menuItem.Day = day;
                    Stores.Images.Save(menuItem, true);
                    MessageBus.Instance.Publish(new ItemAssignment(menuItem, ListKind.Custom), typeof(MenuItem));
                }
            }
        }

        protected void OpenRecipe_Click(object e, RoutedEventArgs f)
        {
            var menuItem = GetTopItem();

            // Nothing happens when the row is a note or its RecipeUid does not resolve to a
            // recipe.
            if (menuItem != null && menuItem.RecipeUid != null)
            {
                var recipe = Stores.MealGroupService.GetRecipeByUid(menuItem.RecipeUid);

                if (recipe != null)
                {
                    ParentHost?.ApplyRecipeAsync(recipe);
                }
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Handles MenusView.SelectedMenuChanged: it points the view model at the chosen menu,
        /// reloads, and switches to the display pane. It is ignored until a view model exists.
        /// </summary>
        public void SelectedMenu_Changed(object sender, Menu menu)
        {
            if (ViewModel == null)
            {
                return;
            }

            var selectedMenu = ViewModel;

            selectedMenu.Menu = menu;
            Fetch();
            DisplayMenu_Show();
        }

        /// <summary>
        /// Handles MenusView.AddMenuRequested. With Menu cleared and the edit pane shown, the next
        /// save creates a new menu.
        /// </summary>
        public void SelectedMenuChanged_MenuDeleted()
        {
            ViewModel.Menu    = null;

            EditMenu_Show();
        }

        /// <summary>
        /// Printing needs a menu and a view model that has finished loading.
        /// </summary>
        public bool CanPrint => ViewModel.Menu != null && ViewModel.IsLoaded;

        public void Print()
        {
            if (CanPrint)
            {
                var html = RecipeExporter.RenderInstructionSteps(ViewModel.Menu, ViewModel.Collection.Groups, false);

                PrintService.Instance.ShowHtmlAsync(html);
            }
        }

        /// <summary>
        /// Does nothing without a menu. BeginInvoke opens the dialog after the current click
        /// handler returns rather than inside it.
        /// </summary>
        void AddItem(MenuItemKind kind)
        {
            if (ViewModel.Menu == null)
            {
                return;
            }

            // Add a new item
            Dispatcher.BeginInvoke(new Action(() =>
            {
                var addDialog = new EditMenuItemDialog(kind)
                {
                    Menu = ViewModel.Menu,
                    Owner = Window.GetWindow(this)
                };

                addDialog.ShowDialog();
            }));
        }

        private void ListBox_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Opens the recipe of a double-clicked row. Notes and clicks that land outside a
            // MealSlotItem row do nothing.
            var menuItem = (RoutedEventArgsExtensions.GetDataContextOfType<RadListBoxItem>(e) as MealSlotItem)?.Meal;
            var recipe = menuItem?.RecipeUid != null ? Stores.MealGroupService.GetRecipeByUid(menuItem.RecipeUid) : null;

            if (recipe != null)
            {
                ParentHost?.ApplyRecipeAsync(recipe);
            }
        }

        void DisplayMenu_Show()
        {
            UIElementExtensions.SetVisible(DisplayMenu, true);
            UIElementExtensions.SetVisible(EditMenu, false);

            Grid_Update();
        }

        void EditMenu_Show()
        {
            UIElementExtensions.SetVisible(DisplayMenu, false);
            UIElementExtensions.SetVisible(EditMenu, true);

            Grid_Update();
        }

        void Grid_Update()
        {
            var menu = ViewModel.Menu;

            // The empty view shows only when there is no menu and the edit pane is hidden, so the
            // form stays visible while a new menu is being created.
            var showEmptyView = (menu == null) && (EditMenu.Visibility != Visibility.Visible);

            UIElementExtensions.SetVisible(Grid, !showEmptyView);
            UIElementExtensions.SetVisible(MenuEmptyView, showEmptyView);

            AddButton.IsEnabled = (ViewModel.Menu != null);
            ActionsButton.IsEnabled = (ViewModel.Menu != null);
        }

        List<MenuItem> GetAllItems()
        {
            // Flattens the grouped collection and casts each element to MenuItem.
            var selectedItems = ViewModel.Collection.Flatten().Cast<MenuItem>().ToList();

            return selectedItems;
        }

        List<MenuItem> GetSelectedItems()
        {
            // OfType skips any selected object that is not a MealSlotItem, so an empty list can
            // also mean nothing usable is selected.
            var selectedItems = ListBox.SelectedItems.OfType<MealSlotItem>()
                                                     .Select(e => e.Meal)
                                                     .ToList();

            return selectedItems;
        }

        MenuItem GetTopItem()
        {
            // Returns the row under the right-click, which can differ from the selection; it is
            // null when the click did not land on a MealSlotItem row.
            var menuListBoxItem = _contextMenu.GetClickedDataContext<RadListBoxItem>();
            return (menuListBoxItem as MealSlotItem)?.Meal;
        }

        #endregion
    }
}
