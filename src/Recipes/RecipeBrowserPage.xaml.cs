/*
 * Shows recipe query results in one of three layouts: a tree list box for MediaKind.Image, an
 * images list box for MediaKind.Images, and a grid page for MediaKind.Video. Each control is
 * created on first use and inserted into contentGrid just before header. ChangeLayout binds only
 * the visible control to "Query.Results" and unbinds the others. One shared context menu serves
 * all three controls and is rebuilt each time it opens. Its handlers read the selection through
 * _SelectedItemsInView and _ClickedItem, which dispatch on _Layout. Search, filter and sort
 * handlers edit viewModel.QuerySettings, refresh the header labels and then call Fetch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Paprika.Shared.Billing;
using Paprika.Shared.Models;

namespace Recipes
{
    /// <summary>
    /// Recipes view, with its different layouts (list, grid, images).
    /// </summary>
    public partial class RecipeBrowserPage : RecipeListView
    {
        /// <summary>
        /// Current layout. Its int value is persisted in AppSettings2.RecipesView2. ControlLoaded
        /// also uses it as an index into the radio buttons of categoryButtonsPanel, so the
        /// MediaKind values must follow the order of those buttons.
        /// </summary>
        private MediaKind _layout;
        /// <summary>
        /// Shared by all three layout controls. _AddRadControlToGrid and _GridView attach it, and
        /// ListContextMenuOpen clears and refills it on every opening.
        /// </summary>
        private Telerik.Windows.Controls.RadContextMenu _contextMenu;
        /// <summary>
        /// Null until _TreeListBox first runs. That happens when the Image layout is shown or when
        /// its selection is read.
        /// </summary>
        private Telerik.Windows.Controls.RadListBox? _treeListBox;
        /// <summary>
        /// Null until _ImagesListBox first runs for the Images layout.
        /// </summary>
        private System.Windows.Controls.ListBox? _griddlerItemsControl;
        /// <summary>
        /// Null until _GridView first runs. CategorySelected, ChangeLayout, ListContextMenuOpen and
        /// DeselectItems test it for null so the grid is not created just to be touched.
        /// </summary>
        private RecipeGridPage _gridControl;
        /// <summary>
        /// Set by ItemsKeyDown when the menu is opened from the keyboard, and cleared by
        /// ListContextMenuClosed. While it is true, _ClickedItem returns the first selected item
        /// instead of the element under the mouse.
        /// </summary>
        private bool _contextMenuOpen;
        /// <summary>
        /// Saved search in effect, or null. ApplySearchQuery sets it and CancelSearch clears it.
        /// ShowSelectedCategoryRadioButton and UpdateIndexingText choose their display from it.
        /// </summary>
        private SearchQuery _selectedQuery;
        /// <summary>
        /// Set while CookbookClicked waits for a background reassignment, so further cookbook
        /// clicks return at once until it finishes.
        /// </summary>
        private bool _fetching;

        private MediaKind _Layout { get { return _layout; } set { _layout = value; } }

        /// <summary>
        /// True only when the single-value filter is RecipeFilter2.Favorite. In that case the
        /// context menu offers only RemoveFromTrashClicked, and RecipeClicked shows a message
        /// instead of opening a recipe.
        /// </summary>
        private bool _IsTrashCategory => viewModel.QuerySettings.SingleValue is RecipeFilter2 filter && filter == RecipeFilter2.Favorite;

        /// <summary>
        /// The sort menu is hidden in the Video layout and under the Easy and Medium filters. Any
        /// other RecipeFilter2, or a single value that is not a RecipeFilter2 (including null),
        /// shows it.
        /// </summary>
        private bool _ShowSortMenu
        {
            get
            {
                if (_Layout == MediaKind.Video) { return false; }
                if (viewModel.QuerySettings.SingleValue is RecipeFilter2 filter)
                {
                    return filter != RecipeFilter2.Easy && filter != RecipeFilter2.Medium;
                }
                return true;
            }
        }

        /// <summary>
        /// Creates a new recipes view control.
        /// </summary>
        public RecipeBrowserPage()
        {
            // Must run before the calls below, because they reference named XAML elements that
            // InitializeComponent creates.
            InitializeComponent();
            // Each automation id comes from a numbered ResourceStrings lookup rather than a
            // literal.
            AutomationExtensions.SetAutomationId(addDropDown, ResourceStrings.Lookup(77082));
            AutomationExtensions.SetAutomationId(toggleSearchButton, ResourceStrings.Lookup(77112));
            AutomationExtensions.SetAutomationId(helpButton, ResourceStrings.Lookup(77091));
            AutomationExtensions.SetAutomationId(moreDropDown, ResourceStrings.Lookup(81701));
            AutomationExtensions.SetAutomationId(filterButton, ResourceStrings.Lookup(81868));
            AutomationExtensions.SetAutomationId(matchModeDropDown, ResourceStrings.Lookup(81909));
            AutomationExtensions.SetAutomationId(emptyTrashButton, ResourceStrings.Lookup(81814));
            AutomationExtensions.SetAutomationId(header, ResourceStrings.Lookup(80975));
            AutomationExtensions.SetAutomationId(searchTextBox, ResourceStrings.Lookup(80962));
            AutomationExtensions.SetAutomationId(cookbookText, ResourceStrings.Lookup(81009));
            AutomationExtensions.SetAutomationId(headerDropDown, ResourceStrings.Lookup(80922));
        }

        /// <summary>
        /// Called when the page or tab that the recipes screen is displayed on gets control.
        /// </summary>
        protected override void ControlLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Gives the base class the XAML text box. ApplySearchQuery later casts SearchBox back
            // to TextBox to clear it.
            SearchBox = searchTextBox;

            // Common context menu w/ delete, mail, etc. that appears when clicking with right mouse button
            _contextMenu = new Telerik.Windows.Controls.RadContextMenu();
            // The menu must exist before any layout control is built, because _AddRadControlToGrid
            // and _GridView attach this instance to each new control.
            _contextMenu.Opened += ListContextMenuOpen;
            _contextMenu.Closed += ListContextMenuClosed;

            // ChangeLayout and the radio-button check below read _Layout, and nothing in this
            // method assigns it. It comes from RestoreQuerySettings, which reads
            // AppSettings2.RecipesView2.
            base.ControlLoaded(sender, e);

            // Depending on UseSearchCookbooks, the header button either cancels the active search
            // or publishes a DownloadItem.
            header.ButtonClicked += ShortcutClick;
            ChangeNoSearchSettings();
            // Creates and binds the control for the current layout. The other layouts stay
            // uncreated.
            ChangeLayout();
            // Checks the button at position (int)_Layout. If the stored value is not a valid index
            // into the RadRadioButton children, the list indexer throws.
            Telerik.Windows.Controls.ChildrenOfTypeExtensions.ChildrenOfType<Telerik.Windows.Controls.RadRadioButton>(categoryButtonsPanel).ToList()[(int)_Layout].IsChecked = true;
        }

        #region - Layout setup -

        /// <summary>
        /// Builds the Image layout's tree list box once and caches it in _treeListBox, so later
        /// calls return the same instance. Only this control is also published as the base class's
        /// RecipeListBox.
        /// </summary>
        private Telerik.Windows.Controls.RadListBox _TreeListBox()
        {
            if (_treeListBox != null) { return _treeListBox; }

            // Profiling covers the first creation only; cached calls return above before reaching
            // this point.
            using (Profiler.Begin2("RecipesView.TreeListBox", null))
            {
            _treeListBox = new Telerik.Windows.Controls.RadListBox();
            _treeListBox.Name = "treeListBox";
            // FindResource throws when a key is absent, so these style and template keys must
            // exist in the page's resources or above it.
            _treeListBox.Style = (System.Windows.Style)FindResource("TreeListBox");
            _treeListBox.ItemTemplate = (System.Windows.DataTemplate)FindResource("TreeItemTemplate");
            _treeListBox.ItemContainerStyle = (System.Windows.Style)FindResource("TreeListItemStyle");
            AutomationExtensions.SetAutomationId(_treeListBox, ResourceStrings.Lookup(80734));
            // Recycling virtualization reuses item containers while scrolling. A container
            // therefore shows different recipes over time and must not keep per-item state.
            System.Windows.Controls.VirtualizingPanel.SetIsVirtualizing(_treeListBox, true);
            System.Windows.Controls.VirtualizingPanel.SetVirtualizationMode(_treeListBox, System.Windows.Controls.VirtualizationMode.Recycling);
            // With horizontal scrolling disabled, items are laid out to the list's width instead
            // of growing sideways.
            System.Windows.Controls.ScrollViewer.SetHorizontalScrollBarVisibility(_treeListBox, System.Windows.Controls.ScrollBarVisibility.Disabled);
            // Places the control in contentGrid, attaches the shared menu and the key handler, and
            // enables the scroll and items-source behaviours.
            _AddRadControlToGrid(_treeListBox);
            RecipeListBox = _treeListBox;
            // Drags from this list go to OnDragInitialize, which reads the selection of whichever
            // layout is current.
            Telerik.Windows.DragDrop.DragDropManager.AddDragInitializeHandler(_treeListBox, OnDragInitialize);

            return _treeListBox;
            }
        }

        /// <summary>
        /// Lazily creates the photo gallery Griddler.
        /// </summary>
        private System.Windows.Controls.ListBox _ImagesListBox()
        {
            // Same create-once pattern as _TreeListBox, for the Images layout.
            if (_griddlerItemsControl != null) { return _griddlerItemsControl; }

            using (Profiler.Begin2("RecipesView.Images", null))
            {
            _griddlerItemsControl = new System.Windows.Controls.ListBox();
            _griddlerItemsControl.Name = "griddlerListBox";
            _griddlerItemsControl.ItemTemplate = (System.Windows.DataTemplate)FindResource("ImagesItemTemplate");
            _griddlerItemsControl.ItemContainerStyle = (System.Windows.Style)FindResource("ImagesItemContainerStyle");
            _griddlerItemsControl.ItemsPanel = (System.Windows.Controls.ItemsPanelTemplate)FindResource("ImgagesItemsPanel");
            _griddlerItemsControl.BorderThickness = new System.Windows.Thickness(0);
            System.Windows.Controls.VirtualizingPanel.SetIsVirtualizing(_griddlerItemsControl, true);
            System.Windows.Controls.VirtualizingPanel.SetVirtualizationMode(_griddlerItemsControl, System.Windows.Controls.VirtualizationMode.Recycling);
            // Scrolling moves by whole items rather than pixels.
            System.Windows.Controls.VirtualizingPanel.SetScrollUnit(_griddlerItemsControl, System.Windows.Controls.ScrollUnit.Item);
            // With deferred scrolling, the view updates only when the scroll thumb is released,
            // not while it is being dragged.
            System.Windows.Controls.ScrollViewer.SetIsDeferredScrollingEnabled(_griddlerItemsControl, true);
            System.Windows.Controls.ScrollViewer.SetHorizontalScrollBarVisibility(_griddlerItemsControl, System.Windows.Controls.ScrollBarVisibility.Disabled);
            AutomationExtensions.SetAutomationId(_griddlerItemsControl, ResourceStrings.Lookup(80803));
            _AddRadControlToGrid(_griddlerItemsControl);
            // Uses the same drag hook as the tree list box, so either list can start a drag of its
            // selection.
            Telerik.Windows.DragDrop.DragDropManager.AddDragInitializeHandler(_griddlerItemsControl, OnDragInitialize);

            return _griddlerItemsControl;
            }
        }

        /// <summary>
        /// Shared setup for the two list layouts. Inserting at header's index puts the control
        /// earlier in Children. Children that share a cell and z-index are drawn in order, so
        /// header stays drawn above it.
        /// </summary>
        private void _AddRadControlToGrid(System.Windows.Controls.ItemsControl radControl)
        {
            contentGrid.Children.Insert(contentGrid.Children.IndexOf(header), radControl);

            // All layouts share one menu, so ListContextMenuOpen builds the same menu whichever
            // control was right-clicked.
            Telerik.Windows.Controls.RadContextMenu.SetContextMenu(radControl, _contextMenu);
            // Only the two list layouts get ItemsKeyDown. The Video grid handles Delete through
            // its Deleting event instead.
            radControl.KeyDown += ItemsKeyDown;

            ScrollToTopBehavior.SetScrollToTop(radControl, true);
            ViewBase<RecipeListViewModel>.WatchItemsSource(radControl);
        }


        /// <summary>
        /// Creates the Video layout's grid page once. The menu and drag hook attach to its inner
        /// RecipeGrid, not to the page.
        /// </summary>
        private RecipeGridPage _GridView()
        {
            if (_gridControl != null) { return _gridControl; }

            using (Profiler.Begin2("RecipesView.GridView", null))
            {
            _gridControl = new RecipeGridPage();
            // Same placement as the list controls: inserted before header so header is drawn on
            // top.
            contentGrid.Children.Insert(contentGrid.Children.IndexOf(header), _gridControl);

            Telerik.Windows.Controls.RadContextMenu.SetContextMenu(_gridControl.RecipeGrid, _contextMenu);
            Telerik.Windows.DragDrop.DragDropManager.AddDragInitializeHandler(_gridControl.RecipeGrid, OnDragInitialize);
            // Routes the grid's own delete action to GridDeletingElement, which cancels it and
            // goes through ConfirmDelete instead.
            _gridControl.RecipeGrid.Deleting += GridDeletingElement;

            return _gridControl;
            }
        }
        #endregion

        #region - Event Handlers -
        /// <summary>
        /// Shows or hides one list control. A null argument means the control was never created,
        /// and ChangeLayout passes the raw field for hidden layouts, so nothing is built only to be
        /// hidden.
        /// </summary>
        private void SetGridOrList(System.Windows.Controls.ItemsControl? gridOrList, bool visible)
        {
            if (gridOrList == null) { return; }

            UIElementExtensions.SetVisible(gridOrList, visible);
            if (!visible)
            {
                // ClearValue removes the binding as well, so a hidden list holds no items and
                // stops following Query.Results. Showing it again rebinds it below.
                gridOrList.ClearValue(System.Windows.Controls.ItemsControl.ItemsSourceProperty);
                return;
            }

            // The binding is added only when none is present, so showing an already bound list
            // does not replace its binding. The path resolves against the control's DataContext.
            if (System.Windows.Data.BindingOperations.GetBinding(gridOrList, System.Windows.Controls.ItemsControl.ItemsSourceProperty) == null)
            {
                gridOrList.SetBinding(System.Windows.Controls.ItemsControl.ItemsSourceProperty, new System.Windows.Data.Binding("Query.Results"));
            }
        }

        /// <summary>
        /// Called before items are dragged with left mouse click. Populates drag data.
        /// </summary>
        protected override void OnDragInitialize(object? sender, Telerik.Windows.DragDrop.DragInitializeEventArgs e)
        {
            // The selection comes from the current layout's control, so a drag carries every
            // selected recipe, not only the one under the mouse.
            var selectedItems = _SelectedItemsInView();
            InitializeDrag(selectedItems, e);
        }

        /// <summary>
        /// Called when a category or filter is chosen.
        /// </summary>
        public override void CategorySelected(object sender, object category)
        {
            // Grid column sorting is reset only if the grid was ever created.
            _gridControl?.ClearSorting();
            base.CategorySelected(sender, category);

            // Uses the incoming category argument rather than QuerySettings to decide whether the
            // trash controls apply.
            bool isTrash = category is RecipeFilter2 filter && filter == RecipeFilter2.Favorite;
            UIElementExtensions.SetVisible(emptyTrashButton, isTrash);
            UIElementExtensions.SetVisible(headerDropDown, _ShowSortMenu);
            viewModel.IsTrashCategory = isTrash;
            // The search header is refreshed only while a search is active, because only then does
            // it display filter details.
            if (viewModel.QuerySettings.UseSearchCookbooks)
            {
                ShowSelectedCategoryRadioButton();
            }
        }

        /// <summary>
        /// Each radio button's Tag holds its MediaKind. Clicking the button of the current layout
        /// returns early, so nothing is rebuilt or saved.
        /// </summary>
        private void TreeOrGridSelected(object? sender, System.Windows.RoutedEventArgs e)
        {
            var radio = (Telerik.Windows.Controls.RadRadioButton)sender!;
            var newLayout = (MediaKind)(radio.Tag!);
            if (newLayout == _Layout) { return; }

            _Layout = newLayout;
            ChangeLayout();

            // Stores the int value that RestoreQuerySettings reads back into _Layout.
            AppSettings2.RecipesView2 = (int)_Layout;
            // Only a switch to the Video layout triggers a Fetch here.
            if (_Layout == MediaKind.Video) { Fetch(); }
        }

        /// <summary>
        /// Shows the list, grid or images control for the current layout.
        /// </summary>
        private void ChangeLayout()
        {
            // These two flags are set from the same layout tests in RestoreQuerySettings.
            viewModel.RowsShowCategories = _Layout == MediaKind.Image;
            viewModel.ShowCookbookNames = _Layout == MediaKind.Video;
            // For the visible layout the getter creates the control if needed; hidden layouts get
            // the raw field, possibly null. Example: switching from Image to Video hides and
            // unbinds the existing tree list, skips the uncreated images list, and then creates
            // the grid below.
            SetGridOrList(_Layout == MediaKind.Image ? _TreeListBox() : _treeListBox, _Layout == MediaKind.Image);
            SetGridOrList(_Layout == MediaKind.Images ? _ImagesListBox() : _griddlerItemsControl, _Layout == MediaKind.Images);

            if (_Layout == MediaKind.Video)
            {
                var rgv = _GridView().RecipeGrid;
                UIElementExtensions.SetVisible(_gridControl, true);
                // RecipeGrid binds through DataControl.ItemsSourceProperty rather than
                // ItemsControl's, so it is handled here instead of in SetGridOrList, with the same
                // bind-only-once rule.
                if (System.Windows.Data.BindingOperations.GetBinding(rgv, Telerik.Windows.Controls.DataControl.ItemsSourceProperty) == null)
                {
                    rgv.SetBinding(Telerik.Windows.Controls.DataControl.ItemsSourceProperty, new System.Windows.Data.Binding("Query.Results"));
                }
            }
            else if (_gridControl != null)
            {
                // Hiding the grid also clears its ItemsSource, so it keeps no results while
                // another layout is shown.
                UIElementExtensions.SetVisible(_gridControl, false);
                _gridControl.RecipeGrid.ClearValue(Telerik.Windows.Controls.DataControl.ItemsSourceProperty);
            }

            // _ShowSortMenu depends on the layout, so the sort menu must be re-evaluated after
            // every change.
            UIElementExtensions.SetVisible(headerDropDown, _ShowSortMenu);
        }

        /// <summary>
        /// Sets the header texts. The title is fixed, while the description and button title follow
        /// UseSearchCookbooks. It is called on load, on starting or cancelling a search, and when a
        /// saved search is applied.
        /// </summary>
        private void ChangeNoSearchSettings()
        {
            header.Title = Strings.RetryMessageText;
            header.Description = viewModel.QuerySettings.UseSearchCookbooks ? Strings.AddCategoryText : Strings.AddRecipeInstruction;
            header.ButtonTitle = viewModel.QuerySettings.UseSearchCookbooks ? Strings.RemoveCategoryText : Strings.RenameCategoryText;
        }

        /// <summary>
        /// The header button has two roles. With a search active it cancels the search; otherwise
        /// it publishes a DownloadItem with Medium quality and every other argument null or false.
        /// </summary>
        private void ShortcutClick()
        {
            if (viewModel.QuerySettings.UseSearchCookbooks)
            {
                CancelSearch();
            }
            else
            {
                MessageBus.Instance.Publish<DownloadItem>(new DownloadItem(ImageQuality.Medium, null, false, false, false, null));
            }
        }

        /// <summary>
        /// Opens the selected recipe from a list layout. Under the Favorite filter it shows a
        /// message and opens nothing.
        /// </summary>
        private void RecipeClicked(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_IsTrashCategory)
            {
                UIElementExtensions.ShowMessage(this, Strings.ReleaseText, null);
                return;
            }

            // Every layout other than Images reads the tree list box. If that box was never
            // created, or its selection is not a Recipe4, item is null and nothing opens.
            var item = (_Layout == MediaKind.Images ? ((System.Windows.Controls.Primitives.Selector)_griddlerItemsControl!)?.SelectedItem : _treeListBox?.SelectedItem) as Recipe4;
            if (item != null)
            {
                ParentHost.ApplyRecipeAsync(item);
            }
        }

        /// <summary>
        /// Enter opens the selected recipe. The Apps key, or Shift+F10 with no other modifier,
        /// opens the shared menu from the keyboard. Ctrl+Shift+F10 does not match, because
        /// Modifiers must equal Shift exactly.
        /// </summary>
        private void ItemsKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                // The key is marked handled before acting, so the list does not process it as
                // well.
                e.Handled = true;
                RecipeClicked(sender, e);
            }
            else if (e.Key == System.Windows.Input.Key.Apps ||
                    (e.Key == System.Windows.Input.Key.F10 && System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Shift))
            {
                e.Handled = true;

                System.Windows.Controls.Primitives.Selector? lb = sender as System.Windows.Controls.Primitives.Selector;
                // ContainerFromItem returns null when the selected item has no realized container,
                // for example after virtualization recycled it. The menu is then placed at the
                // list itself.
                System.Windows.UIElement? itemElement = lb?.SelectedItem != null ?
                    lb.ItemContainerGenerator.ContainerFromItem(lb.SelectedItem) as System.Windows.UIElement :
                    null;

                // The flag must be set before IsOpen. Setting IsOpen raises Opened, whose handler
                // calls _ClickedItem, and that method must already know to use the selection.
                _contextMenuOpen = true;
                _contextMenu.PlacementTarget = itemElement ?? lb;
                _contextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                _contextMenu.IsOpen = true;
            }
        }

        /// <summary>
        /// Users without a subscription that permits acting get a modeless purchase window. Others
        /// get an edit panel with a null editor.
        /// </summary>
        private void NewRecipeClicked(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!SubscriptionManager.Instance.CanAct())
            {
                new PurchaseWindow(Stage.Third, false, null, null, false) { Owner = (System.Windows.Controls.ContentControl)System.Windows.Window.GetWindow(this) }.Show();
                return;
            }

            ParentHost.ShowRecipeEditPanel(null, false);
        }

        private void AddFromPhotosClicked(object sender, System.Windows.RoutedEventArgs e)
        {
            // HandleLink receives a callback that re-runs this handler. When it returns false, the
            // handler stops here.
            if (!LinkRouter.HandleLink(this, SearchResultKind.Category, () => AddFromPhotosClicked(sender, e))) { return; }

            PhotoFileDialog.OpenAndAddPhotos(this, null, true);
        }

        private void AddMenuOpened(object sender, System.Windows.RoutedEventArgs e)
        {
            // Re-evaluated on every opening, so the import item follows whatever the clipboard
            // currently holds.
            importMenuItem.IsEnabled = ClipboardHelper.ContainsText();
        }

        /// <summary>
        /// Runs in order: the link gate, a fresh clipboard read, a user confirmation showing the
        /// text, and then the import.
        /// </summary>
        private async void ImportFromClipboardClicked(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!LinkRouter.HandleLink(this, SearchResultKind.Rating, () => ImportFromClipboardClicked(sender, e))) { return; }

            var text = ClipboardHelper.GetText();
            // The clipboard may have changed since the menu opened, so empty text is checked again
            // here.
            if (string.IsNullOrEmpty(text)) { return; }

            if (!await ConfirmClipboardImport(text)) { return; }

            await ImportRecipeText(text);
        }

        /// <summary>
        /// Shows the full clipboard text read-only in a wrapping box between 500x300 and 700x500.
        /// The returned task is true only when the user confirms.
        /// </summary>
        private Task<bool> ConfirmClipboardImport(string text)
        {
            var textBox = new System.Windows.Controls.TextBox { Text = text };
            textBox.IsReadOnly = true;
            textBox.TextWrapping = System.Windows.TextWrapping.Wrap;
            textBox.AcceptsReturn = true;
            textBox.VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto;
            textBox.HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled;
            textBox.MinWidth = 500;
            textBox.MinHeight = 300;
            textBox.MaxWidth = 700;
            textBox.MaxHeight = 500;
            return MessageDialogs.ConfirmAsync(textBox, Strings.PhotoDeleteText, System.Windows.Window.GetWindow(this), Strings.LogText, Strings.PrivacyText);
        }

        private async Task ImportRecipeText(string text)
        {
            try
            {
                // The subscription check sits inside the try, so the finally block still runs
                // StopBusy when this check returns early.
                if (!SubscriptionManager.Instance.CanAct())
                {
                    new PurchaseWindow(Stage.Third, false, null, null, false) { Owner = (System.Windows.Controls.ContentControl)System.Windows.Window.GetWindow(this) }.Show();
                    return;
                }

                StartBusy(Strings.AboutText);
                // Yielding at Background priority lets the dispatcher finish higher-priority work,
                // such as rendering the busy indicator, before the upload begins.
                await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);

                var collection = await ApiClient.Instance.UploadWithKey(text, null);
                StopBusy();
                // A null result, null Recipes or an empty list all lead to the alert. When several
                // recipes come back, only the first is used.
                if (collection?.Recipes != null && collection.Recipes.Count > 0)
                {
                    var parsed = collection.Recipes.First();
                    // A fresh editor is created and its Data filled from the parsed recipe. Its
                    // panel opens below for the user to finish.
                    var editor = new RecipeEditor(null);
                    var recipe = editor.Data;
                    recipe.Name = parsed.Name;
                    recipe.PrepTime = parsed.PrepTime;
                    recipe.CookTime = parsed.CookTime;
                    recipe.TotalTime = parsed.TotalTime;
                    recipe.Servings = parsed.Servings;
                    // Each list is joined with a separator from ResourceStrings, and a null list
                    // becomes an empty string. Example: ingredients ["a", "b"] become "a", the
                    // separator, then "b".
                    recipe.Ingredients = string.Join(ResourceStrings.Lookup(69857), parsed.Ingredients ?? new List<string>());
                    recipe.Directions = string.Join(ResourceStrings.Lookup(69779), parsed.Instructions ?? new List<string>());
                    ParentHost?.ShowRecipeEditPanel(editor, false);
                }
                else
                {
                    MessageDialogs.ShowSimpleAlert(Strings.AboutLicenseText, Strings.AboutAppText, null);
                }
            }
            catch (Exception ex)
            {
                StopBusy();
                TraceLog.LogError(ResourceStrings.Lookup(69774), ex);
                if (ex is ApiErrorException apiError)
                {
                    // API errors show their own message. The title depends on whether ErrorCode
                    // equals RateLimitedCode; any other exception gets a generic alert.
                    MessageDialogs.ShowSimpleAlert(apiError.Message, apiError.ErrorCode == ApiErrorException.RateLimitedCode ? Strings.SharingStatusText : Strings.TermsText, null);
                }
                else
                {
                    MessageDialogs.ShowSimpleAlert(Strings.AboutLicenseText, Strings.TermsText, null);
                }
            }
            finally
            {
                StopBusy();
            }
        }

        /// <summary>
        /// Besides the base behaviour, it shows the active-search border and refreshes both header
        /// areas.
        /// </summary>
        protected override void StartSearch()
        {
            base.StartSearch();
            UIElementExtensions.SetVisible(searchActiveBorder, true);
            ShowSelectedCategoryRadioButton();
            ChangeNoSearchSettings();
        }

        protected override void CancelSearch()
        {
            // Only when a saved search is applied are its criteria cleared and the sort and layout
            // reloaded from the stored settings. All of this happens before the base class
            // cancels.
            if (_selectedQuery != null)
            {
                _selectedQuery = null;
                viewModel.QuerySettings.Criteria = null;
                RestoreQuerySettings();
            }

            base.CancelSearch();
            UIElementExtensions.SetVisible(searchActiveBorder, false);
            ChangeNoSearchSettings();
        }

        /// <summary>
        /// Saving a search requires Difficulty access; without it, a purchase window opens instead.
        /// </summary>
        private async void SaveSearchClicked(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!PurchaseAccess.HasAccess(SearchResultKind.Difficulty))
            {
                new PurchaseWindow(Stage.Second, false, SearchResultKind.Difficulty, null, false) { Owner = (System.Windows.Controls.ContentControl)System.Windows.Window.GetWindow(this) }.Show();
                return;
            }

            // The query is built from the current text and fields, plus the criteria of any
            // applied saved search.
            var query = SearchQuery.Create(viewModel.QuerySettings.SearchText, viewModel.QuerySettings.SearchFields, _selectedQuery?.Criteria);
            if (_selectedQuery != null)
            {
                // When a saved search is being edited, its name, SinceDate and Identifier carry
                // over into the new query.
                query.Name = _selectedQuery.Name;
                query.SinceDate = _selectedQuery.SinceDate;
                query.Identifier = _selectedQuery.Identifier;
            }

            var editorWindow = new RecipeEditorWindow(query);
            editorWindow.Owner = (System.Windows.Controls.ContentControl)System.Windows.Window.GetWindow(this);
            var result = await editorWindow.ShowDialogAsync();
            // Comparing with true is needed because the dialog returns a nullable bool. Null or
            // false both count as cancelled.
            if (result == true && editorWindow.Result != null)
            {
                ApplySearchQuery(editorWindow.Result);
            }
        }

        /// <summary>
        /// Puts a saved search into effect. It enters search mode if needed, replaces free text
        /// with the query's criteria, sets the sort, requests a cookbook sync, refreshes the header
        /// and fetches.
        /// </summary>
        private void ApplySearchQuery(SearchQuery query)
        {
            // Assigned before StartSearch, because StartSearch calls
            // ShowSelectedCategoryRadioButton, which must already see the saved query.
            _selectedQuery = query;
            if (!viewModel.QuerySettings.UseSearchCookbooks)
            {
                StartSearch();
            }

            viewModel.QuerySettings.Criteria = query.Criteria;
            // The view-model text and the text box are both cleared, so only the criteria restrict
            // results.
            viewModel.QuerySettings.SearchText = "";
            ((System.Windows.Controls.TextBox)SearchBox).Text = "";
            // With a SinceDate its value becomes the sort. Without one, sort and layout come back
            // from the stored settings.
            if (query.SinceDate.HasValue)
            {
                viewModel.QuerySettings.Sort = query.SinceDate.Value;
            }
            else
            {
                RestoreQuerySettings();
            }

            CookbookSync.RequestSync(query.Criteria);
            UpdateIndexingText();
            ShowSelectedCategoryRadioButton();
            ChangeNoSearchSettings();
            Fetch();
        }

        /// <summary>
        /// Visible only while a saved search is applied and CookbookSync is running.
        /// </summary>
        private void UpdateIndexingText()
        {
            indexingText.Visibility = _selectedQuery != null && CookbookSync.IsRunning ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// Re-evaluates the indexing label whenever the base class reports an indexing state
        /// change.
        /// </summary>
        protected override void MetadataIndexingChanged(ToggleState2 state)
        {
            base.MetadataIndexingChanged(state);
            UpdateIndexingText();
        }

        /// <summary>
        /// The dialog starts from the current category selection, restricted to the searched
        /// cookbooks. Only a true result stores the new selection and fetches.
        /// </summary>
        private async void FilterCategoriesClicked(object sender, System.Windows.RoutedEventArgs e)
        {
            var dialog = new ChooseCategoriesWindow(Priority.Medium);
            dialog.Selection = viewModel.QuerySettings.MultiValue;
            dialog.Filter = CookbookSelection.OfMany(viewModel.QuerySettings.SearchCookbooks);
            dialog.Owner = (System.Windows.Controls.ContentControl)System.Windows.Window.GetWindow(this);
            var result = await dialog.ShowDialogAsync();
            if (result == true)
            {
                viewModel.QuerySettings.MultiValue = dialog.Selection;
                ShowSelectedCategoryRadioButton();
                Fetch();
            }
        }

        /// <summary>
        /// Only a confirmed dialog stores the new cookbooks. If any chosen category falls outside
        /// them, the category selection resets to All before the fetch.
        /// </summary>
        private async void ChooseCookbooksClicked(object sender, System.Windows.RoutedEventArgs e)
        {
            var dialog = new CookbookSelectionWindow();
            dialog.SelectedCookbooks = viewModel.QuerySettings.SearchCookbooks;
            dialog.Owner = (System.Windows.Controls.ContentControl)System.Windows.Window.GetWindow(this);
            var result = await dialog.ShowDialogAsync();
            if (result != true) { return; }

            viewModel.QuerySettings.SearchCookbooks = dialog.SelectedCookbooks;
            // Example: a category from cookbook A is chosen, and the search is narrowed to
            // cookbook B. The check fails, so the categories reset to All.
            if (!CategoriesMatchCookbooks())
            {
                viewModel.QuerySettings.MultiValue = RecipeFilter2.All;
            }
            ShowSelectedCategoryRadioButton();
            Fetch();
        }

        /// <summary>
        /// Whether all chosen categories belong to the chosen search cookbooks.
        /// </summary>
        private bool CategoriesMatchCookbooks()
        {
            // With no cookbook restriction, or with a MultiValue that is not a non-empty list of
            // categories, every category is treated as matching.
            if (!viewModel.QuerySettings.HasSearchCookbooks) { return true; }

            var categories = viewModel.QuerySettings.MultiValue as List<RecipeCategory>;
            if (categories == null || categories.Count == 0) { return true; }

            // A hash set of the searched cookbook uids makes each category lookup constant time.
            var cookbookUids = viewModel.QuerySettings.SearchCookbooks.Select(o => o.Uid).ToHashSet();
            // A null CookbookUid stands for the default cookbook. Example: searching only cookbook
            // A with categories [A, null] matches only if the default cookbook's uid is A.
            return categories.All(o => cookbookUids.Contains(o.CookbookUid ?? CookbookManager.Instance.GetOrCreateDefaultCookbook().Uid));
        }

        /// <summary>
        /// Item 0 stands for match-all and item 1 for the other mode, so exactly one of the two is
        /// checked. The menu must keep that order.
        /// </summary>
        private void MatchModeMenuOpened(object sender, System.Windows.RoutedEventArgs e)
        {
            (matchModeMenu.Items[0] as Telerik.Windows.Controls.RadMenuItem).IsChecked = viewModel.QuerySettings.MatchAllCategories;
            (matchModeMenu.Items[1] as Telerik.Windows.Controls.RadMenuItem).IsChecked = !viewModel.QuerySettings.MatchAllCategories;
        }

        private void MatchModeClicked(object sender, Telerik.Windows.RadRoutedEventArgs e)
        {
            var item = (Telerik.Windows.Controls.RadMenuItem)e.OriginalSource;
            // Match-all is chosen only when the clicked item is the first menu item; any other
            // item turns it off.
            viewModel.QuerySettings.MatchAllCategories = item == matchModeMenu.Items[0] as Telerik.Windows.Controls.RadMenuItem;
            ShowSelectedCategoryRadioButton();
            Fetch();
        }

        /// <summary>
        /// Every item's Tag must hold a ShoppingField, or the cast throws. The check marks mirror
        /// SearchFields membership.
        /// </summary>
        private void CategoryFilterMenuOpened(object sender, System.Windows.RoutedEventArgs e)
        {
            for (int i = 0; i < categoryFilterMenu.Items.Count; i++)
            {
                var item = (Telerik.Windows.Controls.RadMenuItem)categoryFilterMenu.Items[i];
                var field = (ShoppingField)item.Tag;
                item.IsChecked = viewModel.QuerySettings.SearchFields.Contains(field);
            }
        }

        private void CategoryFilterClicked(object sender, System.Windows.RoutedEventArgs e)
        {
            // Clicking toggles the field: it is removed if present and added if absent.
            var field = (ShoppingField)((Telerik.Windows.Controls.RadMenuItem)e.OriginalSource).Tag;
            if (viewModel.QuerySettings.SearchFields.Contains(field))
            {
                viewModel.QuerySettings.SearchFields.Remove(field);
            }
            else
            {
                viewModel.QuerySettings.SearchFields.Add(field);
            }

            ShowSelectedCategoryRadioButton();
            Fetch();
            // Persists the names of every active field after the fetch has been started.
            AppSettings2.RecipeSearchContext2 = viewModel.QuerySettings.SearchFields.Select(o => ColumnExtensions.GetName(o)).ToList();
        }

        /// <summary>
        /// Updates the search header with the current filters or saved search.
        /// </summary>
        private void ShowSelectedCategoryRadioButton()
        {
            // The header has two modes. With a saved search it shows a title line; otherwise it
            // shows the field, category, cookbook and match-mode labels.
            bool hasQuery = _selectedQuery != null;
            defaultHeaderPanel.Visibility = hasQuery ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            searchTitleText.Visibility = hasQuery ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            toggleSearchButton.Content = hasQuery ? Strings.EighthText : Strings.QuarterText;

            if (hasQuery)
            {
                string filterText = RecipeExtensions.FormatFilter(_selectedQuery.Criteria);
                // A non-empty name is followed by a separator and the filter text. Without a name,
                // only the filter text is shown.
                searchTitleText.Text = !string.IsNullOrEmpty(_selectedQuery.Name) ? _selectedQuery.Name + ResourceStrings.Lookup(80585) + filterText : filterText;
                UpdateIndexingText();
                return;
            }

            indexingText.Visibility = System.Windows.Visibility.Collapsed;
            var titles = new List<string>();
            // Titles follow ColumnSelection.AllColumns order, not the order in which fields were
            // toggled. Example: enabling field C and then field A still lists A before C.
            foreach (var field in ColumnSelection.AllColumns)
            {
                if (viewModel.QuerySettings.SearchFields.Contains(field))
                {
                    titles.Add(ColumnExtensions.GetTitle(field));
                }
            }
            categoriesText.Text = string.Join(ResourceStrings.Lookup(80630), titles);
            selectedCategoryText.Text = RecipeCategory.GetTitle(viewModel.QuerySettings.MultiValue);
            cookbookText.Text = RecipeFilter3.GetCookbookLabel(viewModel.QuerySettings.SearchCookbooks);

            var categories = viewModel.QuerySettings.MultiValue as List<RecipeCategory>;
            // All and any give the same result for a single category, so the match-mode control
            // appears only with two or more.
            bool showMatchMode = categories != null && categories.Count >= 2;
            UIElementExtensions.SetVisible(categoryMatchLabel, showMatchMode);
            UIElementExtensions.SetVisible(matchModeDropDown, showMatchMode);
            matchModeDropDown.Content = viewModel.QuerySettings.MatchAllCategories ? Strings.AllCategories : Strings.EmptyCookbookText;
        }

        /// <summary>
        /// After confirmation, deletes every recipe in the current collection that has InTrash set.
        /// Each deletion is followed by a Pantry ItemAssignment message.
        /// </summary>
        private async void EmptyTrashClicked(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!await UIElementExtensions.ConfirmAsync(this, Strings.GarnishText, Strings.PlatingText, null, null)) { return; }

            // The collection is flattened on the UI thread, before the background task starts.
            var items = viewModel.Collection.Flatten();
            await Task.Run(() =>
            {
                foreach (Recipe4 recipe in items)
                {
                    if (recipe.InTrash)
                    {
                        recipe.DeleteEntity();
                        MessageBus.Instance.Publish(new ItemAssignment(recipe, ListKind.Pantry, true), typeof(Recipe4));
                    }
                }
            });
        }

        /// <summary>
        /// Each sort item's Tag holds a RecipeSortKey and is checked when it equals SortField. The
        /// direction items are checked from Sort.Descending.
        /// </summary>
        private void SortMenuOpened(object sender, System.Windows.RoutedEventArgs e)
        {
            for (int i = 0; i < sortMenuGroup.Items.Count; i++)
            {
                var item = (Telerik.Windows.Controls.RadMenuItem)sortMenuGroup.Items[i];
                var key = (RecipeSortKey)item.Tag;
                item.IsChecked = viewModel.QuerySettings.SortField == key;
            }

            // ascendingMenuItem is checked when Descending is true. This matches
            // SortDirectionClicked, which treats a click on ascendingMenuItem as descending.
            ascendingMenuItem.IsChecked = viewModel.QuerySettings.Sort.Descending;
            descendingMenuItem.IsChecked = !viewModel.QuerySettings.Sort.Descending;
        }

        private void SortKeyClicked(object sender, System.Windows.RoutedEventArgs e)
        {
            var item = (Telerik.Windows.Controls.RadMenuItem)sender;
            // A new key is applied with a null direction. The direction then comes from
            // SortOrder2's handling of null.
            ApplySort(new SortOrder2((RecipeSortKey)item.Tag, null));
        }

        private void SortDirectionClicked(object sender, System.Windows.RoutedEventArgs e)
        {
            bool descending = sender == ascendingMenuItem;
            // If the direction would not change, nothing is saved and nothing is fetched.
            if (descending == viewModel.QuerySettings.Sort.Descending) { return; }

            ApplySort(new SortOrder2(viewModel.QuerySettings.Sort.Field, descending));
        }

        private void ApplySort(SortOrder2 sort)
        {
            viewModel.QuerySettings.Sort = sort;
            // Stores the encoded form, which RestoreQuerySettings decodes with
            // SortOrder2.FromEncoded.
            AppSettings2.RecipeSortOrder2 = (int)sort.Encoded;
            Fetch();
        }

        /// <summary>
        /// Called when context menu is open over recipe list / tree / gridview
        /// </summary>
        private void ListContextMenuOpen(object? sender, System.Windows.RoutedEventArgs e)
        {
            // In the grid, the right-clicked row is selected first, so the selection and the
            // clicked item agree before the menu is built.
            if (_gridControl != null)
            {
                GridViewExtensions.SelectClickedRow(_gridControl.RecipeGrid);
            }

            ContextMenuExtensions.ClearItems(_contextMenu);
            var contextItem = _ClickedItem();
            var items = _SelectedItemsInView();

            // Returning after ClearItems leaves the menu empty when no recipe was clicked or
            // nothing is selected.
            if (contextItem == null || items.Count == 0) { return; }

            if (_IsTrashCategory)
            {
                ContextMenuExtensions.AddMenuItem(_contextMenu, Strings.TimerStopText, RemoveFromTrashClicked, null, false, false, true);
                return;
            }

            // Open, edit, duplicate, meal plan, favorite and pin need exactly one recipe. Example:
            // with three selected, the menu offers print, email, share, ingredients, export, the
            // category item, the cookbook submenu and delete.
            if (items.Count == 1)
            {
                ContextMenuExtensions.AddMenuItem(_contextMenu, Strings.StepDurationText, OpenRecipeClicked, null, false, false, true);
                ContextMenuExtensions.AddSeparator(_contextMenu);
                ContextMenuExtensions.AddMenuItem(_contextMenu, Strings.TrendingText, EditRecipeClicked, null, false, false, true);
            }

            ContextMenuExtensions.AddMenuItem(_contextMenu, Strings.TimerResetText, PrintClicked, null, false, false, true);
            ContextMenuExtensions.AddMenuItem(_contextMenu, Strings.Email, EmailRecipesClicked, null, false, false, true);
            ContextMenuExtensions.AddMenuItem(_contextMenu, Strings.SearchSharedText, ShareRecipesClicked, null, false, false, true);

            if (items.Count == 1)
            {
                ContextMenuExtensions.AddMenuItem(_contextMenu, Strings.StepTitleText, DuplicateRecipeClicked, null, false, false, true);
            }

            ContextMenuExtensions.AddSeparator(_contextMenu);
            ContextMenuExtensions.AddMenuItem(_contextMenu, Strings.StepTemperatureText, IngredientsClicked, null, false, false, true);

            if (items.Count == 1)
            {
                ContextMenuExtensions.AddMenuItem(_contextMenu, Strings.StepImageText, MealPlanClicked, null, false, false, true);

                // The flag picks the label and is passed as the item's Tag, which FavoriteClicked
                // reads back as the previous state.
                bool onFavorites = Stores.MealGroupService.IsRecipeDeleted(contextItem);
                ContextMenuExtensions.AddMenuItem(_contextMenu, onFavorites ? Strings.StepTimerText : Strings.StepNoteText, FavoriteClicked, onFavorites, false, false, true);

                // Any non-null pin state counts as pinned. The flag is stored in the Tag for
                // PinClicked.
                bool pinned = PinManager.Instance.GetPinState(contextItem) != null;
                ContextMenuExtensions.AddMenuItem(_contextMenu, pinned ? Strings.DuplicateEntryText : Strings.InvalidInputText, PinClicked, pinned, false, false, true);
            }

            ContextMenuExtensions.AddSeparator(_contextMenu);
            ContextMenuExtensions.AddMenuItem(_contextMenu, Strings.TimerStartText + ResourceStrings.Lookup(80629), ExportRecipesClicked, null, false, false, true);
            ContextMenuExtensions.AddSeparator(_contextMenu);

            // The add-to-category item appears only when the current single-value filter is a
            // RecipeCategory, and its label includes that category's name.
            var activeCategory = viewModel.QuerySettings.SingleValue as RecipeCategory;
            if (activeCategory != null)
            {
                var infoMenuItemText = string.Format(Strings.AboutVersionText, activeCategory.DisplayName);
                ContextMenuExtensions.AddMenuItem(_contextMenu, infoMenuItemText, AddToCategoryClicked, null, false, false, true);
            }

            _AddCookbookMenu();

            ContextMenuExtensions.AddSeparator(_contextMenu);
            ContextMenuExtensions.AddMenuItem(_contextMenu, Strings.MarinadeText, DeleteKeyClicked, null, false, false, true);
        }

        private void EditRecipeClicked(object sender, System.Windows.RoutedEventArgs e)
        {
            var recipe = _ClickedItem();
            if (recipe != null)
            {
                ParentHost.ShowRecipeEditPanel(new RecipeEditor(recipe), false);
                DeselectItems();
            }
        }

        /// <summary>
        /// The copy is made inside RunImport's callback, so the editor opens only when that
        /// callback runs.
        /// </summary>
        private void DuplicateRecipeClicked(object sender, System.Windows.RoutedEventArgs e)
        {
            var recipe = _ClickedItem();
            if (recipe != null)
            {
                PhotoImporter.RunImport(new List<Recipe4> { recipe }, () =>
                {
                    var editor = RecipeEditor.CreateCopy(recipe);
                    ParentHost.ShowRecipeEditPanel(editor, false);
                    DeselectItems();
                }, System.Windows.Window.GetWindow(this));
            }
        }

        private void OpenRecipeClicked(object sender, System.Windows.RoutedEventArgs e)
        {
            var recipe = _ClickedItem();
            if (recipe != null)
            {
                ParentHost.ApplyRecipeAsync(recipe);
            }
            // The selection is cleared even when no recipe was found.
            DeselectItems();
        }

        private void DeleteKeyClicked(object sender, System.Windows.RoutedEventArgs e)
        {
            var selectedItems = _SelectedItemsInView();
            if (selectedItems.Count > 0)
            {
                // ConfirmDelete receives the whole selection; for recipes, the work happens in the
                // DeleteObjects override below.
                this.ConfirmDelete(selectedItems, null, null);
            }
        }

        private void AddToCategoryClicked(object sender, System.Windows.RoutedEventArgs e)
        {
            _SelectedItemsInView();
            // The category comes from the current single-value filter. Without one, the click does
            // nothing.
            var category = viewModel.QuerySettings.SingleValue as RecipeCategory;
            if (category != null)
            {
                var recipes = _SelectedItemsInView();
                // The selection is read on the UI thread before the task starts. The task is not
                // awaited, so DeselectItems runs straight away.
                Task.Run(() =>
                {
                    // Derived recipes are replaced by their stored versions. Each recipe returned
                    // by ForEachRecipe gets its field set to the category's Uid and a Custom
                    // ItemAssignment message.
                    foreach (var recipe in Stores.MealGroupService.ForEachRecipe(recipes.Select(_BaseRecipe), o => Stores.MealGroupService.SetRecipeField(o, category.Uid), false))
                    {
                        MessageBus.Instance.Publish(new ItemAssignment(recipe, ListKind.Custom, true), typeof(Recipe4));
                    }
                });
                DeselectItems();
            }
        }

        private void FavoriteClicked(object sender, System.Windows.RoutedEventArgs e)
        {
            // The Tag holds the state at the time the menu was built, so the new state is its
            // opposite.
            bool onFavorites = (bool)((Telerik.Windows.Controls.RadMenuItem)sender).Tag;
            var recipe = _ClickedItem();
            recipe.OnFavorites = !onFavorites;
            Stores.MealGroupService.SetRecipeMadeIt(recipe);

            // Derived recipes are announced through their stored version, looked up by Id.
            var target = recipe.IsDerived ? Stores.MealGroupService.GetById(recipe.Id) : recipe;
            MessageBus.Instance.Publish(new ItemAssignment(target, ListKind.Custom, true), typeof(Recipe4));
        }

        /// <inheritdoc/>
        protected override void DeleteObjects<T>(System.Collections.Generic.List<T> items)
        {
            // Recipes are not deleted here. Each one has InTrash set and is saved, and
            // EmptyTrashClicked removes them later. Items that are not Recipe4 make the Cast
            // throw.
            System.Threading.Tasks.Task.Run(() =>
            {
                foreach (var recipe in Stores.MealGroupService.ForEachRecipe(items.Cast<Recipe4>(), o =>
                {
                    o.InTrash = true;
                    Stores.MealGroupService.SetRecipeRead(o);
                }, true))
                {
                    MessageBus.Instance.Publish(new ItemAssignment(recipe, ListKind.Custom, true), typeof(Recipe4));
                }
            });
            DeselectItems();
        }

        private void RemoveFromTrashClicked(object sender, System.Windows.RoutedEventArgs e)
        {
            var recipes = _SelectedItemsInView();
            Task.Run(() =>
            {
                // Mirrors DeleteObjects with InTrash cleared, moving the selected recipes back out
                // of the trash.
                foreach (var recipe in Stores.MealGroupService.ForEachRecipe(recipes.Cast<Recipe4>(), o =>
                {
                    o.InTrash = false;
                    Stores.MealGroupService.SetRecipeRead(o);
                }, true))
                {
                    MessageBus.Instance.Publish(new ItemAssignment(recipe, ListKind.Custom, true), typeof(Recipe4));
                }
            });
            DeselectItems();
        }

        private void PinClicked(object sender, System.Windows.RoutedEventArgs e)
        {
            bool pinned = (bool)((Telerik.Windows.Controls.RadMenuItem)sender).Tag;
            var recipe = _ClickedItem();
            // Derived recipes are swapped for their stored version, so the pin is applied to that
            // stored record.
            if (recipe.IsDerived)
            {
                recipe = Stores.MealGroupService.GetById(recipe.Id);
            }

            // The Tag holds the pin state at the time the menu was built, so a pinned recipe is
            // unpinned and any other recipe is pinned with default PinInfo.
            if (pinned)
            {
                PinManager.Instance.Unpin(recipe);
                return;
            }

            PinManager.Instance.Pin(recipe, new PinInfo());
        }

        private async void IngredientsClicked(object sender, System.Windows.RoutedEventArgs e)
        {
            // Derived recipes are resolved to their stored versions before they go to the picker.
            // The selection is cleared only after the dialog closes.
            var recipes = _SelectedItemsInView().Select(_BaseRecipe);
            await new IngredientPickerWindow { Ingredients = recipes.ToList(), Owner = (System.Windows.Controls.ContentControl)System.Windows.Window.GetWindow(this) }.ShowDialogAsync();
            DeselectItems();
        }

        private async void MealPlanClicked(object sender, System.Windows.RoutedEventArgs e)
        {
            var recipe = _ClickedItem();
            await new MealEntryDialog(MealPlanEntry.EntryKind.Recipe) { SelectedRecipe = recipe, Owner = (System.Windows.Controls.ContentControl)System.Windows.Window.GetWindow(this) }.ShowDialogAsync();
            DeselectItems();
        }

        private async void PrintClicked(object sender, System.Windows.RoutedEventArgs e)
        {
            var recipes = _SelectedItemsInView();
            // Print receives the recipes exactly as selected, without resolving derived ones, and
            // the selection is kept afterwards.
            await new PrintDialog { Documents = recipes, Owner = (System.Windows.Controls.ContentControl)System.Windows.Window.GetWindow(this) }.ShowDialogAsync();
        }

        private void EmailRecipesClicked(object sender, System.Windows.RoutedEventArgs e)
        {
            var recipes = _SelectedItemsInView().Select(_BaseRecipe).ToList();
            if (recipes.Count == 0) { return; }

            // The owner window is looked up on the UI thread, because SendEmail runs on a pool
            // thread where WPF elements cannot be accessed.
            var owner = System.Windows.Window.GetWindow(this);
            PhotoImporter.RunImport(recipes, () => Task.Run(() => SendEmail(recipes, owner)), owner);
            DeselectItems();
        }

        /// <summary>
        /// Builds the mail for the given recipes and opens it on the UI thread.
        /// </summary>
        private void SendEmail(List<Recipe4> recipes, System.Windows.Window owner)
        {
            try
            {
                string body = null;
                var export = new RecipeExport(recipes);
                string subject = null;
                var settings = new AppSettings();
                settings.Alignment = ShareMethod.Email;
                settings.Font = MealSlot.Dinner;
                settings.Spacing = 0.10m;

                if (recipes.Count == 1)
                {
                    var recipe = recipes[0];
                    subject = recipe.DisplayName;
                    body = RecipeExporter.RenderRecipeList(new long[] { recipe.Id }, settings);
                    export = new RecipeExport(recipe);
                }
                else
                {
                    subject = Strings.FormatLinkCount(recipes.Count);
                    body = string.Format(Strings.TimerAlarmText, recipes.Count);
                }

                // Send is queued on the UI thread without waiting, so exceptions it throws there
                // never reach this catch.
                Dispatcher.BeginInvoke(new Action(() => MailSender.Send(subject, body, export)));
            }
            catch (Exception ex)
            {
                TraceLog.LogError(ex.Message);
                MessageDialogs.ShowSimpleAlert(ex.Message, null, owner);
            }
        }

        private async void ShareRecipesClicked(object sender, System.Windows.RoutedEventArgs e)
        {
            // Sharing requires the mode to be exactly Premium. Every other mode gets a purchase
            // window.
            if (SubscriptionManager.Instance.CurrentMode != PurchaseMode.Premium)
            {
                new PurchaseWindow(Stage.Second, false, SearchResultKind.Other, null, false) { Owner = (System.Windows.Controls.ContentControl)System.Windows.Window.GetWindow(this) }.Show();
                return;
            }

            await new ShareRecipesDialog(_SelectedItemsInView()) { Owner = (System.Windows.Controls.ContentControl)System.Windows.Window.GetWindow(this) }.ShowDialogAsync();
        }

        private void ExportRecipesClicked(object sender, System.Windows.RoutedEventArgs e)
        {
            var recipes = _SelectedItemsInView().Select(_BaseRecipe).ToList();
            if (recipes.Count == 0) { return; }

            // The export dialog opens inside RunImport's callback, while DeselectItems runs as
            // soon as RunImport returns.
            PhotoImporter.RunImport(recipes, async () =>
            {
                await new ExportDialog { Source = ItemFlag.On, Recipes = recipes, Owner = (System.Windows.Controls.ContentControl)System.Windows.Window.GetWindow(this) }.ShowDialogAsync();
            }, System.Windows.Window.GetWindow(this));
            DeselectItems();
        }

        private void _AddCookbookMenu()
        {
            var cookbookMenuItem = ContextMenuExtensions.AddMenuItem(_contextMenu, Strings.Cookbook, null, null, false, false, true);
            // Collects the distinct cookbook uids of the selection, where null stands for the
            // default cookbook. Example: [null, null] marks the default cookbook current; [null,
            // "x"] is mixed and marks none.
            var cookbookUids = _SelectedItemsInView().Select(o => o.CookbookUid).Distinct().ToList();
            string currentUid = cookbookUids.Count == 1 ? cookbookUids[0] : null;
            bool mixed = cookbookUids.Count > 1;

            foreach (Cookbook cookbook in Stores.Cookbooks.FetchCookbooks())
            {
                string uid = cookbook.IsDefault ? null : cookbook.Uid;
                bool isCurrent = !mixed && uid == currentUid;
                var item = ContextMenuExtensions.AddMenuItem(cookbookMenuItem, cookbook.DisplayName, CookbookClicked, cookbook, true, isCurrent, true);
                // Cookbooks that are neither current nor permitted by PurchaseAccess get an icon
                // from NavigationHelper.
                if (!isCurrent && !PurchaseAccess.CanUseCookbook(cookbook.Uid, null))
                {
                    item.Icon = NavigationHelper.CreateIcon();
                }
            }
        }

        /// <summary>
        /// Called when context menu is closed.
        /// </summary>
        private void ListContextMenuClosed(object? sender, System.Windows.RoutedEventArgs e)
        {
            _contextMenuOpen = false;
        }

        private async void CookbookClicked(object sender, Telerik.Windows.RadRoutedEventArgs e)
        {
            // Returns immediately while an earlier reassignment is still running.
            if (_fetching) { return; }

            if ((sender as Telerik.Windows.Controls.RadMenuItem)?.Tag is not Cookbook newCookbook) { return; }

            var recipes = _SelectedItemsInView();
            if (recipes.Count == 0) { return; }

            var cookbookUid = newCookbook.IsDefault ? null : newCookbook.Uid;
            // If every selected recipe already belongs to the target, nothing happens. The default
            // cookbook is compared as null.
            if (recipes.All(o => o.CookbookUid == cookbookUid)) { return; }
            if (!NavigationHelper.RequireCookbook(this, cookbookUid, null)) { return; }

            // Categories from all the selected recipes, with duplicates removed by Uid and the
            // first of each kept.
            var distinctCategories = recipes
                .SelectMany(o => Stores.RecipeCategories.GetCategoriesForIngredient(o))
                .GroupBy(o => o.Uid)
                .Select(o => o.First())
                .ToList();
            // Categories are copied by default whenever any exist. The user is asked only when the
            // target lacks some of them; closing the dialog cancels, and choice 0 means copy.
            var copyCategories = distinctCategories.Count > 0;

            if (CookbookManager.Instance.HasMissingCategories(distinctCategories, newCookbook))
            {
                var line2 = string.Format(Strings.CookbookChoiceText, newCookbook.DisplayName);
                var result = await ChoiceDialog.ShowAsync(this, Strings.ChangeCookbook, line2, Strings.CopyCategories, Strings.DontCopyCategories, false);
                if (!result.HasValue) { return; }

                copyCategories = result == 0;
            }

            // The flag covers only the background reassignment and is cleared in finally, so a
            // failure cannot leave cookbook clicks blocked.
            _fetching = true;
            try
            {
                await Task.Run(() => CookbookManager.Instance.ReassignToCookbook(recipes, newCookbook, copyCategories));
            }
            catch (Exception ex)
            {
                TraceLog.LogError(ResourceStrings.Lookup(70074), ex);
                UIElementExtensions.ShowWarning(this, ex.Message, Strings.TermsText, null);
            }
            finally
            {
                _fetching = false;
            }

            // Results are fetched again whether the reassignment succeeded or failed.
            this.Fetch();
        }

        private void GridDeletingElement(object? sender, Telerik.Windows.Controls.GridViewDeletingEventArgs e)
        {
            // The grid's own deletion is cancelled, so deleting from the grid takes the same
            // confirm-and-trash path as the menu.
            e.Cancel = true;

            var selectedItems = _SelectedItemsInView();
            if (selectedItems.Count > 0)
            {
                this.ConfirmDelete(selectedItems, null, null);
            }
        }
        #endregion

        /// <summary>
        /// Called when a new cookbook has been chosen on the Recipes screen's menu.
        /// </summary>
        protected override void CookbookSelected(CookbookHolder cookbook)
        {
            base.CookbookSelected(cookbook);
            // Refreshes the header so the cookbook label follows the new choice.
            ShowSelectedCategoryRadioButton();
        }

        /// <summary>
        /// Returns the stored recipe behind a derived recipe.
        /// </summary>
        private static Recipe4 _BaseRecipe(Recipe4 recipe)
        {
            // Called before editing categories, emailing, exporting and picking ingredients, so
            // those act on the stored record rather than the derived one.
            if (!recipe.IsDerived) { return recipe; }
            return Stores.MealGroupService.GetById(recipe.Id);
        }

        private System.Collections.Generic.List<Recipe4> _SelectedItemsInView()
        {
            // Reading the selection calls the layout's getter, which creates the control if
            // needed. OfType drops anything that is not a Recipe4. Any other MediaKind returns
            // null instead of a list.
            switch (_Layout)
            {
                case MediaKind.Video:
                    return System.Linq.Enumerable.ToList(System.Linq.Enumerable.OfType<Recipe4>(_GridView().RecipeGrid.SelectedItems));
                case MediaKind.Image:
                    return System.Linq.Enumerable.ToList(System.Linq.Enumerable.OfType<Recipe4>(_TreeListBox().SelectedItems));
                case MediaKind.Images:
                    return System.Linq.Enumerable.ToList(System.Linq.Enumerable.OfType<Recipe4>(_ImagesListBox().SelectedItems));
                default:
                    return null;
            }
        }

        /// <summary>
        /// Returns the item that was right-clicked on for context menu actions (or else null)
        /// </summary>
        private Recipe4? _ClickedItem()
        {
            // With a keyboard-opened menu there is no clicked element, so the first selected
            // recipe stands in for it.
            if (_contextMenuOpen)
            {
                return _SelectedItemsInView().FirstOrDefault();
            }

            // Otherwise the data context of the element that opened the menu is returned, looked
            // up by the container type of the current layout. Anything that is not a Recipe4
            // becomes null.
            switch (_Layout)
            {
                case MediaKind.Video:
                    return ContextMenuExtensions.GetClickedDataContext<Telerik.Windows.Controls.GridView.GridViewRowItem>(_contextMenu) as Recipe4;
                case MediaKind.Image:
                    return ContextMenuExtensions.GetClickedDataContext<Telerik.Windows.Controls.RadListBoxItem>(_contextMenu) as Recipe4;
                case MediaKind.Images:
                    return ContextMenuExtensions.GetClickedDataContext<System.Windows.Controls.ListBoxItem>(_contextMenu) as Recipe4;
                default:
                    return null;
            }
        }

        private void DeselectItems()
        {
            // Only the Video grid has its selection cleared; selections in the list layouts are
            // left as they are.
            if (_Layout == MediaKind.Video)
            {
                var grid = _gridControl;
                if (grid == null) { return; }

                grid.RecipeGrid.UnselectAll();
            }
        }

        /// <summary>
        /// The few remaining settings that are saved and restored
        /// </summary>
        protected override void RestoreQuerySettings()
        {
            var settings = viewModel.QuerySettings;
            // A stored value that FromEncoded cannot decode yields null, and the sort falls back
            // to Name with a null direction.
            var sort = SortOrder2.FromEncoded(AppSettings2.RecipeSortOrder2);
            settings.Sort = sort ?? new SortOrder2(RecipeSortKey.Name, null);
            // Sets _Layout without calling ChangeLayout, so callers that need the shown control to
            // change must call ChangeLayout themselves.
            _Layout = (MediaKind)AppSettings2.RecipesView2;

            viewModel.RowsShowCategories = _Layout == MediaKind.Image;
            viewModel.ShowCookbookNames = _Layout == MediaKind.Video;
        }
    }
}
