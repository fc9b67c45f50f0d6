using Paprika.Recipe;
using Paprika.Repository;
using Paprika.Shared.Database.Queries;
using Paprika.Store;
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
using Strings = Paprika.Localization.Strings;
namespace Paprika.Windows.Groceries {
    /// <summary>
    /// Interaction logic for GroceryListView.xaml
    /// </summary>
    public partial class GroceryListView : Paprika.Windows.ListViewBase<Paprika.Windows.GroceryListViewModel>, global::Recipes.IPrintable {
        GroceryListViewMode viewMode;
        RadContextMenu contextMenu;
        Dictionary<string, string> originalValues;
        GroceryListViewMode ViewMode { get { return viewMode; } set { viewMode = value; } }
        public GroceryListView() {
            InitializeComponent();
        }
        protected override void ControlLoaded(object sender, RoutedEventArgs e) {
            // EmptyStateView has to be set before the base ControlLoaded runs, and the title and
            // description after it, since the base uses the view it is given.
            base.EmptyStateView = GroceryListEmptyView;
            base.ControlLoaded(sender, e);
            this.EmptyStateView.Title = Strings.Groceries;
            this.EmptyStateView.Description = Strings.GroceryDescription;
            contextMenu = new RadContextMenu();
            contextMenu.Opened += ContextMenuOpened;
            RadContextMenu.SetContextMenu(GridView, contextMenu);
            RadContextMenu.SetContextMenu(ListBox, contextMenu);
            ViewModel.Query.Purchased = (PurchasedFilter)Settings.Grocery_Purchased;
            ViewModel.Query.SortOrder = (GrocerySortOrder)Settings.Grocery_SortOrder;
            Fetch();
            ApplySortOrder();
            UpdateFiltersLabel();
            MessageBus.Default.Subscribe<SettingChangedMessage>(ConsolidationChanged, Settings.Key.GroceryListConsolidation);
            MessageBus.Default.Subscribe<SettingChangedMessage>(ShowRecipesChanged, Settings.Key.GroceryListShowRecipes);
            ViewMode = GroceryListViewMode.List;
            GroceryListViewMode savedViewMode = (GroceryListViewMode)(Settings.GroceryList_ViewMode);
            // The layout starts in List, so UpdateViewMode only needs to run when the saved mode
            // differs from it.
            if (ViewMode != savedViewMode) {
                ViewMode = savedViewMode;
                UpdateViewMode();
            }
            // The view-mode buttons must stay in the same order as the GroceryListViewMode values,
            // because the saved mode is used as an index into them; a saved value outside that
            // range throws here.
            ViewModeRadioButtons.ChildrenOfType<RadRadioButton>().ToList()[(int)ViewMode].IsChecked = true;
            GridView.KeyboardCommandProvider = new GroceryGridKeyboardCommandProvider(GridView);
            LayoutStore.Default.Restore(LayoutStore.Key.GroceryGridViewState, GridView);
            EntryText.FilteringBehavior = new GroceryFilteringBehavior();
        }
        protected override void ControlUnloaded(object sender, RoutedEventArgs e) {
            base.ControlUnloaded(sender, e);
            MessageBus.Default.Unsubscribe<SettingChangedMessage>(ConsolidationChanged, Settings.Key.GroceryListConsolidation);
            MessageBus.Default.Unsubscribe<SettingChangedMessage>(ShowRecipesChanged, Settings.Key.GroceryListShowRecipes);
        }
        protected override void WindowClosing(object sender, CancelEventArgs e) {
            base.WindowClosing(sender, e);
            LayoutStore.Default.Save(LayoutStore.Key.GroceryGridViewState, GridView);
        }
        void ViewModeButtonClicked(object sender, RoutedEventArgs e) {
            ViewMode = (GroceryListViewMode)((RadRadioButton)sender).Tag;
            UpdateViewMode();
            Settings.GroceryList_ViewMode = (int)ViewMode;
        }
        void UpdateViewMode() {
            ListBox.SetVisible(ViewMode == GroceryListViewMode.List);
            GridView.SetVisible(ViewMode == GroceryListViewMode.Grid);
        }
        protected override void CollectionChanged(object sender, NotifyCollectionChangedEventArgs e) {
            base.CollectionChanged(sender, e);
            // Only item-bearing changes are handled, and only the first new item is checked; Reset
            // and Remove never reach the selection step.
            if ((e.Action == NotifyCollectionChangedAction.Add || e.Action == NotifyCollectionChangedAction.Replace || e.Action == NotifyCollectionChangedAction.Move) && e.NewItems[0] is ConsolidatedItem<GroceryItem>) {
                // LastMovedGroceryItem is reset after one use so later collection changes do not
                // keep jumping the selection back to it.
                if (ViewModel.LastMovedGroceryItem != null) {
                    SelectItem(ViewModel.LastMovedGroceryItem);
                    ViewModel.LastMovedGroceryItem = null;
                }
            }
        }
        public void ListSelected(object sender, GroceryList list) {
            ViewModel.Query.List = list;
            Fetch();
            Settings.GroceryList_List = list.Uid;
        }
        void EntryTextKeyUp(object sender, System.Windows.Input.KeyEventArgs e) {
            if (e.Key == Key.Return) {
                if (!String.IsNullOrEmpty(EntryText.SearchText)) {
                    ViewModel.AddGroceryItem(EntryText.SearchText);
                    ClearEntryText();
                }
            }
        }
        void GridViewRowEditEnded(object sender, GridViewRowEditEndedEventArgs e) {
            if (e.EditAction == Telerik.Windows.Controls.GridView.GridViewEditAction.Cancel) return;
            if (ViewModel.Collection.IsEmpty) return;
            var item = (e.EditedItem as ConsolidatedItemViewModel).Item;
            // originalValues is filled in GridViewBeginningEdit; this assumes every committed row
            // edit was preceded by a beginning edit, otherwise the lookup fails on null.
            bool quantityChanged = (originalValues[Strings.Quantity] != item.Quantity);
            // Only text changes are written back, so an edit that leaves quantity, instruction and
            // ingredient as they were saves nothing.
            if (quantityChanged || (originalValues[Strings.Instruction] != item.Instruction) || (originalValues[Strings.Ingredient] != item.Ingredient)) {
                // The aisle and list are looked up from the values captured before the edit, so
                // UpdateItems can match the stored items by their old state.
                var aisle = GroceryService.Default.FindAisle(originalValues[Strings.AisleUid]);
                var list = Repositories.GroceryLists.FindByUid(originalValues[Strings.ListUid], null);
                GroceryService.Default.UpdateItems(item.Items.ToList(), item.Ingredient, item.Instruction, item.Quantity, aisle, list, originalValues);
            }
            // Cleared after every committed edit so values from one row never carry over to the
            // next.
            originalValues = null;
        }
        void GridViewBeginningEdit(object sender, Telerik.Windows.Controls.GridViewBeginningEditRoutedEventArgs e) {
            var item = (((System.Windows.FrameworkElement)(e.Row)).DataContext as ConsolidatedItemViewModel).Item;
            // Captures the row's values before editing; GridViewRowEditEnded compares against them
            // and passes them to UpdateItems.
            originalValues = new Dictionary<string, string>() {
                { Strings.Quantity, item.Quantity},
                { Strings.Instruction, item.Instruction},
                { Strings.Ingredient, item.Ingredient},
                { Strings.AisleUid, item.AisleUid},
                { Strings.ListUid, item.ListUid}
            };
        }
        void GridViewRowActivated(object sender, Telerik.Windows.Controls.GridView.RowEventArgs e) {
            var viewModel = ((System.Windows.FrameworkElement)(e.Row)).DataContext as ConsolidatedItemViewModel;
            if (viewModel != null) {
                // Selection and the current cell are cleared before the dialog opens so the grid
                // does not keep the activated row in edit focus.
                GridView.SelectedItems.Clear();
                if (GridView.CurrentCell != null) {
                    GridView.CurrentCell.IsCurrent = false;
                }
                new EditGroceryItemDialog(viewModel.Item) { Owner = Window.GetWindow(this) }.ShowDialog();
            }
        }
        void GridViewDeleting(object sender, Telerik.Windows.Controls.GridViewDeletingEventArgs e) {
            // The grid's own delete is cancelled so deletion always goes through DeleteClicked and
            // its confirmation, whether started from the grid or the list.
            e.Cancel = true;
            DeleteClicked(sender, e);
        }
        void DeleteCommandExecuted(object sender, System.Windows.Input.ExecutedRoutedEventArgs e) {
            DeleteClicked(sender, e);
        }
        void ContextMenuOpened(object sender, RoutedEventArgs e) {
            // The menu is rebuilt on every open because its items depend on the clicked row and
            // the current selection.
            GridView.PrepareForContextMenu();
            contextMenu.ClearItems();
            var contextItem = GetContextItem();
            var selectedItems = GetSelectedItems();
            if (contextItem != null) {
                contextMenu.AddItem(Strings.Edit, EditClicked, null, false, false, true);
            }
            if (selectedItems.Count > 0) {
                contextMenu.AddItem(Strings.Delete, DeleteClicked, null, false, false, true);
                contextMenu.AddSeparator();
                var aisleMenu = contextMenu.AddItem(Strings.Aisle, null, null, false, false, true);
                foreach (var aisle in Repositories.Aisles.All()) {
                    // Each aisle entry is checked only when it matches the row that was
                    // right-clicked, not the whole selection.
                    aisleMenu.AddItem(aisle.DisplayName, AisleClicked, aisle, true, contextItem?.AisleUid == aisle.Uid, true);
                }
                var listMenu = contextMenu.AddItem(Strings.List, null, null, false, false, true);
                foreach (var list in Repositories.GroceryLists.All()) {
                    listMenu.AddItem(list.DisplayName, ListClicked, list, true, (list.Uid == contextItem?.ListUid), true);
                }
                contextMenu.AddSeparator();
                // The Purchased check mirrors the clicked row; with no clicked row it shows
                // unchecked.
                contextMenu.AddItem(Strings.Purchased, PurchasedClicked, null, false, contextItem?.Purchased ?? false, true);
            }
        }
        void PurchasedClicked(object sender, RoutedEventArgs e) {
            var menuItem = (RadMenuItem)sender;
            foreach (var consolidated in GetSelectedItems()) {
                // The new value is the opposite of the menu check state, so every selected item
                // ends up the same even if they differed before.
                consolidated.Purchased = !menuItem.IsChecked;
            }
        }
        void AisleClicked(object sender, RoutedEventArgs e) {
            var aisle = (Aisle)((RadMenuItem)sender).Tag;
            foreach (var consolidated in GetSelectedItems()) {
                // Items is copied with ToList because saving and sending the change message can
                // alter the consolidated group while it is walked.
                foreach (var item in consolidated.Items.ToList()) {
                    // Items already in the chosen aisle are skipped, so picking the current aisle
                    // causes no saves or messages.
                    if (item.AisleUid != aisle.Uid) {
                        item.AisleUid = aisle.Uid;
                        item.AisleName = aisle.Name;
                        Repositories.GroceryItems.Save(item, true);
                        MessageBus.Default.Send(new EntityChangedMessage(item, EntityChange.Update, true), typeof(GroceryItem));
                        // The ingredient's aisle is remembered so later items with the same
                        // ingredient go to the same aisle.
                        GroceryService.Default.SaveIngredientAisle(item.Ingredient, aisle);
                    }
                }
            }
        }
        void ListClicked(object sender, RoutedEventArgs e) {
            var list = (GroceryList)((RadMenuItem)sender).Tag;
            foreach (var consolidated in GetSelectedItems()) {
                foreach (var item in consolidated.Items.ToList()) {
                    // Items already on the chosen list are skipped, which avoids needless saves
                    // and messages.
                    if (item.ListUid != list.Uid) {
                        item.ListUid = list.Uid;
                        Repositories.GroceryItems.Save(item, true);
                        MessageBus.Default.Send(new EntityChangedMessage(item, EntityChange.Update, true), typeof(GroceryItem));
                    }
                }
            }
        }
        void EditClicked(object sender, RoutedEventArgs e) {
            var consolidated = GetContextItem();
            if (consolidated != null) {
                // A grid cell still being edited is committed first, so the dialog starts from the
                // latest values.
                if (GridView.CurrentCell != null && GridView.CurrentCell.IsInEditMode) {
                    GridView.CurrentCell.CommitEdit();
                }
                new EditGroceryItemDialog(consolidated) { Owner = Window.GetWindow(this) }.ShowDialog();
            }
        }
        void DeleteClicked(object sender, RoutedEventArgs e) {
            var selectedItems = GetSelectedItems();
            List<GroceryItem> items = new List<GroceryItem>();
            foreach (var consolidated in selectedItems) {
                foreach (var item in consolidated.Items) {
                    items.Add(item);
                }
            }
            // Nothing is asked or deleted when the selection holds no items.
            if (items.Count > 0) {
                ConfirmDelete(items, Strings.DeleteGroceryItem, Strings.DeleteGroceryItemNotification);
            }
        }
        async void ClearCheckedClicked(object sender, RoutedEventArgs e) {
            if (await ConfirmAsync(Strings.ClearGroceryListMessage, Strings.ClearGroceryList, null, null)) {
                // The work runs off the UI thread once confirmed; declining does nothing.
                await Task.Run(() => ClearChecked());
            }
        }
        async void ClearListClicked(object sender, RoutedEventArgs e) {
            if (await ConfirmAsync(Strings.ClearGroceryListMessage, Strings.ClearGroceryList, null, null)) {
                await Task.Run(() => ClearList());
            }
        }
        async void MoveCheckedToPantryClicked(object sender, RoutedEventArgs e) {
            if (await ConfirmAsync(Strings.MoveToPantryList, Strings.MoveToPantry, null, null)) {
                await Task.Run(() => MoveCheckedToPantry());
            }
        }
        async void MoveListToPantryClicked(object sender, RoutedEventArgs e) {
            if (await ConfirmAsync(Strings.MoveToPantryList, Strings.MoveToPantry, null, null)) {
                await Task.Run(() => MoveListToPantry());
            }
        }
        void PrintClicked(object sender, RoutedEventArgs e) {
            Print();
        }
        void ShareClicked(object sender, RoutedEventArgs e) {
            // Share and Print do nothing unless the view model allows sharing, which is also what
            // CanPrint reports.
            if (ViewModel.CanBeShared) {
                var listName = ViewModel.Query.List.DisplayName;
                var text = GroceryListFormatter.Format(ViewModel.Collection.GroupedItems, listName, false);
                ShareService.Send(listName, text, null);
            }
        }
        void SortMenuOpened(object sender, RoutedEventArgs e) {
            for (int index = 0; index < SortMenu.Items.Count; index++) {
                RadMenuItem menuItem = (RadMenuItem)(SortMenu.Items[index]);
                GrocerySortOrder sortOrder = (GrocerySortOrder)(menuItem.Tag);
                bool isChecked = ViewModel.Query.SortOrder == sortOrder;
                menuItem.IsChecked = isChecked;
            }
        }
        void SortOrderClicked(object sender, RoutedEventArgs e) {
            var menuItem = (RadMenuItem)(sender);
            ViewModel.Query.SortOrder = (GrocerySortOrder)menuItem.Tag;
            Settings.Grocery_SortOrder = (int)(ViewModel.Query.SortOrder);
            // Sort order is applied before fetching so the new results come back in the chosen
            // order.
            ApplySortOrder();
            Fetch();
        }
        void FiltersMenuOpened(object sender, RoutedEventArgs e) {
            PurchasedMenu.Items.Clear();
            foreach (var purchasedFilter in PurchasedFilters.Values) {
                PurchasedMenu.AddItem(PurchasedFilters.DisplayName(purchasedFilter), FilterMenuItemClicked, purchasedFilter, true, ViewModel.Query.Purchased == purchasedFilter, true);
            }
            RecipesMenu.Items.Clear();
            foreach (var recipeFilter in RecipeFilters.Values) {
                RecipesMenu.AddItem(RecipeFilters.DisplayName(recipeFilter), FilterMenuItemClicked, recipeFilter, true, ViewModel.Query.Recipe == recipeFilter, true);
            }
            // Recipe names are appended after the fixed recipe filters and are read for the
            // current list each time the menu opens.
            foreach (var recipeName in Repositories.GroceryItems.RecipeNames(ViewModel.Query.List).ToList()) {
                RecipesMenu.AddItem(recipeName, FilterMenuItemClicked, recipeName, true, ViewModel.Query.Recipe == RecipeFilter.Recipe && ViewModel.Query.RecipeName == recipeName, true);
            }
        }
        void ConsolidationChanged(SettingChangedMessage message) {
            (ViewModel.Collection as GroceryCollection).Consolidate = Settings.GroceryList_Consolidation;
            Fetch();
        }
        void ShowRecipesChanged(SettingChangedMessage message) {
            Fetch();
        }
        public bool CanPrint {
            get {
                return ViewModel.CanBeShared;
            }
        }
        public void Print() {
            if (ViewModel.CanBeShared) {
                var listName = ViewModel.Query.List.DisplayName;
                var text = GroceryListFormatter.Format(ViewModel.Collection.GroupedItems, listName, false);
                PrintService.Default.Print(text);
            }
        }
        void SearchBoxTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) {
            // Fetching only on a real change avoids refetching when the text is set to what the
            // query already holds.
            if (ViewModel.Query.SearchText != SearchBox.Text) {
                ViewModel.Query.SearchText = SearchBox.Text;
                Fetch();
            }
        }
        void ClearEntryText() {
            EntryText.SearchText = String.Empty;
        }
        void UpdateFiltersLabel() {
            // With no filters the label reads the FiltersLabel text followed by None; a purchased
            // filter and a recipe name both set give "label A, B".
            var label = $"{Strings.FiltersLabel} ";
            List<string> filters = new List<string> { };
            if (ViewModel.Query.Purchased != PurchasedFilter.All) {
                filters.Add(PurchasedFilters.DisplayName(ViewModel.Query.Purchased));
            }
            // NotRecipe shows its display name, while Recipe shows the chosen recipe's name
            // instead.
            if (ViewModel.Query.Recipe == RecipeFilter.NotRecipe) {
                filters.Add(RecipeFilters.DisplayName(RecipeFilter.NotRecipe));
            } else if (ViewModel.Query.Recipe == RecipeFilter.Recipe) {
                filters.Add(ViewModel.Query.RecipeName);
            }
            if (filters.Count == 0) {
                label += Strings.None;
            } else {
                label += String.Join(", ", filters);
            }
            FiltersButton.Content = label;
        }
        /// <summary>
        /// Selection comes from whichever control is visible; an unknown mode returns null rather
        /// than an empty list.
        /// </summary>
        List<ConsolidatedItem<GroceryItem>> GetSelectedItems() {
            var mode = ViewMode;
            switch (mode) {
            case GroceryListViewMode.Grid:
                return GridView.SelectedItems.OfType<ConsolidatedItemViewModel>().Select(viewModel => viewModel.Item).ToList();
            case GroceryListViewMode.List:
                return ListBox.SelectedItems.OfType<ConsolidatedItemViewModel>().Select(viewModel => viewModel.Item).ToList();
            default: return null;
            }
        }
        /// <summary>
        /// The context item is the row under the right-click, which may differ from the selection;
        /// null when the click was not on a row.
        /// </summary>
        ConsolidatedItem<GroceryItem> GetContextItem() {
            var mode = ViewMode;
            switch (mode) {
            case GroceryListViewMode.List:
                ConsolidatedItemViewModel listItem = contextMenu.GetClickedDataContext<RadListBoxItem>() as ConsolidatedItemViewModel;
                if (listItem == null) { return null; }
                return listItem.Item;
            case GroceryListViewMode.Grid:
                ConsolidatedItemViewModel gridItem = contextMenu.GetClickedDataContext<GridViewRowItem>() as ConsolidatedItemViewModel;
                if (gridItem == null) { return null; }
                return gridItem.Item;
            default: return null;
            }
        }
        public void SelectItem(GroceryItem item) {
            var collection = ViewModel.Collection as GroceryCollection;
            var consolidated = collection.FindConsolidated(item);
            if (consolidated == null) { return; }
            switch (ViewMode) {
            case GroceryListViewMode.List:
                // The list box items line up by index with the collection, so the consolidated
                // item's position picks its row; a negative index selects nothing.
                var index = collection.IndexOf(consolidated);
                if (index >= 0) {
                    var listItem = ViewModel.Items[index];
                    ListBox.SelectedItem = listItem;
                    ListBox.ScrollIntoView(listItem);
                }
                break;
            case GroceryListViewMode.Grid:
                var gridItem = ViewModel.GridCollection.FindViewModel(consolidated);
                GridView.SelectedItem = gridItem;
                GridView.ScrollIntoView(gridItem);
                break;
            }
        }
        void ClearChecked() {
            // The flag chooses checked items only (true) or the whole list (false).
            GroceryService.Default.ClearGroceryList(ViewModel.Query.List, true);
        }
        void ClearList() {
            GroceryService.Default.ClearGroceryList(ViewModel.Query.List, false);
        }
        void MoveCheckedToPantry() {
            PantryService.Default.MoveToPantry(ViewModel.Query.List, true);
        }
        void MoveListToPantry() {
            PantryService.Default.MoveToPantry(ViewModel.Query.List, false);
        }
    }
}
