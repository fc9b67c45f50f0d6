/*
 * Drives the grocery list page. On load it wires up the view model, the shared context menu, drag
 * and drop, message-bus subscriptions and saved settings; on unload it removes the subscriptions.
 * The same data appears in a list box when ViewMode is Disabled and in a grid when it is Enabled,
 * and selection, the clicked row and scrolling all branch on ViewMode. Filter, search, sort and
 * list changes update viewModel.ListContext and then call Fetch, and filter changes also refresh
 * the dropdown title. Deleting, clearing, exporting, printing and pantry transfers act either on
 * the selected groups or on the whole current list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using Telerik.Windows.Data;
using Telerik.Windows.DragDrop;

namespace Recipes
{
    public partial class GroceryListPage : ViewBase<IngredientListView>, IPrintable
    {
        /// <summary>
        /// Chooses which of the two views is visible and which one selection and scrolling read
        /// from. Cast to int, it also indexes the mode radio buttons and is stored as a setting.
        /// </summary>
        private ToggleState _viewMode;
        private ToggleState ViewMode
        {
            get => _viewMode;
            set => _viewMode = value;
        }

        public GroceryListPage()
        {
            // Keys are column unique names, and GroceryGridView_Sorting looks clicked columns up
            // here. The name column's unique name is set below from the same lookup, so it matches
            // its key.
            SortDescriptorsByUniqueName = new()
            {
                [ResourceStrings.Lookup(87450)] = new SortDescriptor<IngredientRow, bool>() { SortingExpression = x => x.IsChecked },
                [ResourceStrings.Lookup(86209)] = new SortDescriptor<IngredientRow, string>() { SortingExpression = x => x.IngredientName },
                [ResourceStrings.Lookup(86260)] = new SortDescriptor<IngredientRow, string>() { SortingExpression = x => x.Quantity },
                [ResourceStrings.Lookup(86253)] = new SortDescriptor<IngredientRow, string>() { SortingExpression = x => x.Instruction },
                [ResourceStrings.Lookup(92076)] = new SortDescriptor<IngredientRow, string>() { SortingExpression = x => x.RecipeNames }
            };

            InitializeComponent();

            nameColumn.UniqueName = ResourceStrings.Lookup(86209);

            AutomationExtensions.SetAutomationId(actionsDropDown, ResourceStrings.Lookup(91716));
            AutomationExtensions.SetAutomationId(clearStoreButton, ResourceStrings.Lookup(91767));
            AutomationExtensions.SetAutomationId(emptyStatePanel, ResourceStrings.Lookup(91865));
            AutomationExtensions.SetAutomationId(statusTextBlock, ResourceStrings.Lookup(91879));
            AutomationExtensions.SetAutomationId(searchAutoComplete, ResourceStrings.Lookup(91776));
            AutomationExtensions.SetAutomationId(filterDropDown, ResourceStrings.Lookup(91831));
            AutomationExtensions.SetAutomationId(addDropDown, ResourceStrings.Lookup(91814));
            AutomationExtensions.SetAutomationId(groceryGridView, ResourceStrings.Lookup(91482));
            AutomationExtensions.SetAutomationId(groceryListBox, ResourceStrings.Lookup(91472));
            AutomationExtensions.SetAutomationId(filterTextBox, ResourceStrings.Lookup(91439));
            GridViewExtensions.RefreshAutomationOnVisible(groceryGridView);
        }

        protected override void ControlLoaded(object sender, RoutedEventArgs e)
        {
            base.ControlLoaded(sender, e);
            HandleNoDataMessageChange();

            // Removing the handler before adding it keeps a single subscription if the control is
            // loaded more than once.
            emptyStatePanel.ButtonClicked -= HandleEmptyStateButtonClicked;
            emptyStatePanel.ButtonClicked += HandleEmptyStateButtonClicked;

            viewModel.PropertyChanged -= HandleViewModelPropertyChanged;
            viewModel.PropertyChanged += HandleViewModelPropertyChanged;

            // A new menu is created on each load and attached to both views.
            _uiSelectedGroceryItemsContextMenu = new RadContextMenu();
            _uiSelectedGroceryItemsContextMenu.Opened += Handle_GroceryItemsContextMenuOpened;
            RadContextMenu.SetContextMenu(groceryGridView, _uiSelectedGroceryItemsContextMenu);
            RadContextMenu.SetContextMenu(groceryListBox, _uiSelectedGroceryItemsContextMenu);

            DragDropManager.AddDragInitializeHandler(groceryListBox, HandleDragInitialize);
            DragDropManager.AddDragInitializeHandler(groceryGridView, HandleDragInitialize);

            // Filter and sort are restored from settings before Fetch and ApplySortAndGrouping, so
            // the first load already uses them.
            viewModel.ListContext.Presence = (ConflictPolicy)AppSettings2.GroceryListPurchasedFilter2;
            viewModel.ListContext.Sort = (RepositoryBase)AppSettings2.GrocerySortOrder2;

            Fetch();
            ApplySortAndGrouping();
            RefreshPaneTitle();
            viewModel.IngredientAdded += HandleIngredientAdded;

            // These three subscriptions are matched by Unsubscribe calls in ControlUnloaded.
            MessageBus.Instance.Subscribe<KeyHolder>(HandleGroceryConsolidationProgress, AppSettings2.Key.GroceryListConsolidation);
            MessageBus.Instance.Subscribe<KeyHolder>(HandleGroceryMealHtmlGenerationProgress, AppSettings2.Key.GroceryListShowRecipes);
            MessageBus.Instance.Subscribe<ItemAssignment>(HandleEntityActionReceived, typeof(ItemList));

            // ViewMode is forced to Disabled first, so SetItemSource runs only when the saved mode
            // differs; otherwise visibility is left as it is.
            ViewMode = ToggleState.Disabled;
            var savedViewMode = (ToggleState)AppSettings2.GroceryListView2;
            if (ViewMode != savedViewMode)
            {
                ViewMode = savedViewMode;
                SetItemSource();
            }

            // The saved mode, cast to int, indexes the panel's radio buttons, so their order has
            // to follow the ToggleState values.
            modeButtonPanel.ChildrenOfType<RadRadioButton>().ToList()[(int)ViewMode].IsChecked = true;

            groceryGridView.KeyboardCommandProvider = new CustomKeyboardCommandProvider(groceryGridView);

            // The column layout restored here is saved again in WindowClosing.
            LayoutStateManager.Instance.RestoreGridColumns(LayoutStateManager.Key.GroceryGridViewState, groceryGridView);

            searchAutoComplete.FilteringBehavior = new RecipeFilterBehavior();

            DataObject.AddPastingHandler(searchAutoComplete, HandlePasting);

            CommandBindings.Add(new CommandBinding(MiscCommands.Placeholder, HandleShowFrequentsExecuted));
        }

        private void HandleShowFrequentsExecuted(object sender, ExecutedRoutedEventArgs e)
            => HandleShowFrequentsExecute(e.Parameter as CatalogEntry);

        /// <summary>
        /// Returns without prompting when the parameter isn't a CatalogEntry or has no mapping.
        /// After confirmation it deletes the mapping and then cycles the search text through empty.
        /// </summary>
        private async void HandleShowFrequentsExecute(CatalogEntry parameter)
        {
            if (parameter?.Mapping == null)
                return;

            var result = await UIElementExtensions.ConfirmAsync(this, Strings.BrothText, Strings.MarinadeText, null, null);
            if (!result)
                return;

            parameter.Mapping.DeleteEntity();
            var text = searchAutoComplete.SearchText;
            searchAutoComplete.SearchText = "";
            searchAutoComplete.SearchText = text; // Simple way to invoke the filtering process
        }

        protected override void ControlUnloaded(object sender, RoutedEventArgs e)
        {
            if (viewModel != null)
                viewModel.IngredientAdded -= HandleIngredientAdded;

            DataObject.RemovePastingHandler(searchAutoComplete, HandlePasting);
            base.ControlUnloaded(sender, e);
            MessageBus.Instance.Unsubscribe<KeyHolder>(HandleGroceryConsolidationProgress, AppSettings2.Key.GroceryListConsolidation);
            MessageBus.Instance.Unsubscribe<KeyHolder>(HandleGroceryMealHtmlGenerationProgress, AppSettings2.Key.GroceryListShowRecipes);
            MessageBus.Instance.Unsubscribe<ItemAssignment>(HandleEntityActionReceived, typeof(ItemList));
        }

        /// <summary>
        /// Reacts only to notifications about the list being shown, matched by Id. A Pantry-kind
        /// notification, or a status equal to the looked-up value, switches the page to the default
        /// list.
        /// </summary>
        private void HandleEntityActionReceived(ItemAssignment notification)
        {
            if (viewModel == null || notification.Target is not ItemList p || p.Id != viewModel.ListContext.Unit.Id)
                return;

            if (notification.Kind == ListKind.Pantry || p.Status == ResourceStrings.Lookup(91229))
                SetStore(this, GroceryService.Instance.GetOrCreateDefaultList());
        }

        /// <summary>
        /// Column widths are saved only when the window closes, not on unload.
        /// </summary>
        protected override void WindowClosing(object sender, CancelEventArgs e)
        {
            base.WindowClosing(sender, e);
            LayoutStateManager.Instance.SaveColumnWidths(LayoutStateManager.Key.GroceryGridViewState, groceryGridView);
        }

        /// <summary>
        /// Handles the view-mode radio buttons; each button's Tag holds its ToggleState. The choice
        /// is stored so that ControlLoaded restores it.
        /// </summary>
        private void MillionaireView_Checked(object sender, RoutedEventArgs e)
        {
            var rrb = (RadRadioButton)sender;
            ViewMode = (ToggleState)rrb.Tag;
            SetItemSource();
            AppSettings2.GroceryListView2 = (int)ViewMode;
        }

        /// <summary>
        /// Disabled shows only the list box and Enabled shows only the grid; any other state passes
        /// false for both.
        /// </summary>
        private void SetItemSource()
        {
            UIElementExtensions.SetVisible(groceryListBox, ViewMode == ToggleState.Disabled);
            UIElementExtensions.SetVisible(groceryGridView, ViewMode == ToggleState.Enabled);
        }

        private void HandleIngredientAdded(object sender, EventArgs e)
        {
            ScrollToItem(viewModel.LastAddedIngredient);
        }

        /// <summary>
        /// Switches the page to another list, reloads it and records it as the last viewed list.
        /// The sender argument is not used.
        /// </summary>
        public void SetStore(object sender, ItemList data)
        {
            viewModel.ListContext.Unit = data;
            Fetch();
            AppSettings2.LastViewedGroceryList2 = data.Uid;
        }

        #region searching and filtering

        /// <summary>
        /// Enter with non-empty text adds the ingredients parsed from that text and clears the box;
        /// Enter on empty text does nothing.
        /// </summary>
        private void GrocerySearchBox_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && !string.IsNullOrEmpty(searchAutoComplete.SearchText))
            {
                viewModel.AddIngredientsFromText(searchAutoComplete.SearchText);
                ClearSearchTextBox();
            }
        }

        /// <summary>
        /// Only multi-line pastes are intercepted; text with zero or one non-empty line pastes
        /// normally into the box. For example, pasting two lines cancels the paste and adds both
        /// through AddIngredientsFromText.
        /// </summary>
        private void HandlePasting(object sender, DataObjectPastingEventArgs e)
        {
            // Passing true lets the data object convert text stored in other formats to Unicode
            // text.
            if (e.SourceDataObject.GetData(DataFormats.UnicodeText, true) is not string text)
                return;

            var strs = StringExtensions.ToNonEmptyLines(text);
            if (strs.Count <= 1)
                return;

            e.CancelCommand();
            viewModel.AddIngredientsFromText(text);
            ClearSearchTextBox();
        }

        /// <summary>
        /// Space with no modifiers toggles the flag on the selected groups, unless the key came
        /// from a button or text box, where Space has its own meaning. If every group is flagged,
        /// all are cleared; otherwise all are set, so two flagged and one unflagged become three
        /// flagged.
        /// </summary>
        private void ShowCategoryFilter_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Space || Keyboard.Modifiers != ModifierKeys.None || (e.OriginalSource is ButtonBase || e.OriginalSource is TextBoxBase))
                return;

            var menuGroups = GetSelectedGroceries();
            if (menuGroups.Count == 0)
                return;

            e.Handled = true;
            var toggleIsChecked = !menuGroups.All(x => x.IsFlagged);
            foreach (var menuGroup in menuGroups)
                menuGroup.IsFlagged = toggleIsChecked;
        }

        #endregion

        #region category filter

        /// <summary>
        /// Rebuilds both filter submenus each time it runs. The presence group gets one checkable
        /// item per category. The filter group gets the group-by options followed by one item per
        /// recipe name on the current list. A recipe item is checked only when group-by is Weekly
        /// and the category equals that recipe.
        /// </summary>
        private void LoadCategoryFilter(object sender, RoutedEventArgs e)
        {
            categoryGroup.Items.Clear();
            foreach (var category in CategoryTitles.AllCategories)
                ContextMenuExtensions.AddMenuItem(categoryGroup, CategoryTitles.GetTitle(category), HandleClickOnCategory, category, true, viewModel.ListContext.Presence == category, true);

            filterGroup.Items.Clear();
            foreach (var filter in GroupByLabels.GroupByOptions)
                ContextMenuExtensions.AddMenuItem(filterGroup, GroupByLabels.GetTitle(filter), HandleClickOnCategory, filter, true, viewModel.ListContext.GroupBy == filter, true);

            foreach (var recipe in Stores.RecipeEntries.FetchRecipeNames(viewModel.ListContext.Unit).ToList())
                ContextMenuExtensions.AddMenuItem(filterGroup, recipe, HandleClickOnCategory, recipe, true, viewModel.ListContext.GroupBy == ReminderRepeat.Weekly && viewModel.ListContext.Category == recipe, true);
        }

        /// <summary>
        /// Branches on the Tag type set in LoadCategoryFilter. A ConflictPolicy sets presence and
        /// stores it in settings, a ReminderRepeat sets group-by, and a string selects Weekly
        /// filtering by that recipe name. Group-by and recipe choices are not stored.
        /// </summary>
        private void HandleClickOnCategory(object sender, RoutedEventArgs e)
        {
            var item = (RadMenuItem)sender;
            if (item.Tag is ConflictPolicy category)
            {
                viewModel.ListContext.Presence = category;
                AppSettings2.GroceryListPurchasedFilter2 = (int)category;
            }
            else if (item.Tag is ReminderRepeat filter)
            {
                viewModel.ListContext.GroupBy = filter;
            }
            else if (item.Tag is string recipeName)
            {
                viewModel.ListContext.GroupBy = ReminderRepeat.Weekly;
                viewModel.ListContext.Category = recipeName;
            }

            RefreshPaneTitle();
            Fetch();
        }

        #region message received

        /// <summary>
        /// Copies the consolidation setting into the collection before refetching, so the reload
        /// uses it.
        /// </summary>
        private void HandleGroceryConsolidationProgress(KeyHolder notification)
        {
            (viewModel.Collection as EntityListModel).SelectedOnly = AppSettings2.GroceryListConsolidation2;
            Fetch();
        }

        private void HandleGroceryMealHtmlGenerationProgress(KeyHolder notification) => Fetch();

        #endregion

        #endregion

        #region drag and drop

        /// <summary>
        /// Drags all selected groups as one payload. The drag visual shows the ingredient name for
        /// a single item and a formatted count for more than one.
        /// </summary>
        private void HandleDragInitialize(object sender, DragInitializeEventArgs e)
        {
            var items = GetSelectedGroceries();
            var payload = DragDropPayloadManager.GeneratePayload(null);
            payload.SetData(RecipeItem.Separator, items);
            var dragVisual = new DragVisual
            {
                IsDraggingMultipleItems = items.Count > 1,
                Content = items.Count == 1 ? items[0].IngredientName : Strings.FormatRatingCount(items.Count),
                ContentTemplate = Application.Current.Resources[ResourceStrings.Lookup(171120)] as DataTemplate
            };

            e.AllowedEffects = DragDropEffects.Move | DragDropEffects.Scroll;
            e.Data = payload;
            e.DragVisual = dragVisual;
            // Offsets the visual by the drag's relative start point.
            e.DragVisualOffset = e.RelativeStartPoint;
            e.Handled = true;
        }

        #endregion

        #region print

        /// <summary>
        /// Available only once the view model has loaded; Print checks the same condition itself.
        /// </summary>
        public bool CanPrint => viewModel.IsLoaded;

        public void Print()
        {
            if (!viewModel.IsLoaded)
                return;

            var mealName = viewModel.ListContext.Unit.DisplayName;
            // HandleExport renders with the same call and arguments, so printed and mailed HTML
            // match.
            var htmlPage = RecipeExporter.RenderIngredientGroups(viewModel.Collection.Groups, mealName, false);
            PrintService.Instance.ShowHtmlAsync(htmlPage);
        }

        private void Print_Click(object sender, RoutedEventArgs e) => Print();

        #endregion

        #region search box

        /// <summary>
        /// Fetches only when the text differs from the stored search, so setting the same text
        /// again doesn't reload.
        /// </summary>
        private void RadSearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (viewModel.ListContext.Search != filterTextBox.Text)
            {
                viewModel.ListContext.Search = filterTextBox.Text;
                Fetch();
            }
        }

        /// <summary>
        /// Replaces the grid's built-in sorting for columns that have a descriptor in
        /// SortDescriptorsByUniqueName; other columns sort normally. Each click cycles the column
        /// from None to Ascending to Descending and back to None, and None restores the default
        /// grouping and sorting. A sorted column replaces all sort descriptors, so only one column
        /// sorts at a time while the group descriptors stay.
        /// </summary>
        private void GroceryGridView_Sorting(object sender, GridViewSortingEventArgs e)
        {
            var uniqueName = e.Column.UniqueName;
            if (uniqueName == null || !SortDescriptorsByUniqueName.TryGetValue(uniqueName, out var nextSortDescriptor))
                return;

            e.Cancel = true;
            if (e.OldSortingState == SortingState.None)
                e.NewSortingState = SortingState.Ascending;
            else if (e.OldSortingState == SortingState.Ascending)
                e.NewSortingState = SortingState.Descending;
            else
                e.NewSortingState = SortingState.None;

            // DeferRefresh batches the clear and the add into one refresh, and the early return
            // still disposes it through using.
            using (groceryGridView.DeferRefresh())
            {
                if (e.NewSortingState == SortingState.None)
                {
                    ApplySortAndGrouping();
                    return;
                }

                groceryGridView.SortDescriptors.Clear();
                // The same descriptor instance is reused across clicks; only its direction
                // changes.
                nextSortDescriptor.SortDirection = e.NewSortingState == SortingState.Ascending ? ListSortDirection.Ascending : ListSortDirection.Descending;
                groceryGridView.SortDescriptors.Add(nextSortDescriptor);
            }
        }

        private void ClearSearchTextBox() => searchAutoComplete.SearchText = "";

        #endregion
        #region view and ui

        /// <summary>
        /// Builds the filter dropdown text from fixed strings plus up to two criteria. The first is
        /// the presence filter when it is not default; the second is either the Daily label or, for
        /// Weekly, the recipe name. With no criteria it appends None; otherwise the criteria are
        /// joined with a looked-up separator.
        /// </summary>
        private void RefreshPaneTitle()
        {
            var paneTitle = Strings.ShoppingListText + ResourceStrings.Lookup(170763);
            var additionalCriteria = new List<string>(2);
            if (viewModel.ListContext.Presence != default)
                additionalCriteria.Add(CategoryTitles.GetTitle(viewModel.ListContext.Presence));

            if (viewModel.ListContext.GroupBy == ReminderRepeat.Daily)
                additionalCriteria.Add(GroupByLabels.GetTitle(ReminderRepeat.Daily));
            else if (viewModel.ListContext.GroupBy == ReminderRepeat.Weekly)
                additionalCriteria.Add(viewModel.ListContext.Category);

            if (additionalCriteria.Count == 0)
                paneTitle += ResourceStrings.Lookup(170753) + Strings.None;
            else
                paneTitle += ResourceStrings.Lookup(170753) + string.Join(ResourceStrings.Lookup(170807), additionalCriteria);

            filterDropDown.Content = paneTitle;
        }

        /// <summary>
        /// Returns the groups behind the selected rows of the visible view. For a mode other than
        /// Disabled or Enabled it returns null rather than an empty list.
        /// </summary>
        private List<IngredientGroup2<RecipeItem>> GetSelectedGroceries()
        {
            var mode = ViewMode;
            if (mode == ToggleState.Disabled)
                return groceryListBox.SelectedItems.OfType<IngredientRow>().Select(x => x.Entry).ToList();
            
            if (mode == ToggleState.Enabled)
                return groceryGridView.SelectedItems.OfType<IngredientRow>().Select(x => x.Entry).ToList();

            return null;
        }

        /// <summary>
        /// Reads the row under the last click on the shared context menu.
        /// </summary>
        private IngredientGroup2<RecipeItem> GetOpenedGroceryItem()
        {
            var mode = ViewMode;
            if (mode == ToggleState.Disabled)
                return (ContextMenuExtensions.GetClickedDataContext<RadListBoxItem>(_uiSelectedGroceryItemsContextMenu) as IngredientRow)?.Entry;
            
            if (mode == ToggleState.Enabled)
                return (ContextMenuExtensions.GetClickedDataContext<GridViewRowItem>(_uiSelectedGroceryItemsContextMenu) as IngredientRow)?.Entry;

            return null;
        }

        /// <summary>
        /// Finds the entry for the ingredient, then selects and scrolls to it in the visible view;
        /// an ingredient with no entry does nothing. The list box branch uses the entry's index in
        /// the collection to pick from viewModel.Items, so both must keep the same order.
        /// </summary>
        public void ScrollToItem(RecipeItem ingredient)
        {
            var collection = viewModel.Collection as EntityListModel;
            var model = collection.FindEntry(ingredient);
            if (model == null)
                return;

            var mode = ViewMode;
            if (mode == ToggleState.Disabled)
            {
                var index = collection.IndexOf(model);
                if (index >= 0)
                {
                    var listBoxItem = viewModel.Items[index];
                    groceryListBox.SelectedItem = listBoxItem;
                    groceryListBox.ScrollIntoView(listBoxItem);
                }
            }
            else if (mode == ToggleState.Enabled)
            {
                // The grid branch looks up its own row object through GridCollection instead.
                var row = viewModel.GridCollection.FindRow(model);
                groceryGridView.SelectedItem = row;
                groceryGridView.ScrollIntoView(row);
            }
        }

        /// <summary>
        /// Calls the update directly when already on the UI thread; otherwise it queues the update
        /// on the dispatcher before the empty-state panel is touched.
        /// </summary>
        private void HandleViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (Dispatcher.CheckAccess())
            {
                HandleNoDataMessageChange();
                return;
            }

            Dispatcher.BeginInvoke(new Action(HandleNoDataMessageChange));
        }

        /// <summary>
        /// Chooses between two empty-state texts. When the view model hides everything, the panel
        /// shows the item count and a button title; otherwise it shows fixed text and sets the
        /// button title to null.
        /// </summary>
        private void HandleNoDataMessageChange()
        {
            if (viewModel.IsHidingEverything)
            {
                emptyStatePanel.Title = Strings.CategoryPickerText;
                emptyStatePanel.Description = ListDisplayRules.FormatAisleLabel(viewModel.ItemCount);
                emptyStatePanel.ButtonTitle = Strings.AisleText;
                return;
            }

            emptyStatePanel.Title = Strings.CategoryNameText;
            emptyStatePanel.Description = Strings.CategoryEditorText;
            emptyStatePanel.ButtonTitle = null;
        }

        /// <summary>
        /// Asks ListDisplayRules for the next presence value, then refreshes the title and the
        /// data. The result is not stored in settings.
        /// </summary>
        private void TogglePurchasedFilter_Click(object sender, RoutedEventArgs e)
        {
            viewModel.ListContext.Presence = ListDisplayRules.ToggleSortOrder(viewModel.ListContext.Presence);
            RefreshPaneTitle();
            Fetch();
        }

        #endregion

        /// <summary>
        /// Flattens the selected groups into their member items, so deletion covers every
        /// underlying item. With no items, no confirmation is shown.
        /// </summary>
        private void ConfirmDelete_Click(object sender, RoutedEventArgs e)
        {
            var items = new List<RecipeItem>();
            foreach (var group in GetSelectedGroceries())
            {
                foreach (var item in group.Members)
                    items.Add(item);
            }

            if (items.Count > 0)
                this.ConfirmDelete(items, Strings.FlourText, Strings.DoughText);
        }

        /// <summary>
        /// Cancels the grid's own delete, so rows are removed only through the confirmation path.
        /// </summary>
        private void HandleGridViewDeleting(object sender, GridViewDeletingEventArgs e)
        {
            e.Cancel = true;
            ConfirmDelete_Click(sender, e);
        }

        private void HandleDeleteCommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            ConfirmDelete_Click(sender, e);
        }

        /// <summary>
        /// The headers include the selected count, and both pantry items are enabled only when
        /// something is selected. Copying to the clipboard needs loaded data.
        /// </summary>
        private void CheckClearMenuItems(object sender, RoutedEventArgs e)
        {
            var selected = GetSelectedGroceries();
            var header = $"{Strings.SendReminderText}{ResourceStrings.Lookup(94343)}{selected.Count}{ResourceStrings.Lookup(171100)}";
            moveSelectedToPantryMenuItem.Header = header;
            moveSelectedToPantryMenuItem.IsEnabled = selected.Count > 0;
            copySelectedToPantryMenuItem.Header = header;
            copySelectedToPantryMenuItem.IsEnabled = selected.Count > 0;
            copyToClipboardMenuItem.IsEnabled = viewModel.IsLoaded;
        }

        /// <summary>
        /// Removal runs on a worker thread after confirmation. This passes true to
        /// RemoveItemsFromList, while ClearAll passes false.
        /// </summary>
        private async void ClearCompleted_Click(object sender, RoutedEventArgs e)
        {
            if (await UIElementExtensions.ConfirmAsync(this, Strings.MarketText, Strings.GroceryText, null, null))
                await Task.Run(() => GroceryService.Instance.RemoveItemsFromList(viewModel.ListContext.Unit, true));
        }

        private async void ClearAll_Click(object sender, RoutedEventArgs e)
        {
            if (await UIElementExtensions.ConfirmAsync(this, Strings.CategoryFilterText, Strings.AisleText, null, null))
                await Task.Run(() => GroceryService.Instance.RemoveItemsFromList(viewModel.ListContext.Unit, false));
        }

        private void HandleEmptyStateButtonClicked()
        {
            ClearStore_Click(this, null);
        }

        /// <summary>
        /// Captures the list and the filter state before the background removal. Afterwards the
        /// filter is reset to default only if it was non-default and the page still shows the same
        /// list, so switching lists during the wait doesn't reset the new one.
        /// </summary>
        private async void ClearStore_Click(object sender, RoutedEventArgs e)
        {
            if (!await UIElementExtensions.ConfirmAsync(this, Strings.CategoryFilterText, Strings.AisleText, null, null))
                return;

            var store = viewModel.ListContext.Unit;
            var resetCategory = viewModel.ListContext.Presence != ListDisplayRules.GetDefaultSortOrder();
            await Task.Run(() => GroceryService.Instance.RemoveItemsFromList(store, false));

            if (resetCategory && ReferenceEquals(viewModel.ListContext.Unit, store))
            {
                viewModel.ListContext.Presence = ListDisplayRules.GetDefaultSortOrder();
                RefreshPaneTitle();
                Fetch();
            }
        }

        /// <summary>
        /// These wrappers pass their flags to ListStateView_Click in the order selectedOnly,
        /// purchasedOnly, copy.
        /// </summary>
        private void ShowWishlistOrPurchased_Click(object sender, RoutedEventArgs e) => ListStateView_Click(false, true, false);

        private void ShowAll_Click(object sender, RoutedEventArgs e) => ListStateView_Click(false, false, false);

        private void ShowWishlistOrPurchasedAndExport_Click(object sender, RoutedEventArgs e) => ListStateView_Click(true, false, false);

        private void ShowWishlistOrPurchasedAndCopyToClipboard_Click(object sender, RoutedEventArgs e) => ListStateView_Click(false, true, true);

        private void ShowAllAndExport_Click(object sender, RoutedEventArgs e) => ListStateView_Click(false, false, true);

        private void ShowAllAndCopyToClipboard_Click(object sender, RoutedEventArgs e) => ListStateView_Click(true, false, true);

        private void CopyToClipboard_Click(object sender, RoutedEventArgs e)
        {
            if (!viewModel.IsLoaded)
                return;

            // Nothing is copied and no toast is shown when the joined text is empty or the
            // clipboard write fails.
            var text = RecipeExporter.JoinIngredientNames(viewModel.Collection.Groups);
            if (string.IsNullOrEmpty(text))
                return;

            if (ClipboardHelper.SetText(text, out _))
                ToastPopup.ShowToast(Strings.CookbookVersionText, this, null, null);
        }

        private void HandleExport(object sender, RoutedEventArgs e)
        {
            if (!viewModel.IsLoaded)
                return;

            var mealName = viewModel.ListContext.Unit.DisplayName;
            var html = RecipeExporter.RenderIngredientGroups(viewModel.Collection.Groups, mealName, false);
            MailSender.Send(mealName, html, null);
        }

        /// <summary>
        /// Checks the sort-mode item whose Tag equals the current sort and unchecks all the others.
        /// </summary>
        private void RefreshViewAccordingToMillionaireViewMode(object sender, RoutedEventArgs e)
        {
            for (var i = 0; i < sortModeGroup.Items.Count; i++)
            {
                var menuItem = (RadMenuItem)sortModeGroup.Items[i];
                var target = (RepositoryBase)menuItem.Tag;
                menuItem.IsChecked = viewModel.ListContext.Sort == target;
            }
        }

        /// <summary>
        /// Stores the new sort in settings, then reapplies grouping before fetching.
        /// </summary>
        private void ChangeMillionaireViewMode(object sender, RoutedEventArgs e)
        {
            var item = (RadMenuItem)sender;
            viewModel.ListContext.Sort = (RepositoryBase)item.Tag;
            AppSettings2.GrocerySortOrder2 = (int)viewModel.ListContext.Sort;
            ApplySortAndGrouping();
            Fetch();
        }
    }
}
