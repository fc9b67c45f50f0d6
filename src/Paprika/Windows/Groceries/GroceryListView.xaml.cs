/*
 * Runs the grocery list screen, showing the current list's consolidated entries either in a list
 * box or in a grid, with one context menu shared by both. On load it restores the saved purchased
 * filter, sort order, view mode and grid columns, calls Fetch, and subscribes to view model and
 * MessageBus events, which it releases on unload. Menu and search handlers change fields of
 * ViewModel.ListContext and then call Fetch, so a change to filter, sort or search state is
 * followed by a reload. Grid cell edits share the originalValues dictionary between the
 * beginning-edit and edit-ended handlers, while aisle and list changes save each member item and
 * publish an ItemAssignment.
 */
using Recipes;
using GroceryItem = Recipes.RecipeItem;
using GroceryList = Recipes.ItemList;
using GrocerySortOrder = Recipes.RepositoryBase;
using PurchasedFilter = Recipes.ConflictPolicy;
using RecipeFilter = Recipes.ReminderRepeat;
using SettingChangedMessage = Recipes.KeyHolder;
using Paprika.Windows.Views;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Telerik.Windows;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using Telerik.Windows.Data;
using Strings = Paprika.Localization.Strings;
namespace Paprika.Windows.Groceries {
    /// <summary>
    /// Interaction logic for GroceryListView.xaml
    /// </summary>
    public partial class GroceryListView : Paprika.Windows.ListViewBase<Paprika.Windows.GroceryListViewModel>, global::Recipes.IPrintable {
        /// <summary>
        /// Backing field for ViewMode; it decides which control GetSelectedItems, GetContextItem
        /// and SelectItem read from.
        /// </summary>
        GroceryListViewMode viewMode;
        /// <summary>
        /// A single menu instance attached to both GridView and ListBox; ContextMenuOpened rebuilds
        /// its items on every open.
        /// </summary>
        RadContextMenu contextMenu;
        /// <summary>
        /// Holds a row's values from GridViewBeginningEdit until GridViewRowEditEnded clears it;
        /// its keys are the localized Strings values.
        /// </summary>
        Dictionary<string, string> originalValues;
        GroceryListViewMode ViewMode { get { return viewMode; } set { viewMode = value; } }
        public GroceryListView() {
            InitializeComponent();
        }
        protected override void ControlLoaded(object sender, RoutedEventArgs e) {
            // EmptyStateView is assigned before the base call, and its Title and Description are
            // set after it.
            base.EmptyStateView = GroceryListEmptyView;
            base.ControlLoaded(sender, e);
            this.EmptyStateView.Title = Strings.Groceries;
            this.EmptyStateView.Description = Strings.GroceryDescription;
            contextMenu = new RadContextMenu();
            contextMenu.Opened += ContextMenuOpened;
            RadContextMenu.SetContextMenu(GridView, contextMenu);
            RadContextMenu.SetContextMenu(ListBox, contextMenu);
            // The saved purchased filter and sort order are restored before the first Fetch, so
            // the first load already uses them.
            ViewModel.ListContext.Presence = (PurchasedFilter)AppSettings2.GroceryListPurchasedFilter2;
            ViewModel.ListContext.Sort = (GrocerySortOrder)AppSettings2.GrocerySortOrder2;
            Fetch();
            ApplySortOrder();
            UpdateFiltersLabel();
            ViewModel.IngredientAdded += IngredientAdded;
            MessageBus.Instance.Subscribe<SettingChangedMessage>(ConsolidationChanged, AppSettings2.Key.GroceryListConsolidation);
            MessageBus.Instance.Subscribe<SettingChangedMessage>(ShowRecipesChanged, AppSettings2.Key.GroceryListShowRecipes);
            // ViewMode starts as List, and UpdateViewMode runs only when the saved mode differs,
            // so control visibility is left as it is when the saved mode is List.
            ViewMode = GroceryListViewMode.List;
            GroceryListViewMode savedViewMode = (GroceryListViewMode)(AppSettings2.GroceryListView2);
            if (ViewMode != savedViewMode) {
                ViewMode = savedViewMode;
                UpdateViewMode();
            }
            // The radio button is picked by position, using the mode's integer value as the index;
            // a mode whose value is 1 checks the second button.
            ViewModeRadioButtons.ChildrenOfType<RadRadioButton>().ToList()[(int)ViewMode].IsChecked = true;
            GridView.KeyboardCommandProvider = new CustomKeyboardCommandProvider(GridView);
            // Restores the column state that WindowClosing saves under the same key.
            LayoutStateManager.Instance.RestoreGridColumns(LayoutStateManager.Key.GroceryGridViewState, GridView);
            EntryText.FilteringBehavior = new RecipeFilterBehavior();
        }
        protected override void ControlUnloaded(object sender, RoutedEventArgs e) {
            // ViewModel is null-checked because unload can run without it; the unsubscribes below
            // use the same handlers and keys as the subscribes in ControlLoaded.
            if (ViewModel != null) ViewModel.IngredientAdded -= IngredientAdded;
            base.ControlUnloaded(sender, e);
            MessageBus.Instance.Unsubscribe<SettingChangedMessage>(ConsolidationChanged, AppSettings2.Key.GroceryListConsolidation);
            MessageBus.Instance.Unsubscribe<SettingChangedMessage>(ShowRecipesChanged, AppSettings2.Key.GroceryListShowRecipes);
        }
        protected override void WindowClosing(object sender, CancelEventArgs e) {
            base.WindowClosing(sender, e);
            // Column widths are saved when the window closes, not when the control unloads.
            LayoutStateManager.Instance.SaveColumnWidths(LayoutStateManager.Key.GroceryGridViewState, GridView);
        }
        void ViewModeButtonClicked(object sender, RoutedEventArgs e) {
            // Each radio button's Tag carries its GroceryListViewMode; the value is stored as an
            // int and read back in ControlLoaded.
            ViewMode = (GroceryListViewMode)((RadRadioButton)sender).Tag;
            UpdateViewMode();
            AppSettings2.GroceryListView2 = (int)ViewMode;
        }
        void UpdateViewMode() {
            // Exactly one of the two controls is visible for List or Grid.
            ListBox.SetVisible(ViewMode == GroceryListViewMode.List);
            GridView.SetVisible(ViewMode == GroceryListViewMode.Grid);
        }
        /// <summary>
        /// The grid groups by aisle or by recipe as the sort order says, and sorts by ingredient
        /// within each group.
        /// </summary>
        void ApplySortOrder() {
            // Groups are cleared first so repeated calls do not stack. Any sort order other than
            // Metric or Imperial leaves the grid ungrouped.
            GridView.GroupDescriptors.Clear();
            if (ViewModel.ListContext.Sort == GrocerySortOrder.Metric) {
                // Rows are grouped by FirstAisleTitle, but groups are ordered by the
                // FirstAisleOrderFlag of their first row, so aisles follow that stored order
                // rather than the alphabetical order of their titles.
                GridView.GroupDescriptors.Add(new GroupDescriptor<IngredientRow, string, long> { GroupingExpression = row => row.Entry.FirstAisleTitle, GroupSortingExpression = g => g.ElementAt(0).Entry.FirstAisleOrderFlag, SortDirection = ListSortDirection.Ascending });
            } else if (ViewModel.ListContext.Sort == GrocerySortOrder.Imperial) {
                // Rows are grouped by Category, and groups are ordered by the Group value of their
                // first row.
                GridView.GroupDescriptors.Add(new GroupDescriptor<IngredientRow, string, string> { GroupingExpression = row => row.Entry.Category, GroupSortingExpression = g => g.ElementAt(0).Entry.Group, SortDirection = ListSortDirection.Ascending });
            }
            // The sort is cleared and re-added, so every order sorts rows by IngredientName
            // ascending inside each group.
            GridView.SortDescriptors.Clear();
            GridView.SortDescriptors.Add(new SortDescriptor<IngredientRow, string> { SortingExpression = row => row.IngredientName, SortDirection = ListSortDirection.Ascending });
        }
        /// <summary>
        /// The view model raises this when an added item's group arrives in its collection, and
        /// resets LastAddedIngredient afterwards so later collection changes do not keep jumping
        /// the selection back to it.
        /// </summary>
        void IngredientAdded(object sender, EventArgs e) {
            // SelectItem returns without changing selection when no consolidated entry holds the
            // item.
            SelectItem(ViewModel.LastAddedIngredient);
        }
        public void ListSelected(object sender, GroceryList list) {
            // The list must be non-null, since its Uid is read after Fetch to remember it as the
            // last viewed list.
            ViewModel.ListContext.Unit = list;
            Fetch();
            AppSettings2.LastViewedGroceryList2 = list.Uid;
        }
        void EntryTextKeyUp(object sender, System.Windows.Input.KeyEventArgs e) {
            // Only Return with non-empty text adds ingredients; the entry box is cleared only
            // after AddIngredientsFromText returns.
            if (e.Key == Key.Return) {
                if (!String.IsNullOrEmpty(EntryText.SearchText)) {
                    ViewModel.AddIngredientsFromText(EntryText.SearchText);
                    ClearEntryText();
                }
            }
        }
        void GridViewRowEditEnded(object sender, GridViewRowEditEndedEventArgs e) {
            // A cancelled edit returns without clearing originalValues; the next
            // GridViewBeginningEdit replaces it.
            if (e.EditAction == Telerik.Windows.Controls.GridView.GridViewEditAction.Cancel) return;
            if (ViewModel.Collection.Count == 0) return;
            var item = (e.EditedItem as IngredientRow).Entry;
            bool quantityChanged = (originalValues[Strings.Quantity] != item.Quantity);
            // Only quantity, instruction and ingredient name are compared; for example, changing
            // quantity from "1" to "2" with the other two unchanged still triggers a save.
            if (quantityChanged || (originalValues[Strings.Instruction] != item.Instruction) || (originalValues[Strings.Ingredient] != item.IngredientName)) {
                // The aisle and list are looked up from the values captured before the edit, so
                // SaveIngredients can match the stored items by their old state.
                var aisle = GroceryService.Instance.FindAisle(originalValues[Strings.AisleUid]);
                // The value captured from FirstAltCategory under the ListUid key is looked up by
                // name through Categories.FindByName.
                var list = Stores.Categories.FindByName(originalValues[Strings.ListUid]);
                // All members of the consolidated entry are passed, copied with ToList, together
                // with the edited values and the pre-edit dictionary.
                GroceryService.Instance.SaveIngredients(item.Members.ToList(), item.IngredientName, item.Instruction, item.Quantity, aisle, list, originalValues);
            }
            originalValues = null;
        }
        void GridViewBeginningEdit(object sender, Telerik.Windows.Controls.GridViewBeginningEditRoutedEventArgs e) {
            // The row's DataContext is expected to be an IngredientRow; its Entry is the
            // consolidated group being edited.
            var item = (((System.Windows.FrameworkElement)(e.Row)).DataContext as IngredientRow).Entry;
            // Captures the row's values before editing; GridViewRowEditEnded compares against them
            // and passes them to SaveIngredients.
            originalValues = new Dictionary<string, string>() {
                { Strings.Quantity, item.Quantity},
                { Strings.Instruction, item.Instruction},
                { Strings.Ingredient, item.IngredientName},
                { Strings.AisleUid, item.FirstAisleUid},
                { Strings.ListUid, item.FirstAltCategory}
            };
        }
        void GridViewRowActivated(object sender, Telerik.Windows.Controls.GridView.RowEventArgs e) {
            var viewModel = ((System.Windows.FrameworkElement)(e.Row)).DataContext as IngredientRow;
            // Rows whose DataContext is not an IngredientRow are ignored. Selection and the
            // current cell are cleared before the modal dialog opens.
            if (viewModel != null) {
                GridView.SelectedItems.Clear();
                if (GridView.CurrentCell != null) {
                    GridView.CurrentCell.IsCurrent = false;
                }
                new EditGroceryItemDialog(viewModel.Entry) { Owner = Window.GetWindow(this) }.ShowDialog();
            }
        }
        void ListBoxMouseDoubleClick(object sender, MouseButtonEventArgs e) {
            // Double-clicks that land outside an item give a null row and do nothing.
            var row = e.GetDataContextOfType<RadListBoxItem>() as IngredientRow;
            if (row != null) {
                new EditGroceryItemDialog(row.Entry) { Owner = Window.GetWindow(this) }.ShowDialog();
            }
        }
        void GridViewPreviewMouseDown(object sender, MouseButtonEventArgs e) {
            // A click outside every row commits a pending cell edit.
            if (e.GetDataContextOfType<GridViewRowItem>() == null && GridView.CurrentCell != null && GridView.CurrentCell.IsInEditMode) {
                GridView.CurrentCell.CommitEdit();
            }
        }
        void GridViewDeleting(object sender, Telerik.Windows.Controls.GridViewDeletingEventArgs e) {
            // The grid's own delete is cancelled so that deletion always goes through
            // DeleteClicked and ConfirmDelete.
            e.Cancel = true;
            DeleteClicked(sender, e);
        }
        void DeleteCommandExecuted(object sender, System.Windows.Input.ExecutedRoutedEventArgs e) {
            DeleteClicked(sender, e);
        }
        void ContextMenuOpened(object sender, RoutedEventArgs e) {
            // The right-clicked row is selected first, so GetSelectedItems below includes it.
            GridView.SelectClickedRow();
            contextMenu.ClearItems();
            var contextItem = GetContextItem();
            var selectedItems = GetSelectedItems();
            if (contextItem != null) {
                // Edit is offered only when the menu was opened on an item; the remaining entries
                // need a non-empty selection.
                contextMenu.AddMenuItem(Strings.Edit, EditClicked, null, false, false, true);
            }
            if (selectedItems.Count > 0) {
                contextMenu.AddMenuItem(Strings.Delete, DeleteClicked, null, false, false, true);
                contextMenu.AddSeparator();
                var aisleMenu = contextMenu.AddMenuItem(Strings.Aisle, null, null, false, false, true);
                foreach (var aisle in Stores.Identities.FetchAll()) {
                    // The aisle matching the clicked entry's FirstAisleUid is checked; with no
                    // clicked entry, none is checked.
                    aisleMenu.AddMenuItem(aisle.DisplayName, AisleClicked, aisle, true, contextItem?.FirstAisleUid == aisle.Uid, true);
                }
                var listMenu = contextMenu.AddMenuItem(Strings.List, null, null, false, false, true);
                foreach (var list in Stores.Categories.FetchCategories()) {
                    listMenu.AddMenuItem(list.DisplayName, ListClicked, list, true, (list.Uid == contextItem?.FirstAltCategory), true);
                }
                contextMenu.AddSeparator();
                // Purchased takes its checked state from the clicked entry's IsFlagged, and is
                // unchecked when there is no clicked entry.
                contextMenu.AddMenuItem(Strings.Purchased, PurchasedClicked, null, false, contextItem?.IsFlagged ?? false, true);
            }
        }
        void PurchasedClicked(object sender, RoutedEventArgs e) {
            var menuItem = (RadMenuItem)sender;
            foreach (var consolidated in GetSelectedItems()) {
                // Every selected entry is set to the opposite of the menu item's checked state, so
                // a mixed selection becomes uniform instead of each entry toggling.
                consolidated.IsFlagged = !menuItem.IsChecked;
            }
        }
        void AisleClicked(object sender, RoutedEventArgs e) {
            // The Tag is the Aisle that ContextMenuOpened attached to this menu item.
            var aisle = (Aisle)((RadMenuItem)sender).Tag;
            foreach (var consolidated in GetSelectedItems()) {
                // Members is copied with ToList because saving and sending the change message can
                // alter the consolidated group while it is walked.
                foreach (var item in consolidated.Members.ToList()) {
                    // Only members whose aisle differs are saved, published and recorded as the
                    // ingredient's aisle, so choosing the current aisle does nothing.
                    if (item.AisleUid != aisle.Uid) {
                        item.AisleUid = aisle.Uid;
                        item.AisleName = aisle.Name;
                        Stores.RecipeEntries.Save(item, true);
                        MessageBus.Instance.Publish(new ItemAssignment(item, ListKind.Updated, true), typeof(GroceryItem));
                        GroceryService.Instance.AssignIngredientAisle(item.Ingredient, aisle);
                    }
                }
            }
        }
        void ListClicked(object sender, RoutedEventArgs e) {
            var list = (GroceryList)((RadMenuItem)sender).Tag;
            foreach (var consolidated in GetSelectedItems()) {
                // Members is copied for the same reason as in AisleClicked; here the aisle service
                // is not called.
                foreach (var item in consolidated.Members.ToList()) {
                    if (item.ListUid != list.Uid) {
                        item.ListUid = list.Uid;
                        Stores.RecipeEntries.Save(item, true);
                        MessageBus.Instance.Publish(new ItemAssignment(item, ListKind.Updated, true), typeof(GroceryItem));
                    }
                }
            }
        }
        void EditClicked(object sender, RoutedEventArgs e) {
            var consolidated = GetContextItem();
            if (consolidated != null) {
                // A pending grid cell edit is committed first, so it is not left open while the
                // dialog edits the same entry.
                if (GridView.CurrentCell != null && GridView.CurrentCell.IsInEditMode) {
                    GridView.CurrentCell.CommitEdit();
                }
                new EditGroceryItemDialog(consolidated) { Owner = Window.GetWindow(this) }.ShowDialog();
            }
        }
        void DeleteClicked(object sender, RoutedEventArgs e) {
            // Flattens the members of every selected entry; two selected entries with 3 and 1
            // members give 4 items to confirm.
            var selectedItems = GetSelectedItems();
            List<GroceryItem> items = new List<GroceryItem>();
            foreach (var consolidated in selectedItems) {
                foreach (var item in consolidated.Members) {
                    items.Add(item);
                }
            }
            // With nothing selected, no confirmation is shown.
            if (items.Count > 0) {
                ConfirmDelete(items, Strings.DeleteGroceryItem, Strings.DeleteGroceryItemNotification);
            }
        }
        async void ClearCheckedClicked(object sender, RoutedEventArgs e) {
            // Confirmation runs on the UI thread, and the removal runs on a worker thread through
            // Task.Run; ClearChecked and ClearList differ only in the flag they pass to
            // RemoveItemsFromList.
            if (await this.ConfirmAsync(Strings.ClearGroceryListMessage, Strings.ClearGroceryList, null, null)) {
                await Task.Run(() => ClearChecked());
            }
        }
        async void ClearListClicked(object sender, RoutedEventArgs e) {
            if (await this.ConfirmAsync(Strings.ClearGroceryListMessage, Strings.ClearGroceryList, null, null)) {
                await Task.Run(() => ClearList());
            }
        }
        async void MoveCheckedToPantryClicked(object sender, RoutedEventArgs e) {
            // Both pantry moves use the selected pantry location and the TransferPantryQuantity2
            // setting, differing only in their first flag.
            if (await this.ConfirmAsync(Strings.MoveToPantryList, Strings.MoveToPantry, null, null)) {
                await Task.Run(() => MoveCheckedToPantry());
            }
        }
        async void MoveListToPantryClicked(object sender, RoutedEventArgs e) {
            if (await this.ConfirmAsync(Strings.MoveToPantryList, Strings.MoveToPantry, null, null)) {
                await Task.Run(() => MoveListToPantry());
            }
        }
        void PrintClicked(object sender, RoutedEventArgs e) {
            Print();
        }
        void ShareClicked(object sender, RoutedEventArgs e) {
            // Share and Print do nothing until the view model has loaded, which is also what
            // CanPrint reports.
            if (ViewModel.IsLoaded) {
                var listName = ViewModel.ListContext.Unit.DisplayName;
                // The list is rendered from the view model's current groups, so the output follows
                // the active filter, sort and search.
                var text = RecipeExporter.RenderIngredientGroups(ViewModel.Collection.Groups, listName, false);
                MailSender.Send(listName, text, null);
            }
        }
        void SortMenuOpened(object sender, RoutedEventArgs e) {
            // Each sort menu item's Tag holds its GrocerySortOrder; only the item equal to the
            // current sort is checked.
            for (int index = 0; index < SortMenu.Items.Count; index++) {
                RadMenuItem menuItem = (RadMenuItem)(SortMenu.Items[index]);
                GrocerySortOrder sortOrder = (GrocerySortOrder)(menuItem.Tag);
                bool isChecked = ViewModel.ListContext.Sort == sortOrder;
                menuItem.IsChecked = isChecked;
            }
        }
        void SortOrderClicked(object sender, RoutedEventArgs e) {
            var menuItem = (RadMenuItem)(sender);
            ViewModel.ListContext.Sort = (GrocerySortOrder)menuItem.Tag;
            // The new order is saved before ApplySortOrder regroups the grid and Fetch reloads.
            AppSettings2.GrocerySortOrder2 = (int)(ViewModel.ListContext.Sort);
            ApplySortOrder();
            Fetch();
        }
        void FiltersMenuOpened(object sender, RoutedEventArgs e) {
            // Both submenus are rebuilt on every open, so the recipe names always come from the
            // currently shown list.
            PurchasedMenu.Items.Clear();
            foreach (var purchasedFilter in CategoryTitles.AllCategories) {
                PurchasedMenu.AddMenuItem(CategoryTitles.GetTitle(purchasedFilter), FilterMenuItemClicked, purchasedFilter, true, ViewModel.ListContext.Presence == purchasedFilter, true);
            }
            RecipesMenu.Items.Clear();
            foreach (var recipeFilter in GroupByLabels.GroupByOptions) {
                RecipesMenu.AddMenuItem(GroupByLabels.GetTitle(recipeFilter), FilterMenuItemClicked, recipeFilter, true, ViewModel.ListContext.GroupBy == recipeFilter, true);
            }
            // A recipe name is checked only when GroupBy is Weekly and Category equals that name.
            foreach (var recipeName in Stores.RecipeEntries.FetchRecipeNames(ViewModel.ListContext.Unit).ToList()) {
                RecipesMenu.AddMenuItem(recipeName, FilterMenuItemClicked, recipeName, true, ViewModel.ListContext.GroupBy == RecipeFilter.Weekly && ViewModel.ListContext.Category == recipeName, true);
            }
        }
        /// <summary>
        /// The Tag's type tells the menus apart: a purchased filter is saved for the next load, a
        /// recipe filter and a recipe name last while the view is open.
        /// </summary>
        void FilterMenuItemClicked(object sender, RoutedEventArgs e) {
            var tag = ((RadMenuItem)sender).Tag;
            // Choosing a RecipeFilter changes GroupBy but leaves Category as it was; choosing a
            // recipe name sets both.
            if (tag is PurchasedFilter purchased) {
                ViewModel.ListContext.Presence = purchased;
                AppSettings2.GroceryListPurchasedFilter2 = (int)purchased;
            } else if (tag is RecipeFilter recipe) {
                ViewModel.ListContext.GroupBy = recipe;
            } else if (tag is string recipeName) {
                ViewModel.ListContext.GroupBy = RecipeFilter.Weekly;
                ViewModel.ListContext.Category = recipeName;
            }
            UpdateFiltersLabel();
            Fetch();
        }
        void ConsolidationChanged(SettingChangedMessage message) {
            (ViewModel.Collection as EntityListModel).SelectedOnly = AppSettings2.GroceryListConsolidation2;
            Fetch();
        }
        void ShowRecipesChanged(SettingChangedMessage message) {
            // Only a reload is needed here, so the message's contents are not read.
            Fetch();
        }
        public bool CanPrint {
            get {
                // Mirrors the guard used by Print and ShareClicked.
                return ViewModel.IsLoaded;
            }
        }
        public void Print() {
            if (ViewModel.IsLoaded) {
                var listName = ViewModel.ListContext.Unit.DisplayName;
                var text = RecipeExporter.RenderIngredientGroups(ViewModel.Collection.Groups, listName, false);
                // Renders the same output as ShareClicked; the returned task is not awaited.
                PrintService.Instance.ShowHtmlAsync(text);
            }
        }
        void SearchBoxTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) {
            // Fetch runs only when the text differs from the stored search, so setting the same
            // value does not reload.
            if (ViewModel.ListContext.Search != SearchBox.Text) {
                ViewModel.ListContext.Search = SearchBox.Text;
                Fetch();
            }
        }
        void ClearEntryText() {
            EntryText.SearchText = String.Empty;
        }
        void UpdateFiltersLabel() {
            // The label is FiltersLabel plus a space, then the active filters joined by ", ", or
            // Strings.None when no filter is active.
            var label = $"{Strings.FiltersLabel} ";
            List<string> filters = new List<string> { };
            // The default purchased filter counts as no filter and adds nothing.
            if (ViewModel.ListContext.Presence != default(PurchasedFilter)) {
                filters.Add(CategoryTitles.GetTitle(ViewModel.ListContext.Presence));
            }
            // Daily shows its display name, while Weekly shows the chosen recipe's name
            // instead.
            if (ViewModel.ListContext.GroupBy == RecipeFilter.Daily) {
                filters.Add(GroupByLabels.GetTitle(RecipeFilter.Daily));
            } else if (ViewModel.ListContext.GroupBy == RecipeFilter.Weekly) {
                filters.Add(ViewModel.ListContext.Category);
            }
            if (filters.Count == 0) {
                label += Strings.None;
            } else {
                label += String.Join(", ", filters);
            }
            FiltersButton.Content = label;
        }
        List<IngredientGroup2<GroceryItem>> GetSelectedItems() {
            // Selection is read from whichever control matches ViewMode, and each row is mapped to
            // its consolidated Entry.
            var mode = ViewMode;
            switch (mode) {
            case GroceryListViewMode.Grid:
                return GridView.SelectedItems.OfType<IngredientRow>().Select(viewModel => viewModel.Entry).ToList();
            case GroceryListViewMode.List:
                return ListBox.SelectedItems.OfType<IngredientRow>().Select(viewModel => viewModel.Entry).ToList();
            default: return null;
            }
        }
        IngredientGroup2<GroceryItem> GetContextItem() {
            var mode = ViewMode;
            // The item under the click that opened the menu is used; a click outside every item
            // gives null.
            switch (mode) {
            case GroceryListViewMode.List:
                IngredientRow listItem = contextMenu.GetClickedDataContext<RadListBoxItem>() as IngredientRow;
                if (listItem == null) { return null; }
                return listItem.Entry;
            case GroceryListViewMode.Grid:
                IngredientRow gridItem = contextMenu.GetClickedDataContext<GridViewRowItem>() as IngredientRow;
                if (gridItem == null) { return null; }
                return gridItem.Entry;
            default: return null;
            }
        }
        public void SelectItem(GroceryItem item) {
            var collection = ViewModel.Collection as EntityListModel;
            // Finds the consolidated entry that contains the item, because both controls show
            // consolidated entries rather than single items.
            var consolidated = collection.FindEntry(item);
            if (consolidated == null) { return; }
            switch (ViewMode) {
            case GroceryListViewMode.List:
                // The entry's index in the collection is used to pick the row at the same index in
                // ViewModel.Items.
                var index = collection.IndexOf(consolidated);
                if (index >= 0) {
                    var listItem = ViewModel.Items[index];
                    ListBox.SelectedItem = listItem;
                    ListBox.ScrollIntoView(listItem);
                }
                break;
            case GroceryListViewMode.Grid:
                // In grid mode, the row is found through GridCollection instead of by index.
                var gridItem = ViewModel.GridCollection.FindViewModel(consolidated);
                GridView.SelectedItem = gridItem;
                GridView.ScrollIntoView(gridItem);
                break;
            }
        }
        void ClearChecked() {
            // Runs on a worker thread; true limits removal to checked items, while ClearList
            // passes false.
            GroceryService.Instance.RemoveItemsFromList(ViewModel.ListContext.Unit, true);
        }
        void ClearList() {
            GroceryService.Instance.RemoveItemsFromList(ViewModel.ListContext.Unit, false);
        }
        void MoveCheckedToPantry() {
            // Runs on a worker thread; true moves only checked items, while MoveListToPantry
            // passes false.
            PantryService.Instance.AddPurchasedItems(ViewModel.ListContext.Unit, PantryService.Instance.GetSelectedLocationOrDefault(), true, false, AppSettings2.TransferPantryQuantity2);
        }
        void MoveListToPantry() {
            PantryService.Instance.AddPurchasedItems(ViewModel.ListContext.Unit, PantryService.Instance.GetSelectedLocationOrDefault(), false, false, AppSettings2.TransferPantryQuantity2);
        }
    }
}
