/*
 * Dialog for picking categories in a tree, with each checked category shown as a removable chip
 * and an optional async suggestion of categories for a recipe draft. The caller sets Mode,
 * Selection, ScopeCookbook, Filter and Settings before showing it, and WindowLoaded hands them to
 * the tree and picks its presets from Mode. A suggestion run keeps its CancellationTokenSource in
 * _suggestCts, which blocks overlapping runs and lets closing the window cancel it. Confirming
 * replaces Selection with the checked recipes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using Paprika.Shared.Models;
using Telerik.Windows.Controls;

namespace Recipes {
    /// <summary>
    /// Interaction logic for ChooseCategoriesWindow.xaml
    /// </summary>
    public partial class ChooseCategoriesWindow {

        #region private data members
        /// <summary>
        /// Mode selects the tree presets, decides whether RootGrid is shown, and decides where new
        /// categories are created.
        /// </summary>
        Priority _mode;

        /// <summary>
        /// Serves as both input and output: it is passed to the tree on load and replaced with the
        /// checked recipes when the user confirms.
        /// </summary>
        object _selection;
        Cookbook _cookbook;
        CookbookSelection _filter;
        RecipeDraft3 _settings;
        /// <summary>
        /// Non-null only while a suggestion runs; it acts as the re-entry guard in BtnSuggest_Click
        /// and as the handle that CancelSuggest cancels.
        /// </summary>
        CancellationTokenSource? _suggestCts;
        #endregion

        public Priority Mode {
            get => _mode;
            set => _mode = value;
        }

        public object Selection {
            get => _selection;
            set => _selection = value;
        }

        /// <summary>
        /// Gets or sets the cookbook.
        /// </summary>
        /// <value>The cookbook.</value>
        public Cookbook ScopeCookbook {
            get => _cookbook;
            set => _cookbook = value;
        }

        public CookbookSelection Filter {
            get => _filter;
            set => _filter = value;
        }

        public RecipeDraft3 Settings {
            get => _settings;
            set => _settings = value;
        }

        /// <summary>
        /// Mode is only stored here and takes effect in WindowLoaded, so properties the caller sets
        /// after construction are still applied.
        /// </summary>
        public ChooseCategoriesWindow(Priority mode) {
            Configure(Strings.ChooseCategories, 300, 400);

            MinHeight = 400;
            MinWidth = 300;

            ResizeMode = ResizeMode.CanResizeWithGrip;
            Closed += WindowClosed;

            InitializeComponent();
            AutomationExtensions.SetAutomationId(CancelButton, ResourceStrings.Lookup(94700));
            AutomationExtensions.SetAutomationId(CategoriesTreeView, ResourceStrings.Lookup(94634));
            AutomationExtensions.SetAutomationId(SearchBox, ResourceStrings.Lookup(94295));
            AutomationExtensions.SetAutomationId(SuggestButton, ResourceStrings.Lookup(94279));
            Mode = mode;
        }

        void WindowClosed(object? sender, WindowClosedEventArgs e) {
            CancelSuggest();
            LayoutStateManager.Instance.SaveWindowState(LayoutStateManager.Key.ChooseCategoriesWindowsState, this);
        }

        #region Event Handlers
        protected override void WindowLoaded(object sender, RoutedEventArgs e) {
            base.WindowLoaded(sender, e);

            // Restores the layout saved under the same key that WindowClosed writes to.
            LayoutStateManager.Instance.RestoreWindowState(LayoutStateManager.Key.ChooseCategoriesWindowsState, this, false);

            CategoriesTreeView.categoryTree.IsOptionElementsEnabled = true;
            CategoriesTreeView.Selection = Selection;
            CategoriesTreeView.ScopeCookbook = ScopeCookbook;
            CategoriesTreeView.Permissions = Filter;
            CategoriesTreeView.CategoriesChanged += OnCheckedCategoriesChanged;

            // A Mode with no matching case leaves the tree's presets unchanged; for example,
            // Priority.High offers only All and Hard.
            switch (Mode) {
                case Priority.Low:
                    CategoriesTreeView.Presets = [RecipeFilter2.Quick];
                    break;
                case Priority.Medium:
                    CategoriesTreeView.Presets = [RecipeFilter2.All, RecipeFilter2.Hard, RecipeFilter2.Quick, RecipeFilter2.Favorite];
                    break;
                case Priority.High:
                    CategoriesTreeView.Presets = [RecipeFilter2.All, RecipeFilter2.Hard];
                    break;
                case Priority.Critical:
                    CategoriesTreeView.Presets = [RecipeFilter2.All];
                    break;
            }

            // Builds chips once up front, so categories that are already checked appear before any
            // change event fires.
            RefreshChips();
            // RootGrid is visible only in Low mode and only when a recipe draft was supplied.
            UIElementExtensions.SetVisible(RootGrid, Mode == Priority.Low && Settings != null);
        }

        /// <summary>
        /// Suggests categories for the recipe and checks them in the tree.
        /// </summary>
        async void BtnSuggest_Click(object sender, RoutedEventArgs e) {
            var settings = Settings;
            // Stops if there is no draft or if a suggestion is already running.
            if (settings == null || _suggestCts != null) return;
            if (!LinkRouter.HandleLink(this, SearchResultKind.Time, null)) return;
            if (settings.IsEmpty) {
                UIElementExtensions.ShowMessage(this, Strings.ExportText, Strings.TermsText);
                return;
            }
            if (!CategoriesTreeView.HasCategories) return;

            var cookbook = CategoriesTreeView.Cookbook;
            // Preset entries and entries without a Model are left out of the list of existing
            // categories passed to the loader.
            var existing = CategoriesTreeView.CheckedCategories()
                .Where(category => !category.IsPreset && category.Model != null)
                .Select(category => category.Model)
                .ToList();
            var existingOnly = !AppSettings2.SuggestNewCategories2;
            var cts = new CancellationTokenSource();
            // The source is stored before the await, so a second click or a window close during
            // the load can see the run.
            _suggestCts = cts;
            UpdateSuggestingState(true);

            try {
                var categories = await CategoryUtils.LoadCategoriesAsync(settings, cookbook, existing, existingOnly, cts.Token);
                CategoryUtils.AssignOrderFlags(categories);
                CategoriesTreeView.CheckCategories(categories);
            }
            catch (OperationCanceledException) {
            }
            catch (Exception ex) {
                // Cancellation is swallowed silently above. For other errors, the UI is reset
                // before any modal window opens, and nothing is shown if the window was already
                // cancelled. A generic message box is used only when
                // PurchaseWindow.ShowForException returns false.
                TraceLog.LogError(ResourceStrings.Lookup(167551), ex);
                if (!cts.IsCancellationRequested) {
                    UpdateSuggestingState(false);
                    if (!PurchaseWindow.ShowForException(ex, this, SearchResultKind.Time)) {
                        UIElementExtensions.ShowMessage(this, ex.Message, Strings.TermsText);
                    }
                }
            }
            finally {
                // Only the run that still owns _suggestCts clears it and restores the button.
                // After CancelSuggest the field is already null, so a closing window skips that
                // step, but the source is disposed in either case.
                if (ReferenceEquals(_suggestCts, cts)) {
                    _suggestCts = null;
                    UpdateSuggestingState(false);
                }
                cts.Dispose();
            }
        }

        void UpdateSuggestingState(bool suggesting) {
            UIElementExtensions.SetVisible(SuggestButton, !suggesting);
            UIElementExtensions.SetVisible(ProgressBar, suggesting);
        }

        /// <summary>
        /// The field is cleared before Cancel so that the running call's finally block sees it no
        /// longer owns it. The catch covers a source that run has already disposed.
        /// </summary>
        void CancelSuggest() {
            var cts = _suggestCts;
            _suggestCts = null;
            try {
                cts?.Cancel();
            }
            catch (ObjectDisposedException) {
                // Already disposed.
            }
        }

        void OnCheckedCategoriesChanged(object? sender, EventArgs e) => RefreshChips();

        void RefreshChips() {
            // Chips are sorted by name using culture-aware, case-insensitive comparison.
            var checkedCategories = CategoriesTreeView.CheckedCategories()
                .OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            foreach (var category in checkedCategories) {
                // For example, two checked categories both named "Dinner" from different cookbooks
                // each get the name plus a separator and their cookbook's name, while a unique
                // "Lunch" keeps its plain name.
                var hasDuplicate = checkedCategories.Any(other =>
                    !ReferenceEquals(other, category)
                    && string.Equals(other.Name, category.Name, StringComparison.CurrentCultureIgnoreCase));

                category.TagLabel = hasDuplicate
                    ? category.Name + ResourceStrings.Lookup(167901) + CookbookNameFor(category)
                    : category.Name;
            }

            CategoryItems.ItemsSource = checkedCategories;

            // The flush is deferred to Loaded priority so the items control has generated
            // containers for the new ItemsSource before the automation caches are reset.
            _ = Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, (Action)(() => {
                FlushChipsAutomation(CategoryItems);
            }));

            UIElementExtensions.SetVisible(CategoriesScroller, checkedCategories.Count > 0);
        }

        /// <summary>
        /// Clears the cached automation children of the element and of its direct children.
        /// </summary>
        static void FlushChipsAutomation(System.Windows.UIElement root) {
            // With no peer created yet there is no cache to reset.
            var peer = System.Windows.Automation.Peers.UIElementAutomationPeer.FromElement(root);
            if (peer == null) return;
            peer.ResetChildrenCache();
            // A null children list is treated as empty, and the reset goes only one level below
            // the root.
            foreach (var child in peer.GetChildren() ?? new List<System.Windows.Automation.Peers.AutomationPeer>()) {
                child.ResetChildrenCache();
            }
        }

        string CookbookNameFor(CategoryItem category) {
            // An owner that maps to null resolves to the default cookbook's name; a uid with no
            // matching cookbook yields an empty string.
            var uid = Cookbook.NullIfLocalOwner(category.Model?.CookbookUid);
            if (uid == null) return CookbookManager.Instance.GetOrCreateDefaultCookbook().DisplayName;
            return Stores.Cookbooks.FindByName(uid)?.DisplayName ?? string.Empty;
        }

        void ChipClicked(object sender, MouseButtonEventArgs e) {
            // Each chip carries its CategoryItem in Tag; a sender without one is ignored.
            if ((sender as FrameworkElement)?.Tag is CategoryItem category) {
                CategoriesTreeView.UncheckCategory(category);
            }
        }

        void TbxSearchWatermarkChanged(object sender, TextChangedEventArgs e) {
            CategoriesTreeView.SetSearchText(((TextBox)SearchBox).Text);
        }

        void OmniAdd_Click(object sender, RoutedEventArgs e) {
            Selection = CategoriesTreeView.GetCheckedRecipes();

            DialogResult = true;
            Close();
        }

        void CancelButton_Click(object sender, RoutedEventArgs e) {
            this.DialogResult = false;
            Close();
        }

        void NewCategoryButton_Click(object sender, RoutedEventArgs e) {
            // Only in Low mode is the new category created in the current primary.
            var newInCurrentPrimary = Mode == Priority.Low;
            CategoriesTreeView.CreateCategory(newInCurrentPrimary);
        }
        #endregion

    }
}
