/*
 * Connects a recipe list UI to its view model's QuerySettings and reloads the list whenever the
 * query changes. ControlLoaded restores settings, fetches, and subscribes to setting and indexing
 * messages. ControlUnloaded stops the debounce timer and unsubscribes; the cookbook subscription
 * it removes is made in ViewModelLoaded instead. Category, cookbook, search and setting handlers
 * each change QuerySettings, refresh the category title where needed, then call Fetch. Fetch stops
 * any pending debounce, requests a sync for the current sort and defers to the base fetch.
 * Dragging selected recipes builds a payload stored under Recipe4.LegacyKey.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;
using Paprika.Shared.Models;
using Telerik.Windows.Controls;
using Telerik.Windows.DragDrop;

namespace Recipes
{
    public class RecipeListView
        : ViewBase<RecipeListViewModel>
    {
        /// <summary>
        /// Quiet period after the last keystroke before a search fetch; typing three letters 100 ms
        /// apart gives one fetch 200 ms after the third.
        /// </summary>
        private static readonly TimeSpan SearchDebounceInterval = TimeSpan.FromMilliseconds(200);

        protected RadListBox RecipeListBox;
        protected RadWatermarkTextBox SearchBox;
        protected RadButton CategoriesButton;
        protected TextBlock CategoryTitle;
        /// <summary>
        /// Null until the first non-empty text change creates it, then reused; this is why the
        /// other uses stop it with a null-conditional call.
        /// </summary>
        private DispatcherTimer? _searchDebounceTimer;

        protected override void ControlLoaded(object sender, RoutedEventArgs e)
        {
            base.ControlLoaded(sender, e);

            if (RecipeListBox != null)
            {
                DragDropManager.AddDragInitializeHandler(RecipeListBox, OnDragInitialize);
            }

            // Settings are restored before the first Fetch so the initial query already uses them;
            // the base implementation does nothing.
            RestoreQuerySettings();
            Fetch();

            MessageBus.Instance.Subscribe<KeyHolder>(OnShowImagePlaceholderChanged, AppSettings2.Key.ShowImagePlaceholder);
            MessageBus.Instance.Subscribe<KeyHolder>(OnRecipeRowOptionsChanged,
                AppSettings2.Key.RecipeRowOptions);
            MessageBus.Instance.Subscribe<ToggleState2>(MetadataIndexingChanged);

            UpdateCategoryTitle();
        }

        protected override void ControlUnloaded(object sender, RoutedEventArgs e)
        {
            base.ControlUnloaded(sender, e);
            _searchDebounceTimer?.Stop();
            MessageBus.Instance.Unsubscribe<KeyHolder>(OnShowImagePlaceholderChanged, AppSettings2.Key.ShowImagePlaceholder);
            MessageBus.Instance.Unsubscribe<KeyHolder>(OnRecipeRowOptionsChanged, AppSettings2.Key.RecipeRowOptions);
            MessageBus.Instance.Unsubscribe<ToggleState2>(MetadataIndexingChanged);
            MessageBus.Instance.Unsubscribe<CookbookHolder>(CookbookSelected);
        }

        protected virtual void MetadataIndexingChanged(ToggleState2 obj)
        {
            // Refetches only when the toggle reports Flag false.
            if (!obj.Flag)
            {
                Fetch();
            }
        }

        protected override void ViewModelLoaded()
        {
            base.ViewModelLoaded();
            MessageBus.Instance.Subscribe<CookbookHolder>(CookbookSelected);
        }

        public virtual void CategorySelected(object sender, object item)
        {
            // SingleValue drives the title; MultiValue is also changed only while search mode is
            // on, so an active search follows the newly chosen category.
            viewModel.QuerySettings.SingleValue = item;
            if (viewModel.QuerySettings.UseSearchCookbooks)
            {
                viewModel.QuerySettings.MultiValue = item;
            }

            UpdateCategoryTitle();
            Fetch();
        }

        protected async void ShowCookbookDialog(object sender, RoutedEventArgs e)
        {
            var picker = new CookbookPickerWindow(viewModel.QuerySettings.Cookbook,
                viewModel.QuerySettings.SingleValue);
            picker.Owner = Window.GetWindow(this);
            var result = await picker.ShowDialogAsync();
            // Only a true result applies the selection; false or null leaves the query untouched.
            if (result == true)
            {
                ApplyCookbookSelection(picker.Cookbook, picker.Scope);
            }
        }

        private void ApplyCookbookSelection(Cookbook cookbook, object category)
        {
            // Returns without changes when no view model is set.
            if (viewModel == null)
            {
                return;
            }

            // SwitchCookbook may reset both category values to All, so the picked category is
            // assigned afterwards to override that; Fetch runs even when the cookbook did not
            // change.
            SwitchCookbook(cookbook);
            viewModel.QuerySettings.SingleValue = category;
            viewModel.QuerySettings.MultiValue = category;
            UpdateCategoryTitle();
            Fetch();
        }

        protected void UpdateCategoryTitle()
        {
            if (CategoriesButton == null || viewModel == null)
            {
                return;
            }

            var category = viewModel.QuerySettings.SingleValue;
            // A RecipeCategory shows its DisplayName, a RecipeFilter2 is mapped through GetTitle,
            // and any other value, null included, falls back to the title of RecipeFilter2.All.
            var displayName = category is RecipeCategory recipeCategory
                ? recipeCategory.DisplayName
                : SortKindExtensions.GetTitle(category is RecipeFilter2 filter ? filter : RecipeFilter2.All);
            CategoryTitle.Text = displayName;
            AutomationProperties.SetName(CategoriesButton, displayName);
        }

        protected virtual void OnDragInitialize(object sender, DragInitializeEventArgs e)
        {
            // Cast throws if any selected item is not a Recipe4.
            var selected = RecipeListBox.SelectedItems.Cast<Recipe4>().ToList();
            InitializeDrag(selected, e);
        }

        protected void InitializeDrag(List<Recipe4> selected, DragInitializeEventArgs e)
        {
            var payload = DragDropPayloadManager.GeneratePayload(null);
            payload.SetData(Recipe4.LegacyKey, selected);
            // One item shows its name; two or more show the FormatEmailCount text and set
            // IsDraggingMultipleItems, e.g. 3 selected gives the count text for 3.
            var dragVisual = new DragVisual()
            {
                IsDraggingMultipleItems = selected.Count > 1,
                Content = selected.Count == 1 ? selected[0].DisplayName : Strings.FormatEmailCount(selected.Count),
                ContentTemplate = Application.Current.Resources["DragVisualTemplateSelected"] as DataTemplate
            };
            e.AllowedEffects = System.Windows.DragDropEffects.Scroll | System.Windows.DragDropEffects.Move;
            e.Data = payload;
            e.DragVisual = dragVisual;
            // The drag visual is offset by the point where the drag started, relative to the
            // source.
            e.DragVisualOffset = e.RelativeStartPoint;
            e.Handled = true;
        }

        private void OnShowImagePlaceholderChanged(KeyHolder obj)
        {
            Fetch();
        }

        private void OnRecipeRowOptionsChanged(KeyHolder obj)
        {
            Fetch();
        }

        protected virtual void CookbookSelected(CookbookHolder obj)
        {
            // SwitchCookbook returns false for the current cookbook, so re-selecting it does not
            // refetch.
            if (SwitchCookbook(obj.Cookbook))
            {
                Fetch();
            }
        }

        protected bool SwitchCookbook(Cookbook cookbook)
        {
            // Cookbooks are compared by Uid, not by reference; both QuerySettings.Cookbook and the
            // argument must be non-null.
            if (viewModel.QuerySettings.Cookbook.Uid == cookbook.Uid)
            {
                return false;
            }

            viewModel.QuerySettings.Cookbook = cookbook;
            // A value that is not a RecipeFilter2, such as a RecipeCategory, is reset to All;
            // built-in filters survive the switch.
            if (viewModel.QuerySettings.MultiValue is not RecipeFilter2)
            {
                viewModel.QuerySettings.MultiValue = RecipeFilter2.All;
            }

            if (viewModel.QuerySettings.SingleValue is not RecipeFilter2)
            {
                viewModel.QuerySettings.SingleValue = RecipeFilter2.All;
            }

            // Only an active search scope (non-empty list) is retargeted to the new cookbook; a
            // null or empty list stays as it is.
            if (viewModel.QuerySettings.SearchCookbooks?.Count > 0)
            {
                viewModel.QuerySettings.SearchCookbooks = new List<Cookbook> { cookbook };
            }

            UpdateCategoryTitle();
            return true;
        }

        protected void OnClearSearchClick(object sender, RoutedEventArgs e)
        {
            CancelSearch();
        }

        protected void OnSearchClick(object sender, RoutedEventArgs e)
        {
            // Search mode is entered only once, so a repeated click does not overwrite the saved
            // location in MultiValue.
            if (!viewModel.QuerySettings.UseSearchCookbooks)
            {
                StartSearch();
            }
        }

        protected void OnSearchTextChanged(object sender, TextChangedEventArgs e)
        {
            // Skips when the stored text already matches, so a change that leaves the text equal
            // does not refetch.
            if (viewModel.QuerySettings.SearchText == SearchBox.Text)
            {
                return;
            }

            viewModel.QuerySettings.SearchText = SearchBox.Text;
            // Clearing the text bypasses the debounce and fetches at once.
            if (string.IsNullOrEmpty(SearchBox.Text))
            {
                Fetch();
                return;
            }

            if (_searchDebounceTimer == null)
            {
                _searchDebounceTimer = new DispatcherTimer(DispatcherPriority.Background)
                {
                    Interval = SearchDebounceInterval
                };
                _searchDebounceTimer.Tick += OnSearchDebounceTimeout;
            }

            // Stop then Start restarts the interval, so each keystroke pushes the deadline back.
            _searchDebounceTimer.Stop();
            _searchDebounceTimer.Start();
        }

        private void OnSearchDebounceTimeout(object? sender, EventArgs e)
        {
            // Stopped first so the timer fires once per burst of typing.
            _searchDebounceTimer!.Stop();
            Fetch();
        }

        protected override void Fetch()
        {
            // An explicit fetch cancels any pending debounce so the same query does not run again
            // when the timer fires.
            _searchDebounceTimer?.Stop();
            CookbookSync.RequestSync(viewModel.QuerySettings.Sort);
            base.Fetch();
        }

        protected virtual void StartSearch()
        {
            // Remember prior location before search
            viewModel.QuerySettings.UseSearchCookbooks = true;
            // MultiValue keeps the current category as the prior location.
            viewModel.QuerySettings.MultiValue = viewModel.QuerySettings.SingleValue;

            // Search will not span cookbooks
            viewModel.QuerySettings.SearchCookbooks = new List<Cookbook> { viewModel.QuerySettings.Cookbook };
        }

        protected virtual void CancelSearch()
        {
            viewModel.QuerySettings.UseSearchCookbooks = false;
            if (!string.IsNullOrEmpty(viewModel.QuerySettings.SearchText))
            {
                // Clearing the box raises OnSearchTextChanged, which stores the empty text and
                // fetches; when the text is already empty no change event would fire, so the else
                // branch fetches directly.
                SearchBox.Text = "";
            }
            else
            {
                Fetch();
            }
        }

        protected virtual void RestoreQuerySettings()
        {
            // Derived classes may want to override these defaults
        }
    }
}
