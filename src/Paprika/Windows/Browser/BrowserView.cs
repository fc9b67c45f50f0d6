/*
 * Hosts an embedded Chromium browser in a WPF control and lets the user build a recipe from the
 * page shown: toggle buttons copy selected page text (or clipboard text) into single recipe
 * fields, and the download button sends the page's HTML and JSON-LD to ApiClient for parsing. The
 * recipe in progress lives in _editView, a RecipeEditor that the parent RecipeEditHost shows;
 * SetUiStatus mirrors its fields onto the toggles, thumbnail and button text, and the host calls
 * back through IEditRecipeListener when it is saved, canceled or collapsed. The browser is created
 * on every Loaded and disposed on every Unloaded, and addresses requested while it is absent wait
 * in _address. CEF load events arrive off the UI thread and are marshalled through the Dispatcher.
 * The control also serves as the browser's life span handler, which recenters or redirects popups,
 * and as its context menu handler, which shows a WPF menu for images and selected text.
 */
using CefSharp;
using Paprika.Windows.Base;
using Paprika.Windows.Billing;
using Telerik.Windows.Controls;
using CefSharp.Wpf;
using Newtonsoft.Json.Linq;
using Recipes;
using System;
using System.Dynamic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Strings = Paprika.Localization.Strings;

namespace Paprika.Windows.Browser
{
    public partial class BrowserView : BaseControl, ILifeSpanHandler, IContextMenuHandler, IEditRecipeListener
    {
        /// <summary>
        /// Created by InitializeBrowser and set back to null by UninitializeBrowser, so it exists
        /// only while the control is loaded; most handlers dereference it without a null check.
        /// </summary>
        private ChromiumWebBrowser _chromiumWebBrowser;
        /// <summary>
        /// Bind the Back and Forward buttons' IsEnabled to the browser's CanGoBack and
        /// CanGoForward; they are cleared again in UninitializeBrowser.
        /// </summary>
        private Binding _backButtonBinding;
        private Binding _forwardButtonBinding;
        /// <summary>
        /// The recipe in progress, or null when there is none. ApplyText, EditButtonClick and
        /// SetRecipePhotoClick create it on demand, StartDownload replaces it, and CancelEdit or a
        /// save drops it.
        /// </summary>
        private RecipeEditor _editView;
        /// <summary>
        /// The thumbnail's initial Source, captured on load so SetUiStatus can restore it when no
        /// recipe photo exists.
        /// </summary>
        private ImageSource _clipboardImageDefaultImage;

        /// <summary>
        /// Only assigned in Navigate while no browser exists; InitializeBrowser then navigates to
        /// it, so a reload of the control returns to this address, not to the last page visited.
        /// </summary>
        private string _address = AppSettings2.DefaultBrowserUrl2;

        /// <summary>
        /// Set when FocusAddressBar is called before the control is loaded; the next main-frame
        /// load end focuses the address bar and clears it.
        /// </summary>
        private bool _pendingLoad;

        /// <summary>
        /// Tracks main-frame loading as reported by the load events on the UI thread and drives the
        /// refresh/stop icons in UpdateLoadingState.
        /// </summary>
        private bool IsLoading;

        // -----------------------------------------------------------------------

        public static RoutedCommand SaveCommand = new RoutedCommand();

        /// <summary>
        /// Binds Ctrl+S to SaveCommand once for all instances.
        /// </summary>
        static BrowserView()
        {
            SaveCommand.InputGestures.Add(new KeyGesture(Key.S, ModifierKeys.Control));
        }

        /// <summary>
        /// Reads the embedded DetectRecipe.js text; callers append a call to IsRecipePage or
        /// ExtractRecipe, which that script must define.
        /// </summary>
        private Lazy<string> extractRecipeJavascript => new Lazy<string>(() =>
        {
            return AppPaths.ReadResourceText("Paprika.Windows.Core.Resources.DetectRecipe.js");
        });

        public BrowserView()
        {
            InitializeComponent();
        }

        // The program's recipe editor panel that hosts this view, as ViewBase.ParentHost finds it.
        private RecipeEditHost ParentHost
        {
            get
            {
                for (DependencyObject parent = VisualTreeHelper.GetParent(this); parent != null; parent = VisualTreeHelper.GetParent(parent))
                    if (parent is RecipeEditHost host) return host;
                return null;
            }
        }

        // -----------------------------------------------------------------------

        #region Properties

        protected override void ControlLoaded(object sender, RoutedEventArgs e)
        {
            // The browser is created before the host gets this control as its listener, so host
            // callbacks can reach a live browser.
            base.ControlLoaded(sender, e);
            InitializeBrowser();
            // Registering as the host's listener is what routes EditRecipeSaved,
            // EditRecipeCanceled and EditRecipeCollapsed back here.
            if (ParentHost != null) ParentHost.Listener = this;
            _clipboardImageDefaultImage = ClipboardImage.Source;
        }

        protected override void ControlUnloaded(object sender, RoutedEventArgs e)
        {
            base.ControlUnloaded(sender, e);
            // Disposes the browser on every unload; the next load builds a new one at _address.
            UninitializeBrowser();
        }

        private void EnsureAddressBarFocus(object sender, MouseButtonEventArgs e)
        {
            if (AddressBarTextBox.IsFocused)
            {
                //used to not override default mouse click behavior when address bar is already focused
                return;
            }

            // The first click selects the whole address; marking the event handled stops the
            // default mouse handling from replacing that selection with a caret.
            AddressBarTextBox.SelectAll();
            e.Handled = true;
            AddressBarTextBox.Focus();
        }
        #endregion

        // -----------------------------------------------------------------------
        #region Navigation Buttons

        private void GoBackClick(object sender, RoutedEventArgs e)
        {
            // Back and Forward stay disabled through the CanGoBack and CanGoForward bindings when
            // there is no history, so these calls run only when a step exists.
            _chromiumWebBrowser.Back();
        }

        private void GoNextClick(object sender, RoutedEventArgs e)
        {
            _chromiumWebBrowser.Forward();
        }

        private void BookmarksMenuClick(object sender, RoutedEventArgs e)
        {
            // A new menu is built on every click so it reflects the current bookmark store.
            var menu = CreateBookmarksMenu();
            menu.PlacementTarget = sender as Button;
            menu.IsOpen = true;
        }

        private void ReloadStopButtonClick(object sender, RoutedEventArgs e)
        {
            // Reads the browser's own IsLoading rather than the IsLoading field, which changes
            // only after the load events are dispatched.
            if (_chromiumWebBrowser.IsLoading)
            {
                _chromiumWebBrowser.Stop();
            }
            else
            {
                _chromiumWebBrowser.Reload();
            }
            UpdateLoadingState();
        }
        #endregion

        // -----------------------------------------------------------------------

        #region Recipe operations

        private async void OnToggleButtonClicked(object sender, RoutedEventArgs e)
        {
            // The button that was clicked selects which recipe field receives the text in HasValue
            // and ApplyText.
            var button = (RadToggleButton)sender;
            var text = await GetSelectedTextAsync();
            var fromClipboard = false;
            // Selected page text takes priority; clipboard text is used only when nothing is
            // selected or reading the selection failed.
            if (string.IsNullOrEmpty(text))
            {
                text = GetClipboardText();
                fromClipboard = true;
            }
            else
            {
                _chromiumWebBrowser.ExecuteScriptAsync("extractedComment");
            }

            var showEditor = false;
            if (!string.IsNullOrEmpty(text))
            {
                // Clipboard text is cleared after use so the same clipboard text is not applied
                // again by the next button click; text taken from the page leaves it untouched.
                if (fromClipboard)
                {
                    Clipboard.Clear();
                }
                // Newlines are replaced with a looked-up string and the result is trimmed before
                // being stored.
                text = text.Replace(Environment.NewLine, ResourceStrings.Lookup(167053)).Trim();
                // Checked before ApplyText changes the field: if the field already had content the
                // editor opens so the user can see the merged result, e.g. Ingredients "1 egg"
                // plus a new clip "2 cups flour" becomes "1 egg\n\n2 cups flour".
                showEditor = HasValue(button);
                ApplyText(button, text);
            }
            else
            {
                // With no text from either source the editor is opened so the user can type the
                // field by hand.
                showEditor = true;
            }

            if (showEditor)
            {
                ParentHost?.ShowRecipeEditPanel(_editView, true);
            }
            // Refreshes the toggles to match the recipe, which also undoes the toggle's own
            // checked-state flip when the field is still empty.
            SetUiStatus();
        }

        private async Task<string> GetSelectedTextAsync()
        {
            string text = null;
            try
            {
                // Evaluates a looked-up script in the page; a failed script or a non-string result
                // lands in the catch and the method returns null.
                var response = await _chromiumWebBrowser.EvaluateScriptAsync(ResourceStrings.Lookup(184932));
                text = (string)response.Result;
            }
            catch (Exception ex)
            {
                global::Recipes.TraceLog.LogError("Reading selected text failed: " + ex.Message);
            }
            return text;
        }

        private string GetClipboardText()
        {
            string text = null;
            try
            {
                // Returns null when the clipboard holds no text, which makes the caller open the
                // editor instead of applying anything.
                text = Clipboard.ContainsText() ? Clipboard.GetText() : null;
            }
            catch (OutOfMemoryException ex)
            {
                global::Recipes.TraceLog.LogError("Reading clipboard failed: " + ex.Message);
            }
            return text;
        }

        /// <summary>
        /// True only when a recipe exists and the field tied to this button already has content;
        /// any other button yields false.
        /// </summary>
        private bool HasValue(RadToggleButton button)
        {
            var recipe = _editView?.Data;
            if (recipe == null)
            {
                return false;
            }

            if (button == NameButton)
            {
                return recipe.Name.HasContent();
            }
            if (button == PrepButton)
            {
                return recipe.PrepTime.HasContent();
            }
            if (button == CookButton)
            {
                return recipe.CookTime.HasContent();
            }
            if (button == TotalButton)
            {
                return recipe.TotalTime.HasContent();
            }
            if (button == ServingsButton)
            {
                return recipe.Servings.HasContent();
            }
            if (button == DescriptionButton)
            {
                return recipe.Description.HasContent();
            }
            if (button == IngredientsButton)
            {
                return recipe.Ingredients.HasContent();
            }
            if (button == DirectionsButton)
            {
                return recipe.Directions.HasContent();
            }
            if (button == NotesButton)
            {
                return recipe.Notes.HasContent();
            }
            if (button == NutritionButton)
            {
                return recipe.NutritionalInfo.HasContent();
            }
            return false;
        }

        private void ResetRecipeClicked(object sender, RoutedEventArgs e)
        {
            CancelEdit();
        }

        private async void DownloadButtonClick(object sender, RoutedEventArgs e)
        {
            // A running download or photo operation holds the busy indicator, so further clicks
            // are ignored until it ends.
            if (BusyIndicator.IsBusy)
            {
                return;
            }

            // Without an allowed subscription the purchase dialog opens instead of saving or
            // downloading.
            if (!SubscriptionManager.Instance.CanAct())
            {
                new PurchaseDialog(false, true) { Owner = Window.GetWindow(this) }.Show();
                return;
            }

            // The same button saves when a recipe with data is in progress and downloads the
            // page's recipe otherwise; SetUiStatus switches its caption between Save and Download.
            if (_editView?.HasData == true)
            {
                await _editView.SaveAsync();
                // After saving, the editor is dropped so the next clip starts a new recipe.
                _editView = null;
                SetUiStatus();
            }
            else
            {
                StartDownload();
            }
        }

        private void EditButtonClick(object sender, RoutedEventArgs e)
        {
            if (_editView == null)
            {
                // An empty recipe is created so the user can type one by hand.
                _editView = new RecipeEditor(null);
            }

            // Fills the source from the current page before the editor is shown, unless a source
            // URL is already set.
            UpdateRecipeSourceInfo();
            ParentHost?.ShowRecipeEditPanel(_editView, true);
        }

        private void AddressBarTextBoxKeyUp(object sender, KeyEventArgs e)
        {
            //enter
            if (e.Key == Key.Return)
            {
                // Moves focus to the browser first, so the address bar loses focus and the loading
                // indicator can show.
                _chromiumWebBrowser.Focus();
                var str = AddressBarTextBox.Text.Trim();
                Navigate(str);
            }
        }
        #endregion

        // -----------------------------------------------------------------------

        #region Methods
        public void Navigate(string str)
        {
            // Turns typed text into a URI in one of three ways, then applies it according to
            // whether the browser exists and is initialized.
            string uri = null;

            // Empty input is ignored and leaves the current page and _address unchanged.
            if (string.IsNullOrEmpty(str))
            {
                return;
            }

            // Text beginning with either of two looked-up prefixes is used as typed.
            if (str.StartsWith(ResourceStrings.Lookup(176328)) || str.StartsWith(ResourceStrings.Lookup(176358)))
            {
                uri = str;
            }
            else if (str.Contains(ResourceStrings.Lookup(176353)) || !str.Contains(ResourceStrings.Lookup(182941)))
            {
                // Text that contains one looked-up marker, or lacks another, is placed into a
                // looked-up format template.
                uri = string.Format(ResourceStrings.Lookup(182396), str);
            }
            else
            {
                // Any other text gets a looked-up prefix added unless it already starts with one.
                uri = str.StartsWith(ResourceStrings.Lookup(182296)) ? str : string.Format(ResourceStrings.Lookup(182293), str);
            }

            // Before the browser exists the URI is only stored; InitializeBrowser navigates to it.
            if (_chromiumWebBrowser == null)
            {
                _address = uri;
                return;
            }

            // An initialized browser loads through NavigateTo, which skips the current address and
            // stops a running load first.
            if (_chromiumWebBrowser.IsBrowserInitialized)
            {
                NavigateTo(uri);
                return;
            }

            // A browser not yet initialized takes the address as its initial one.
            _chromiumWebBrowser.Address = uri;
        }

        /// <summary>
        ///     Initialize browser and plug interesting events
        /// </summary>
        private void InitializeBrowser()
        {
            // Plugins follow the app setting each time a browser is created, so a change applies
            // on the next load of the control.
            var browserSettings = new BrowserSettings
            {
                Plugins = AppSettings2.BrowserPluginsEnabled2 ? CefState.Enabled : CefState.Disabled
            };

            _chromiumWebBrowser = new ChromiumWebBrowser
            {
                BrowserSettings = browserSettings,
                LifeSpanHandler = this
            };

            // Each handler attached here is detached in UninitializeBrowser; the two methods must
            // stay paired.
            _chromiumWebBrowser.FrameLoadStart += OnFrameLoadStart;
            _chromiumWebBrowser.FrameLoadEnd += OnFrameLoadEnd;
            _chromiumWebBrowser.LoadError += OnLoadError;
            // Context menu events come back to this control, which shows its own WPF menu in
            // RunContextMenu.
            _chromiumWebBrowser.MenuHandler = this;

            _backButtonBinding = new Binding("CanGoBack")
            {
                Source = _chromiumWebBrowser
            };
            BindingOperations.SetBinding(BackButton, IsEnabledProperty, _backButtonBinding);
            _forwardButtonBinding = new Binding("CanGoForward")
            {
                Source = _chromiumWebBrowser
            };
            BindingOperations.SetBinding(ForwardButton, IsEnabledProperty, _forwardButtonBinding);

            // The browser is added to the visual tree before navigating.
            this.WebViewContainer.Children.Add(_chromiumWebBrowser);
            // Since _chromiumWebBrowser is now set, Navigate loads the address at once or sets it
            // as the initial address.
            Navigate(_address);
        }

        /// <summary>
        ///     Remove browser events and bindings, then the browser itself; the next load creates a
        ///     new one
        /// </summary>
        private void UninitializeBrowser()
        {
            // Remove Reference to event handlers
            _chromiumWebBrowser.FrameLoadStart -= OnFrameLoadStart;
            // Handlers are removed before Dispose so no late CEF callback reaches this control.
            _chromiumWebBrowser.FrameLoadEnd -= OnFrameLoadEnd;
            _chromiumWebBrowser.LoadError -= OnLoadError;
            // Also clears any WPF context menu left on the browser.
            RadContextMenu.SetContextMenu(_chromiumWebBrowser, null);
            _chromiumWebBrowser.MenuHandler = null;

            _chromiumWebBrowser.LifeSpanHandler = null;

            BindingOperations.ClearBinding(BackButton, IsEnabledProperty);

            BindingOperations.ClearBinding(ForwardButton, IsEnabledProperty);

            this.WebViewContainer.Children.Remove(_chromiumWebBrowser);
            // The disposed browser is set to null, which makes Navigate store addresses in
            // _address again until the next load.
            _chromiumWebBrowser.Dispose();
            _chromiumWebBrowser = null;
        }

        private void CancelEdit()
        {
            // Does nothing when no recipe is in progress.
            if (_editView != null)
            {
                // The editor is marked dirty before it is dropped, then the toggles and thumbnail
                // are reset.
                _editView.MarkCookbookDirty();
                _editView = null;
                SetUiStatus();
            }
        }

        private void ApplyText(RadToggleButton button, string text)
        {
            if (_editView == null)
            {
                _editView = new RecipeEditor(null);
            }

            // Name, prep, cook, total and servings replace the field with cleaned text;
            // description, ingredients, directions, notes and nutrition append to it.
            var recipe = _editView.Data;

            if (button == NameButton)
            {
                recipe.Name = text.ToCleanText();
            }
            else if (button == PrepButton)
            {
                recipe.PrepTime = text.ToCleanText();
            }
            else if (button == CookButton)
            {
                recipe.CookTime = text.ToCleanText();
            }
            else if (button == TotalButton)
            {
                recipe.TotalTime = text.ToCleanText();
            }
            else if (button == ServingsButton)
            {
                recipe.Servings = text.ToCleanText();
            }

            if (button == DescriptionButton)
            {
                // Multi-line fields keep earlier clips: new text follows a blank line, and
                // Ingredients uses "\n\n" as the separator instead of Environment.NewLine.
                recipe.Description = Append(recipe.Description, Environment.NewLine + Environment.NewLine);
            }
            else if (button == IngredientsButton)
            {
                recipe.Ingredients = Append(recipe.Ingredients, "\n\n");
            }
            else if (button == DirectionsButton)
            {
                recipe.Directions = Append(recipe.Directions, Environment.NewLine + Environment.NewLine);
            }
            else if (button == NotesButton)
            {
                recipe.Notes = Append(recipe.Notes, Environment.NewLine + Environment.NewLine);
            }
            else if (button == NutritionButton)
            {
                recipe.NutritionalInfo = Append(recipe.NutritionalInfo, Environment.NewLine + Environment.NewLine);
            }

            // Each clip also fills the recipe source from the current page if none is set yet.
            UpdateRecipeSourceInfo();

            string Append(string current, string separator = "\n\n")
            {
                // Trim drops the separator when the field was empty: a null field plus "Mix well"
                // gives just "Mix well".
                return ((current ?? "") + separator + text).Trim();
            }
        }

        private void SetUiStatus()
        {
            // With no recipe or an empty one the main button reads Download; once data exists it
            // reads Save.
            var hasChanges = _editView?.HasData ?? false;
            this.DownloadButtonText.Text = hasChanges ? Strings.Save : Strings.Download;

            var recipe = _editView?.Data;

            // Each toggle is checked exactly when its field has content, so it shows which fields
            // are filled.
            NameButton.IsChecked = recipe != null && recipe.Name.HasContent();
            DescriptionButton.IsChecked = recipe != null && recipe.Description.HasContent();
            IngredientsButton.IsChecked = recipe != null && recipe.Ingredients.HasContent();
            DirectionsButton.IsChecked = recipe != null && recipe.Directions.HasContent();
            PrepButton.IsChecked = recipe != null && recipe.PrepTime.HasContent();
            CookButton.IsChecked = recipe != null && recipe.CookTime.HasContent();
            TotalButton.IsChecked = recipe != null && recipe.TotalTime.HasContent();
            NutritionButton.IsChecked = recipe != null && recipe.NutritionalInfo.HasContent();
            NotesButton.IsChecked = recipe != null && recipe.Notes.HasContent();
            ServingsButton.IsChecked = recipe != null && recipe.Servings.HasContent();

            // A recipe photo, when one loads, replaces the default icon.
            var newImage = recipe == null ? null : ImageService.Instance.LoadSourceBitmap(recipe, true);
            ClipboardImage.Source = newImage ?? _clipboardImageDefaultImage;
            if (newImage != null)
            {
                // if user set a custom image use original size & aspect-ratio
                ClipboardImage.Width = double.NaN;
                ClipboardImage.Height = double.NaN;
                ClipboardImage.Opacity = 1;
                ClipboardImage.StretchDirection = StretchDirection.DownOnly;
            }
            else
            {
                // Without a photo the default icon is restored at a fixed 14 by 14 and dimmed to
                // 0.6 opacity.
                ClipboardImage.Width = 14;
                ClipboardImage.Height = 14;
                ClipboardImage.Opacity = 0.6;
                ClipboardImage.StretchDirection = StretchDirection.Both;
            }
        }

        private void UpdateRecipeSourceInfo()
        {
            // Needs a recipe in progress; without one nothing is filled.
            if (_editView?.Data == null)
            {
                return;
            }

            // An existing non-blank SourceUrl is kept, so later clips from other pages do not
            // change the source.
            if (_editView.Data.SourceUrl == null || _editView.Data.SourceUrl.Trim().Length == 0)
            {
                var url = _chromiumWebBrowser.Address;
                if (url == null)
                {
                    return;
                }

                // Source becomes the host name of the page, or the whole address when no host can
                // be extracted.
                _editView.Data.Source = url.ExtractHost() ?? url;
                _editView.Data.SourceUrl = url;
            }
        }

        #endregion

        // -----------------------------------------------------------------------
        #region Implementation of EditRecipe controls

        public void EditRecipeSaved(RecipeEditor info)
        {
            // A saved or canceled edit both end the recipe in progress, so the next clip starts a
            // new one.
            CancelEdit();//resets UI to initial state
        }

        public void EditRecipeCanceled()
        {
            CancelEdit();//resets UI to initial state
        }

        public void EditRecipeCollapsed(RecipeEditor info)
        {
            // A collapsed editor is kept and the toggles refreshed, so later clips keep adding to
            // the same recipe.
            _editView = info;
            SetUiStatus();
        }

        #endregion
        // -----------------------------------------------------------------------
        #region Handling WebView Events

        private void OnFrameLoadStart(object sender, FrameLoadStartEventArgs e)
        {
            // Only the main frame drives the address bar and loading state; frames inside the page
            // are ignored.
            if (!e.Frame.IsMain)
            {
                return;
            }

            // CEF raises this event off the UI thread, so the WPF controls are updated through the
            // Dispatcher.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                IsLoading = true;
                AddressBarTextBox.Text = e.Url;
                UpdateLoadingState();
            }));
        }

        private async void OnFrameLoadEnd(object sender, FrameLoadEndEventArgs e)
        {
            global::Recipes.TraceLog.LogInfo(string.Format("OnFrameLoadEnd, IsMain: {0}", e.Frame.IsMain));

            // Ignores frames inside the page and a main frame whose URL equals a looked-up value.
            if (!e.Frame.IsMain || e.Browser.MainFrame.Url == ResourceStrings.Lookup(176611))
            {
                return;
            }

            await Dispatcher.BeginInvoke(new Action(async () =>
            {
                // Shows the final URL, which can differ from the one shown at load start.
                AddressBarTextBox.Text = e.Browser.MainFrame.Url;
                IsLoading = false;
                UpdateLoadingState();

                // Completes a FocusAddressBar request made before the control was loaded.
                if (_pendingLoad)
                {
                    FocusAddressBar();
                }

                // While ImageService's user agent still equals a looked-up value, it is replaced
                // once by the user agent the embedded browser reports.
                if (ImageService.Instance.UserAgent == ResourceStrings.Lookup(182219))
                {
                    try
                    {
                        var response = await _chromiumWebBrowser.EvaluateScriptAsync("navigator.userAgent");
                        ImageService.Instance.UserAgent = (string)response.Result;
                    }
                    catch (Exception ex)
                    {
                        global::Recipes.TraceLog.LogError("Executing js in Browser:" + ex.Message);
                    }
                }
            }));
        }

        private void OnLoadError(object sender, LoadErrorEventArgs e)
        {
            //call-back invoked from any thread
            global::Recipes.TraceLog.LogError($"OnLoadError, IsMain: {e.Frame.IsMain}, Error: {e.ErrorText}");

            // Aborted loads, such as ones stopped by Stop or by a new navigation, show no error.
            if (!e.Frame.IsMain || e.ErrorCode == CefErrorCode.Aborted)
            {
                return;
            }

            // Clears the loading state on the UI thread before showing the error text.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                IsLoading = false;
                UpdateLoadingState();
                ShowError(e.ErrorText, null);
            }));
        }
        #endregion

        // -------------------------------------------------------------------
        #region misc

        private void UpdateLoadingState()
        {
            // The refresh and stop icons swap with the loading state; the progress indicator shows
            // only while loading and the address bar is unfocused.
            UIElementExtensions.SetVisible(RefreshIcon, !IsLoading);
            UIElementExtensions.SetVisible(StopIcon, IsLoading);
            UIElementExtensions.SetVisible(Indicator, IsLoading && !AddressBarTextBox.IsFocused);
            //right space for progressbar
            AddressBarTextBox.Padding = new Thickness(4, 2, Indicator.IsVisible ? 40 : 4, 2);
        }

        /// <summary>
        ///     Navigate new url in browser
        /// </summary>
        /// <param name="url">link</param>
        public void NavigateTo(string url)
        {
            // Loading the address already shown is skipped, and a running load is stopped before a
            // new one starts. Requires an existing browser.
            if (url != _chromiumWebBrowser.Address)
            {
                if (_chromiumWebBrowser.IsLoading)
                {
                    _chromiumWebBrowser.Stop();
                }
                _chromiumWebBrowser.Load(url);
            }
        }

        public void FocusAddressBar()
        {
            // Before the control is loaded the request is deferred through _pendingLoad and
            // completed in OnFrameLoadEnd.
            if (!IsLoaded)
            {
                _pendingLoad = true;
                return;
            }

            AddressBarTextBox.Focus();
            AddressBarTextBox.SelectAll();
            UpdateLoadingState();
            _pendingLoad = false;
        }

        private RadContextMenu CreateBookmarksMenu()
        {
            var menu = new RadContextMenu();
            // Fixed items come first: add bookmark, edit bookmarks, and an add-to-home item whose
            // tag is a looked-up address.
            var addBookmark = ContextMenuExtensions.AddMenuItem(menu, Strings.AddBookmark + ResourceStrings.Lookup(181834), AddBookmarksMenuClick, null, false, false, true);
            var editBookmarks = ContextMenuExtensions.AddMenuItem(menu, Strings.EditBookmarks + ResourceStrings.Lookup(181834), EditBookmarksClick, null, false, false, true);
            ContextMenuExtensions.AddSeparator(menu);
            ContextMenuExtensions.AddMenuItem(menu, Strings.AddToHome, BookmarkMenuItemClick, ResourceStrings.Lookup(181830), false, false, true);
            ContextMenuExtensions.AddSeparator(menu);

            // Each stored bookmark becomes an item with its Url as tag; all of them share
            // BookmarkMenuItemClick.
            foreach (var item in Stores.Searches.Search(new TextFilter()))
            {
                ContextMenuExtensions.AddMenuItem(menu, item.Title, BookmarkMenuItemClick, item.Url, false, false, true);
            }
            return menu;
        }

        private void AddBookmarksMenuClick(object sender, RoutedEventArgs e)
        {
            // Prefills the dialog with the current page's title and address.
            var dlg = new AddBookmarkDialog
            {
                BookmarkTitle = _chromiumWebBrowser.Title,
                BookmarkUrl = _chromiumWebBrowser.Address,
                Owner = Window.GetWindow(this)
            };
            dlg.ShowDialog();
        }

        private void EditBookmarksClick(object sender, RoutedEventArgs e)
        {
            var dlg = new EditBookmarksDialog
            {
                Owner = Window.GetWindow(this)
            };
            dlg.ShowDialog();
        }

        private void BookmarkMenuItemClick(object sender, RoutedEventArgs e)
        {
            // The tag goes to NavigateTo unchanged, without the URI handling in Navigate.
            var tag = (string)((RadMenuItem)sender).Tag;
            NavigateTo(tag);
        }

        private void BrowserIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Takes focus only on the change from hidden to visible.
            if (!(bool)e.OldValue && (bool)e.NewValue)
            {
                this.Focus();
            }
        }

        // -------------------------------------------------------------------
        #region Implementation of ILifeSpanHandler

        public bool OnBeforePopup(IWebBrowser browserControl, IBrowser browser, IFrame frame, string targetUrl, string targetFrameName, WindowOpenDisposition targetDisposition, bool userGesture, IPopupFeatures popupFeatures,
            IWindowInfo windowInfo, IBrowserSettings browserSettings, ref bool noJavascriptAccess, out IWebBrowser newBrowser)
        {
            // Null tells CEF that no managed browser is supplied for a popup.
            newBrowser = null;

            // A popup with position and size gets its X and Y recentered over the main window and
            // stays a separate window, as returning false lets it open.
            if (windowInfo.X > 0 && windowInfo.Y > 0 && windowInfo.Width > 0 && windowInfo.Height > 0)
            {
                //x,y coordinates are set, so it's going to be a pop-up window
                //center it on the current window
                var x = windowInfo.X;
                var y = windowInfo.Y;
                // Invoke runs synchronously on the UI thread so the window geometry is read before
                // X and Y are assigned. Example: Left 100, Width 1200, popup width 600 gives x =
                // 100 + (1200 - 600) / 2 = 400.
                Dispatcher.Invoke(new Action(() =>
                {
                    var mainWindow = Window.GetWindow(this);
                    x = (int)mainWindow.Left + (int)(mainWindow.Width - windowInfo.Width) / 2;
                    y = (int)mainWindow.Top + (int)(mainWindow.Height - windowInfo.Height) / 2;
                }));

                windowInfo.X = x;
                windowInfo.Y = y;

                return false;
            }
            else
            {
                global::Recipes.TraceLog.LogInfo("Paprika Futuristic Technologies");
            }

            //Load all other targets in same window
            browserControl.Load(targetUrl);
            // Any other target loads in this browser, and returning true cancels the popup.
            return true;
        }

        public void OnBeforeClose(IWebBrowser browserControl, IBrowser browser)
        {
            global::Recipes.TraceLog.LogInfo("OnBeforeClose");
        }

        public bool DoClose(IWebBrowser browserControl, IBrowser browser)
        {
            // False leaves closing to CEF's default handling.
            return false;
        }

        public void OnAfterCreated(IWebBrowser browserControl, IBrowser browser)
        {
        }
        #endregion

        #region Implementation of IContextMenuHandler

        /// <summary>
        /// The native menu model is left unchanged; RunContextMenu replaces the native menu.
        /// </summary>
        public void OnBeforeContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model)
        {
        }

        public bool OnContextMenuCommand(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, CefMenuCommand commandId, CefEventFlags eventFlags)
        {
            // False leaves command handling to CEF.
            return false;
        }

        public void OnContextMenuDismissed(IWebBrowser browserControl, IBrowser browser, IFrame frame)
        {
            // Runs on the browser's dispatcher so the WPF ContextMenu property is cleared on the
            // UI thread.
            _chromiumWebBrowser.Dispatcher.Invoke(() => RemoveContextMenu());
        }

        /// <summary>
        /// Returning true tells CEF this handler shows the menu; a WPF menu opens only when
        /// AddImageMenuItemsAsync added items.
        /// </summary>
        public bool RunContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model, IRunContextMenuCallback callback)
        {
            _chromiumWebBrowser.Dispatcher.Invoke<Task>(async () =>
            {
                var contextMenu = new System.Windows.Controls.ContextMenu();
                if (await AddImageMenuItemsAsync(contextMenu, parameters.HasImageContents ? parameters.SourceUrl : null))
                {
                    contextMenu.IsOpen = true;
                    //auto close on browser events + custom handling
                    RoutedEventHandler onClosed = null;
                    // On close the handler detaches itself and cancels the CEF callback unless CEF
                    // has already disposed it.
                    onClosed = (o, s) =>
                    {
                        contextMenu.Closed -= onClosed;
                        if (!callback.IsDisposed)
                        {
                            callback.Cancel();
                        }
                    };
                    contextMenu.Closed += onClosed;
                    // Attaching the menu to the browser lets OnContextMenuDismissed remove it
                    // again through RemoveContextMenu.
                    _chromiumWebBrowser.ContextMenu = contextMenu;
                }
            });
            return true;
        }

        private async Task<bool> AddImageMenuItemsAsync(System.Windows.Controls.ContextMenu contextMenu, string sourceUrl)
        {
            contextMenu.Items.Clear();
            // The mouse position over the browser area is passed to IsRecipePage with fractions
            // dropped, e.g. (120.7, 45.2) becomes IsRecipePage(120,45).
            var pos = Mouse.GetPosition(WebViewContainer);
            string imageUrl = null;
            try
            {
                var script = string.Format("{0}; IsRecipePage({1},{2});", extractRecipeJavascript.Value, (int)pos.X, (int)pos.Y);
                var response = await _chromiumWebBrowser.EvaluateScriptAsync(script);
                // A string result is taken as the image URL under the mouse; a failed script or
                // another result type is logged and treated as no image.
                imageUrl = (string)response.Result;
            }
            catch (Exception e)
            {
                global::Recipes.TraceLog.LogError("IsRecipePage:" + e.Message);
            }

            // An image under the mouse yields three image items, each tagged with the image URL.
            if (!string.IsNullOrEmpty(imageUrl))
            {
                AddMenuItem(contextMenu, Strings.ContextMenu_UseAsRecipePhoto, SetRecipePhotoClick, imageUrl);
                AddMenuItem(contextMenu, Strings.ContextMenu_CopyImage, CopyImageToClipboard, imageUrl);
                AddMenuItem(contextMenu, Strings.ContextMenu_SaveImageAs, SaveImageAsClick, imageUrl);

                return true;
            }

            // Without an image, selected text gives a single Copy item; with neither, false keeps
            // the menu closed.
            var selectedText = await GetSelectedTextAsync();
            if (string.IsNullOrEmpty(selectedText))
            {
                return false;
            }

            AddMenuItem(contextMenu, "Copy", CopyTextToClipboard, selectedText);
            return true;
        }

        private void AddMenuItem(System.Windows.Controls.ContextMenu contextMenu, string header, RoutedEventHandler handler, object tag)
        {
            var item = new System.Windows.Controls.MenuItem();
            item.Click += handler;
            // The handler reads its data back from the item's Tag.
            item.Tag = tag;
            item.Header = header;
            contextMenu.Items.Add(item);
        }

        private async void SetRecipePhotoClick(object sender, RoutedEventArgs e)
        {
            var tag = ((System.Windows.Controls.MenuItem)sender).Tag as string;
            // Creates a recipe when none is in progress so the photo has a place to go.
            if (_editView == null)
            {
                _editView = new RecipeEditor(null);
            }
            BusyIndicator.IsBusy = true;
            try
            {
                // Downloads the image and adds it with normal orientation; SetUiStatus then shows
                // it as the thumbnail.
                var bytes = await ImageService.Instance.DownloadBytesWithReferrerAsync(tag, null);
                await _editView.AddPhotoAsync(bytes, ImageService.ExifOrientation.Normal, true);
                SetUiStatus();
            }
            catch (Exception ex)
            {
                global::Recipes.TraceLog.LogError("Setting recipe photo failed: " + tag + " : " + ex.Message);
                // The busy indicator is cleared before the error is shown, and again after the try
                // block.
                BusyIndicator.IsBusy = false;
                ShowError(ex.Message, Strings.ImageErrorTitle);
            }
            BusyIndicator.IsBusy = false;
        }

        private void CopyTextToClipboard(object sender, RoutedEventArgs e)
        {
            var tag = ((System.Windows.Controls.MenuItem)sender).Tag as string;
            try
            {
                // The selected text captured when the menu was built is copied, not the current
                // selection.
                Clipboard.SetText(tag);
            }
            catch (Exception ex)
            {
                global::Recipes.TraceLog.LogError("Copying text failed: " + ex.Message);
                ShowError(ex.Message, null);
            }
        }

        private async void SaveImageAsClick(object sender, RoutedEventArgs e)
        {
            var tag = ((System.Windows.Controls.MenuItem)sender).Tag as string;
            string fileName = null;
            try
            {
                fileName = System.IO.Path.GetFileName(new Uri(tag).LocalPath);
                System.IO.Path.GetExtension(fileName);
            }
            catch
            {
                fileName = ResourceStrings.Lookup(185086);
            }

            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                FileName = fileName
            };
            // Nothing is downloaded when the dialog is canceled.
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            BusyIndicator.IsBusy = true;
            try
            {
                // The image is downloaded only after a file has been chosen, then written to that
                // path.
                var bytes = await ImageService.Instance.DownloadBytesWithReferrerAsync(tag, null);
                await ImageService.Instance.WriteBytesAsync(bytes, dialog.FileName);
            }
            catch (Exception ex)
            {
                global::Recipes.TraceLog.LogError("Saving image failed: " + tag + " : " + ex.Message);
                BusyIndicator.IsBusy = false;
                ShowError(ex.Message, Strings.ImageErrorTitle);
            }
            BusyIndicator.IsBusy = false;
        }

        private void RemoveContextMenu()
        {
            _chromiumWebBrowser.ContextMenu = null;
        }

        private async void CopyImageToClipboard(object sender, RoutedEventArgs e)
        {
            var tag = ((System.Windows.Controls.MenuItem)sender).Tag as string;
            BusyIndicator.IsBusy = true;
            try
            {
                var bytes = await ImageService.Instance.DownloadBytesWithReferrerAsync(tag, null);
                // The downloaded bytes are decoded into a bitmap before being placed on the
                // clipboard.
                Clipboard.SetImage(ImageService.Instance.DecodeBitmap(bytes, 0));
            }
            catch (Exception ex)
            {
                global::Recipes.TraceLog.LogError("Copying image failed: " + tag + " : " + ex.Message);
                BusyIndicator.IsBusy = false;
                ShowError(ex.Message, Strings.ImageErrorTitle);
            }
            BusyIndicator.IsBusy = false;
        }

        #endregion
        #endregion

        #region Download Resource handlers

        private async void StartDownload()
        {
            // The busy indicator stays set for the whole download and makes DownloadButtonClick
            // ignore further clicks until it ends.
            BusyIndicator.IsBusy = true;
            try
            {
                var address = _chromiumWebBrowser.Address;
                global::Recipes.TraceLog.LogInfo("Address: " + address);

                // Runs ExtractRecipe from the detection script; its result must be an object with
                // outerHTML and jsonLd, and any other result fails inside the try and shows the
                // download error.
                var js = string.Concat(extractRecipeJavascript.Value, "; ExtractRecipe();");
                var data = await _chromiumWebBrowser.EvaluateScriptAsync(js);
                dynamic rawData = data.Result as ExpandoObject;
                string html = (string)rawData.outerHTML;
                string jsonLd = (string)rawData.jsonLd;

                global::Recipes.TraceLog.LogInfo("Parsing recipe");
                // Sends the address, page HTML and JSON-LD to ApiClient and receives parsed recipe
                // fields as JSON.
                var jObject = await ApiClient.Instance.GetAccount(address, html, jsonLd);

                // A new editor replaces any recipe in progress before the parsed fields are copied
                // in.
                _editView = new RecipeEditor(null);
                var recipe = _editView.Data;
                SetInitialValuesForManuallyImportedRecipe(recipe, jObject, address);
                global::Recipes.TraceLog.LogInfo("Manually Imported, Name: " + recipe.Name + " , url: " + address);
                if (!string.IsNullOrEmpty(recipe.ImageUrl))
                {
                    global::Recipes.TraceLog.LogInfo("Name of the photo: " + recipe.ImageUrl);

                    try
                    {
                        // A failed photo download or thumbnail only removes the thumbnail; the
                        // recipe is still shown.
                        var photo = await ImageService.Instance.DownloadBytesWithReferrerAsync(recipe.ImageUrl, null);
                        await _editView.AddThumbnailAsync(photo, recipe.ImageUrl, null);
                    }
                    catch (Exception e)
                    {
                        global::Recipes.TraceLog.LogError("Saving image failed: " + recipe.ImageUrl + " : " + e.Message);
                        _editView.DeleteThumbnail();
                    }
                }

                // Opens the editor on the parsed recipe once it is complete.
                ParentHost?.ShowRecipeEditPanel(_editView, true);
            }
            catch (Exception ex)
            {
                // Any failure, from the script, the parse request or the field mapping, ends in
                // the same download error message.
                BusyIndicator.IsBusy = false;
                global::Recipes.TraceLog.LogError("Downloading recipe failed", ex);
                ShowError(Strings.UnsuccessfulDownloadMessage, Strings.UnsuccessfulDownload);
            }
            finally
            {
                BusyIndicator.IsBusy = false;
            }
        }

        private void SetInitialValuesForManuallyImportedRecipe(Recipe4 info, JToken data, string sourceUrl)
        {
            // Maps the parsed JSON's snake_case keys onto the recipe; a missing key reads as null
            // and leaves that field null.
            info.Name = (string)data["name"];
            info.CookTime = (string)data["cook_time"];
            info.PrepTime = (string)data["prep_time"];
            info.TotalTime = (string)data["total_time"];
            info.Difficulty = (string)data["difficulty"];
            info.Servings = (string)data["servings"];
            info.Ingredients = (string)data["ingredients"];
            info.Directions = (string)data["directions"];
            info.Notes = (string)data["notes"];
            info.NutritionalInfo = (string)data["nutritional_info"];
            info.Description = (string)data["description"];
            // Source is the host of the page address via SafeExtractHost; SourceUrl keeps the full
            // address.
            info.Source = sourceUrl.SafeExtractHost();
            info.SourceUrl = sourceUrl;
            info.ImageUrl = (string)data["image_url"];
        }

        #endregion
    }
}
