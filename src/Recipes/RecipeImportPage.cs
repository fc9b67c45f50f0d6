/*
 * Hosts an embedded WebView2 browser next to a row of field toggles, and builds a recipe from the
 * page being browsed inside a RecipeEditor held in the Editor field. Addresses go through
 * ProcessAddress and NavigateTo; an address that arrives before the web view is ready is kept in
 * DeferredUrl and replayed once CreateWebview finishes. Each toggle copies the page selection, or
 * clipboard text, into one recipe field. The download button saves the collected editor, or, when
 * nothing has been collected, imports the whole page: first from script-extracted page data, then
 * from a remote service. The browser's own context menu and downloads are replaced: images and
 * selections are offered to this page instead. The web view's lifetime follows the control's
 * Loaded and Unloaded events, and the edit panel hands its editor back through the
 * IEditRecipeListener callbacks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Humanizer;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Telerik.Windows.Controls;

namespace Recipes
{
    public partial class RecipeImportPage : ViewBase, IEditRecipeListener
    {
        /// <summary>
        /// One command object shared by all instances; its Ctrl+S key gesture is attached in the
        /// static constructor below.
        /// </summary>
        public static RoutedCommand SaveRecipeCommand = new RoutedCommand();

        internal const string ExtractionFileName = "browser-extraction.json";

        /// <summary>
        /// The current browser control. It is null before CreateWebview runs and after
        /// ReleaseWebview. CreateWebview compares against it after its await to tell whether the
        /// page was unloaded in the meantime.
        /// </summary>
        private WebView2 WebView;
        /// <summary>
        /// True only from the end of a successful CreateWebview until ReleaseWebview. While it is
        /// false, NavigateTo and ProcessAddress store the address in DeferredUrl instead of
        /// navigating.
        /// </summary>
        private bool WebViewInitialized;
        /// <summary>
        /// The recipe being collected; null means nothing has been collected yet. It is created
        /// lazily by the toggles, EditClick and image download, replaced by whole-page import,
        /// cleared by save or discard, and replaced by the edit panel's instance in
        /// EditRecipeCollapsed.
        /// </summary>
        private RecipeEditor Editor;
        /// <summary>
        /// The image that the markup gave RecipeImage. UpdateButtonStates shows it again whenever
        /// the recipe has no thumbnail.
        /// </summary>
        private ImageSource DocumentImageSource;

        // Focus the address box once the control is loaded
        private bool RefreshV;

        // Are we navigating?
        private bool IsNavigating;

        // Address of the navigation that was started last
        private string StartingUrl;

        // Defer loading a reference from the outside until loading is done
        private string DeferredUrl = AppSettings2.DefaultBrowserUrl2;

        /// <summary>
        /// Runs once per type before first use, so the gesture is added a single time however many
        /// pages are created.
        /// </summary>
        static RecipeImportPage() {
            SaveRecipeCommand.InputGestures.Add(new KeyGesture(Key.S, ModifierKeys.Control));
        }

        // Let's start
        public RecipeImportPage() {
            // Must run first, because the named controls used below are created here.
            InitializeComponent();

            // Each control gets its own automation id, taken by key from the resource table rather
            // than written inline.
            AutomationExtensions.SetAutomationId(EditButton, ResourceStrings.Lookup(167013));
            AutomationExtensions.SetAutomationId(AddressBox, ResourceStrings.Lookup(166937));
            AutomationExtensions.SetAutomationId(OptionsButton, ResourceStrings.Lookup(166913));
            AutomationExtensions.SetAutomationId(DownloadButton, ResourceStrings.Lookup(167051));
            AutomationExtensions.SetAutomationId(CancelButton, ResourceStrings.Lookup(167099));
            AutomationExtensions.SetAutomationId(MenuDropDownButton, ResourceStrings.Lookup(167084));
            AutomationExtensions.SetAutomationId(NameToggle, ResourceStrings.Lookup(167073));
            AutomationExtensions.SetAutomationId(IngredientsToggle, ResourceStrings.Lookup(166734));
            AutomationExtensions.SetAutomationId(DirectionsToggle, ResourceStrings.Lookup(166673));
            AutomationExtensions.SetAutomationId(CuisineToggle, ResourceStrings.Lookup(179976));
            AutomationExtensions.SetAutomationId(PrepTimeToggle, ResourceStrings.Lookup(180009));
            AutomationExtensions.SetAutomationId(CookTimeToggle, ResourceStrings.Lookup(180182));
            AutomationExtensions.SetAutomationId(TotalTimeToggle, ResourceStrings.Lookup(180115));
            AutomationExtensions.SetAutomationId(ServingsButton, ResourceStrings.Lookup(180097));
            AutomationExtensions.SetAutomationId(NotesToggle, ResourceStrings.Lookup(176420));
            AutomationExtensions.SetAutomationId(ExtraInfoToggle, ResourceStrings.Lookup(176587));
        }

        // Create the web view once the control is shown
        protected override void ControlLoaded(object sender, RoutedEventArgs e) {
            base.ControlLoaded(sender, e);
            // CreateWebview is async void and returns at its first await, so the listener and
            // image capture below run before the web view is ready.
            CreateWebview();
            // Registers this page for the edit panel's saved, canceled and collapsed callbacks.
            ParentHost.Listener = this;
            // Captured at load, before UpdateButtonStates has a chance to swap in a recipe
            // thumbnail. Capturing later could store a thumbnail as the fallback image.
            DocumentImageSource = RecipeImage.Source;
        }

        // Cleanly kill the web view
        protected override void ControlUnloaded(object sender, RoutedEventArgs e) {
            base.ControlUnloaded(sender, e);
            // Detaches and disposes the control; a later load creates a fresh one through
            // CreateWebview.
            ReleaseWebview();
        }

        // Put the cursor in the url box when the user clicks
        private void TextBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            // When the box already has focus, the click places the caret normally. Otherwise the
            // first click selects the whole address and is marked handled, so the mouse-down does
            // not collapse that selection right away.
            if (AddressBox.IsFocused) return;

            AddressBox.SelectAll();
            e.Handled = true;
            AddressBox.Focus();
        }

        // Navigation -- Back
        private void BackClick(object sender, RoutedEventArgs e) {
            // CoreWebView2 is null until initialization completes, so before then the button does
            // nothing.
            WebView.CoreWebView2?.GoBack();
        }

        // Navigation -- Forward
        private void ForwardClick(object sender, RoutedEventArgs e) {
            WebView.CoreWebView2?.GoForward();
        }

        // Navigation -- Menu
        private void MenuClick(object sender, RoutedEventArgs e) {
            // The menu is rebuilt on every click, so its bookmark list reflects the store at that
            // moment.
            var menu = CreateMenu();
            menu.PlacementTarget = sender as Button;
            menu.IsOpen = true;
        }
        
        // Navigation -- Paste
        private void PasteOpening(object sender, RoutedEventArgs e) {
            // Evaluated each time the menu opens, so the item is enabled only while the clipboard
            // holds text.
            PasteMenuItem.IsEnabled = Clipboard.ContainsText();
        }

        // Navigation -- Paste - Click
        private void PasteClick(object sender, RoutedEventArgs e) {
            if (!Clipboard.ContainsText()) return;

            // Trimmed, because pasted addresses often carry surrounding whitespace or newlines; if
            // nothing is left, nothing happens.
            var text = Clipboard.GetText()?.Trim();
            if (string.IsNullOrEmpty(text)) return;

            AddressBox.Text = text;
            // Focus leaves the address box before the load starts. UpdateNavigatingUI hides the
            // progress bar while the box is focused, so this lets the bar show.
            WebView.Focus();
            ProcessAddress(text);
        }

        // The address to share, falling back to the navigation that was started last
        private string ShareableUrl {
            // Falls back to StartingUrl when the web view has no source yet or reports a specific
            // placeholder value from the resource table. The placeholder is rejected again after
            // the fallback, so null means there is nothing worth sharing. Example: CurrentUrl is
            // null and StartingUrl is an http address, so that address is returned.
            get {
                string url = CurrentUrl;
                if (string.IsNullOrEmpty(url) || url == ResourceStrings.Lookup(176611)) {
                    url = StartingUrl;
                }
                if (!string.IsNullOrEmpty(url) && url != ResourceStrings.Lookup(176611)) {
                    return url;
                }
                return null;
            }
        }

        // Navigation -- Share Menu -- Copy the link
        private void ShareClick(object sender, RoutedEventArgs e) {
            string url = ShareableUrl;
            // The toast appears only when there is an address and the clipboard write succeeds; on
            // failure the error text is not shown.
            if (url != null && ClipboardHelper.SetText(url, out string error)) {
                ToastPopup.ShowToast(Strings.CookbookVersionText, this, null, null);
            }
        }

        // Navigation -- Share Menu -- Web
        private void ShareWebClick(object sender, RoutedEventArgs e) {
            string url = ShareableUrl;
            if (url != null) {
                // The page address is escaped with Uri.EscapeDataString before it is appended to a
                // prefix from the resource table, so characters such as & or ? stay inside a
                // single value.
                UrlLauncher.OpenInBrowser(ResourceStrings.Lookup(176525) + Uri.EscapeDataString(url));
            }
        }

        // Navigation -- Share Menu -- Open in the default browser
        private void OpenInBrowserClick(object sender, RoutedEventArgs e) {
            string url = ShareableUrl;
            if (url != null) {
                UrlLauncher.OpenInBrowser(url);
            }
        }

        // Navigation -- Refresh / Stop
        private void RefreshClick(object sender, RoutedEventArgs e) {
            // Stop or reload depending on running state
            if (IsNavigating) {
                // IsNavigating is set by NavigationStarting and cleared by NavigationCompleted, so
                // the same button stops a running load or reloads an idle page.
                WebView.CoreWebView2?.Stop();
            } else {
                WebView.CoreWebView2?.Reload();
            }
            // Refreshes the icons at once; the navigation events refresh them again when they
            // arrive.
            UpdateNavigatingUI();
        }

        // Recipe Details -- Toggle buttons
        private async void RecipeDetailsToggleClicked(object sender, RoutedEventArgs e) {
            // An async void handler, so every exception must be caught here. The catch logs and
            // shows the message instead of letting it reach the dispatcher.
            try {
                // Who clicked
                var button = (RadToggleButton) sender;

                // Take the text selected in the page, falling back to the clipboard
                var text = await GetPageTextAsync();
                // Records where the text came from, so clipboard text can be cleared after use
                // while page selections are left alone.
                var fromClipboard = false;
                if (string.IsNullOrEmpty(text)) {
                    text = Paste();
                    fromClipboard = true;
                }
                else {
                    // When page text was found, a further script from the resource table is
                    // started without awaiting it; its result is ignored.
                    WebView.CoreWebView2?.ExecuteScriptAsync(ResourceStrings.Lookup(166989));
                }

                // Decides whether the edit panel opens. It opens whenever no text was found, and
                // also when the target field already had content. That content is checked before
                // UpdateRecipeField overwrites or appends, so the order of the two calls below
                // matters.
                var openEditor = false;
                if (!string.IsNullOrEmpty(text)) {
                    // Clearing the clipboard after use means the next click without a page
                    // selection does not apply the same text again.
                    if (fromClipboard) Clipboard.Clear();
                    // Applies a substitution pair from the resource table to the whole text, then
                    // trims it.
                    text = text.Replace(ResourceStrings.Lookup(167055), ResourceStrings.Lookup(167053)).Trim();

                    // Open the editor when the field already had something in it
                    openEditor = HasFieldContent(button);

                    // Update the field
                    UpdateRecipeField(button, text);
                }
                else {
                    openEditor = true;
                }

                // The same Editor instance is handed to the panel, so edits made there act on the
                // recipe this page keeps collecting into.
                if (openEditor) ParentHost.ShowRecipeEditPanel(Editor, true);

                // Update the button 
                UpdateButtonStates();
            } catch (Exception x) {
                TraceLog.LogError(ResourceStrings.Lookup(174647), x);
                UIElementExtensions.ShowMessage(this, x.Message, null);
            }
        }

        /// <summary>
        /// Script errors and timeouts are logged and yield null, which makes the caller fall back
        /// to the clipboard. The script result arrives JSON-encoded and is unwrapped to a plain
        /// string.
        /// </summary>
        private async Task<string> GetPageTextAsync() {
            string text = null;
            try {
                var result = await WebViewHelper.ExecuteScriptWithTimeoutAsync(WebView.CoreWebView2, ResourceStrings.Lookup(184932), null);
                text = WebViewHelper.UnwrapJsonString(result);
            } catch (Exception x) {
                TraceLog.LogError(ResourceStrings.Lookup(184892) + x.Message);
            }
            return text;
        }

        /// <summary>
        /// Returns null when the clipboard holds no text. Only OutOfMemoryException is caught here;
        /// any other clipboard exception reaches the toggle handler's catch.
        /// </summary>
        private string Paste() {
            string text = null;
            try {
                text = Clipboard.ContainsText() ? Clipboard.GetText() : null;
            } catch (OutOfMemoryException x) {
                TraceLog.LogError(ResourceStrings.Lookup(176563) + x.Message);
            }

            return text;
        }

        /// <summary>
        /// Returns false when no editor exists yet, so the first field click never opens the panel
        /// for a replacement. Each toggle is checked against the same recipe property that
        /// UpdateRecipeField writes and UpdateButtonStates reads for it, so the three mappings must
        /// change together.
        /// </summary>
        private bool HasFieldContent(RadToggleButton button) {
            var data = Editor?.Data;
            if (data == null) return false;

            // See if the recipe has something to replace
            if (button == NameToggle) return StringExtensions.HasContent(data.Name);
            if (button == PrepTimeToggle) return StringExtensions.HasContent(data.PrepTime);
            if (button == CookTimeToggle) return StringExtensions.HasContent(data.CookTime);
            if (button == TotalTimeToggle) return StringExtensions.HasContent(data.TotalTime);
            if (button == ServingsButton) return StringExtensions.HasContent(data.Servings);
            if (button == IngredientsToggle) return StringExtensions.HasContent(data.Description);
            if (button == DirectionsToggle) return StringExtensions.HasContent(data.Ingredients);
            if (button == CuisineToggle) return StringExtensions.HasContent(data.Directions);
            if (button == NotesToggle) return StringExtensions.HasContent(data.Notes);
            // Any button not listed above gives false.
            return button == ExtraInfoToggle && StringExtensions.HasContent(data.NutritionalInfo);
        }

        private void CancelClick(object sender, RoutedEventArgs e) {
            DiscardRecipe();
        }

        // Save the collected recipe, or import the whole page
        private async void SaveRecipe(object sender, RoutedEventArgs e) {
            // The IsBusy guard stops a save or import from starting while another import or image
            // download is still running.
            try {
                if (IsBusy) return;

                // When the subscription check fails, a purchase window is shown without blocking,
                // and nothing is saved or imported.
                if (!SubscriptionManager.Instance.CanAct()) {
                    new PurchaseWindow(Stage.Third, false, null, null, false) {
                        Owner = Window.GetWindow(this)
                    }.Show();
                    return;
                }

                // With collected data the button saves; without it, the same button imports the
                // whole page. This matches UpdateButtonStates, which relabels the button using the
                // same HasData test.
                if (Editor?.HasData ?? false) {
                    var label = Editor.GetCopyLabel();
                    // A non-null label means confirmation is required first. Declining returns and
                    // leaves Editor and the collected data untouched.
                    if (label != null && !await UIElementExtensions.ConfirmAsync(this, label, Strings.ThumbnailPreviewText, Strings.CookbookCopyText, null)) return;

                    await Editor.SaveAsync();
                    // Editor is cleared only after SaveAsync completes. If the save throws, the
                    // catch leaves the collected recipe in place so it can be saved again.
                    Editor = null;
                    UpdateButtonStates();
                }
                else {
                    ImportRecipe();
                }
            } catch (Exception x) {
                TraceLog.LogError(ResourceStrings.Lookup(166444), x);
                UIElementExtensions.ShowMessage(this, x.Message, null);
            }
        }

        private void EditClick(object sender, RoutedEventArgs e) {
            // Opens the editor even when nothing has been collected, by creating an empty recipe.
            // ApplyPageSource then gives it the current page as its source if it has none.
            if (Editor == null) Editor = new RecipeEditor(null);
            ApplyPageSource();
            ParentHost.ShowRecipeEditPanel(Editor, true);
        }

        // Process enter
        private void SearchBoxKeyUp(object sender, KeyEventArgs e) {
            if (e.Key == Key.Enter) {
                // Focus moves to the browser first, for the same progress-bar reason as in
                // PasteClick.
                WebView.Focus();
                var text = AddressBox.Text.Trim();
                ProcessAddress(text);
            }
        }

        /// <summary>
        /// Turns typed text into a URI using prefixes and format strings from the resource table.
        /// Text that starts with either of two prefixes is used as is. Text that contains one
        /// marker, or lacks another, is placed into one format string. Anything else gets a prefix
        /// added unless it already starts with it. Empty text does nothing.
        /// </summary>
        public void ProcessAddress(string text) {
            // Enter
            if (string.IsNullOrEmpty(text)) return;

            // Force a site if it doesn't have it
            string uri;
            if (text.StartsWith(ResourceStrings.Lookup(176328)) || text.StartsWith(ResourceStrings.Lookup(176358))) {
                uri = text;
            } else if (text.Contains(ResourceStrings.Lookup(176353)) || !text.Contains(ResourceStrings.Lookup(182941))) {
                uri = string.Format(ResourceStrings.Lookup(182396), text);
            } else {
                uri = text.StartsWith(ResourceStrings.Lookup(182296)) ? text : string.Format(ResourceStrings.Lookup(182293), text);
            }

            // Load that page
            if (!WebViewInitialized) {
                // Before the web view is ready, each call overwrites DeferredUrl, so only the last
                // address given is loaded once initialization finishes.
                DeferredUrl = uri;
                return;
            }
            NavigateTo(uri);
        }

        /// <summary>
        /// Started from ControlLoaded. WebView is assigned before the await, so ReleaseWebview can
        /// remove and dispose the control even while initialization is still running.
        /// </summary>
        private async void CreateWebview() {
            // Create the webview on the main thread
            var webView = new WebView2();
            WebView = webView;
            WebViewHost.Children.Add(webView);

            try {
                // If initialization fails, the error is logged and shown. The handlers are never
                // attached and WebViewInitialized stays false, so later addresses keep collecting
                // in DeferredUrl.
                await WebViewHelper.InitializeWebViewAsync(webView);
            } catch (Exception x) {
                TraceLog.LogError(ResourceStrings.Lookup(166504), x);
                UIElementExtensions.ShowMessage(this, x.Message, null);
                return;
            }

            // Navigate, but only if the page wasnt closed
            if (!ReferenceEquals(WebView, webView)) return;

            // Reached only when this control is still the page's current one. Each handler is
            // attached once per control here and removed again in ReleaseWebview.
            var core = webView.CoreWebView2;
            core.NavigationStarting += NavigationStarting;
            core.NavigationCompleted += NavigationCompleted;
            core.HistoryChanged += WebView2_HistoryChanged;
            core.NewWindowRequested += NewWindow;
            core.ContextMenuRequested += ContextMenuRequested;
            core.DownloadStarting += WebViewOnDownloadStarting;
            // From this point NavigateTo navigates directly instead of deferring.
            WebViewInitialized = true;
            // Back and Forward are enabled from the new control's history. The deferred address is
            // then replayed through ProcessAddress; at first it holds the default browser address
            // from settings.
            UpdateNavigationButtonStates();

            // Try running again
            ProcessAddress(DeferredUrl);
        }

        /// <summary>
        /// Returns at once when there is no control. Handlers are removed before disposal, so the
        /// disposed control holds no references to this page through them.
        /// </summary>
        private void ReleaseWebview() {
            WebView2 view = this.WebView;
            if (view == null)
                return;
            CoreWebView2 coreWebView2 = view.CoreWebView2;
            if (coreWebView2 != null)
            {
                coreWebView2.NavigationStarting -= NavigationStarting;
                coreWebView2.NavigationCompleted -= NavigationCompleted;
                coreWebView2.HistoryChanged -= WebView2_HistoryChanged;
                coreWebView2.NewWindowRequested -= NewWindow;
                coreWebView2.ContextMenuRequested -= ContextMenuRequested;
                coreWebView2.DownloadStarting -= WebViewOnDownloadStarting;
            }
            // Clearing WebView also tells a still-running CreateWebview that its control is no
            // longer current. Resetting the flags makes NavigateTo defer until a new control is
            // ready.
            this.WebView = null;
            this.WebViewInitialized = false;
            this.IsNavigating = false;
            this.WebViewHost.Children.Remove(view);
            view.Dispose();
        }

        private string CurrentUrl {
            // Null while either the control or its core is missing.
            get => WebView?.CoreWebView2?.Source;
        }

        /// <summary>
        /// Script text read from an application resource, then prepended to several smaller script
        /// expressions below.
        /// </summary>
        private Lazy<string> ShareScript => new Lazy<string>(() => AppPaths.ReadResourceText(ResourceStrings.Lookup(167479)));

        /// <summary>
        /// Has three paths. With no web view, it downloads the image plainly with no referrer. For
        /// URLs starting with one prefix from the resource table (compared case-insensitively), a
        /// page script turns the URL into another address, which is then downloaded. Otherwise it
        /// downloads with the page address as referrer and, for http or https URLs, with the page's
        /// cookies.
        /// </summary>
        private async Task<byte[]> DownloadImageAsync(string imageUrl) {
            var webView = WebView?.CoreWebView2;
            if (webView == null) return await ImageService.Instance.DownloadBytesWithReferrerAsync(imageUrl, null);

            if (imageUrl.StartsWith(ResourceStrings.Lookup(179967), StringComparison.OrdinalIgnoreCase)) {
                // JsonConvert.ToString quotes and escapes the URL as a string literal, so quotes
                // or backslashes inside it cannot change the script's structure.
                var imageSource = await WebViewHelper.ExecuteScriptWithTimeoutAsync(webView, ShareScript.Value + ResourceStrings.Lookup(179576) + JsonConvert.ToString(imageUrl) + ResourceStrings.Lookup(179480), null);
                var imageUri = WebViewHelper.UnwrapJsonString(imageSource);
                // A null result from the script is turned into an exception, which every caller
                // catches and logs.
                if (imageUri == null) throw new Exception(ResourceStrings.Lookup(179479) + imageUrl);

                return await ImageService.Instance.DownloadBytesWithReferrerAsync(imageUri, null);
            }

            // Only gather cookies from the page for standard web URLs
            string cookieHeader = null;
            // Cookies are read only for absolute http or https URLs; other schemes are downloaded
            // with no cookie header.
            if (Uri.TryCreate(imageUrl, UriKind.Absolute, out var imageUriObj)
                    && (imageUriObj.Scheme == Uri.UriSchemeHttp || imageUriObj.Scheme == Uri.UriSchemeHttps)) {
                try {
                    var cookies = await webView.CookieManager.GetCookiesAsync(imageUrl);
                    if (cookies.Count > 0) {
                        // Each cookie contributes its Name, a separator and its Value, and the
                        // pairs are joined with another separator, giving one header string for
                        // all cookies.
                        cookieHeader = string.Join(ResourceStrings.Lookup(179490), cookies.ConvertAll(c => c.Name + ResourceStrings.Lookup(167628) + c.Value));
                    }
                } catch (Exception cx) {
                    // A failed cookie lookup is only logged; the download still goes ahead without
                    // cookies.
                    TraceLog.LogError(ResourceStrings.Lookup(179489) + imageUrl + ResourceStrings.Lookup(179666) + cx.Message);
                }
            }

            return await ImageService.Instance.DownloadBytesWithReferrerAsync(imageUrl, webView.Source, cookieHeader, null);
        }

        // Import the whole page into a new recipe
        private async void ImportRecipe() {
            StartBusy(Strings.PhotoFilterText);
            try {
                var url = CurrentUrl;
                // Pages whose address contains a marker from the resource table are refused with a
                // message before any extraction.
                if (url.Contains(ResourceStrings.Lookup(179322))) {
                    StopBusy();
                    UIElementExtensions.ShowMessage(this, Strings.CookbookRatingText, Strings.CookbookFollowText);
                    return;
                }

                // For pages that PageData classifies specially, access is checked. When the
                // purchase mode is zero, or partial access exists, but full access is missing,
                // LinkRouter takes over with ImportRecipe as its callback and this run stops. In
                // any other case the import continues.
                if (PageData.IsFacebookUrl(url)) {
                    if ((int) PurchaseAccess.PurchaseModeProvider() == 0 || PurchaseAccess.HasAccess(SearchResultKind.Cookbook)) {
                        if (!PurchaseAccess.HasFullAccess(SearchResultKind.Cookbook)) {
                            StopBusy();
                            LinkRouter.HandleLink(this, SearchResultKind.Cookbook, ImportRecipe);
                            return;
                        }
                    }
                }

                // Try the data that the page itself describes
                var page = await ExtractPageDataAsync();
                // Page data wins when either of its sources produces a recipe;
                // ImportFromPageDataAsync assigns Editor itself.
                if (page != null && await ImportFromPageDataAsync(page, url)) {
                    StopBusy();
                    ParentHost.ShowRecipeEditPanel(Editor, true);
                    return;
                }

                // Otherwise ask the service
                var script = ShareScript.Value + ResourceStrings.Lookup(181739);
                // The script result must be a JSON object. Two of its properties are sent to the
                // API together with the URL. JObject.Parse throws on any other result, which lands
                // in the generic catch.
                var result = JObject.Parse(await WebViewHelper.ExecuteScriptWithTimeoutAsync(WebView.CoreWebView2, script, null));
                var first = (string) result[ResourceStrings.Lookup(181644)];
                var second = (string) result[ResourceStrings.Lookup(181639)];
                var json = await ApiClient.Instance.GetAccount(url, second, first);

                // The service reply fills a fresh editor, which replaces any Editor collected
                // before.
                Editor = new RecipeEditor(null);
                var data = Editor.Data;
                FillFromJson(data, json, url);

                // If the image fails to download, the recipe is kept but its thumbnail is deleted.
                if (!string.IsNullOrEmpty(data.ImageUrl)) {
                    try {
                        var imagebytes = await DownloadImageAsync(data.ImageUrl);
                        await Editor.AddThumbnailAsync(imagebytes, data.ImageUrl, null);
                    } catch (Exception x) {
                        TraceLog.LogError(ResourceStrings.Lookup(181632) + data.ImageUrl + ResourceStrings.Lookup(181686) + x.Message);
                        Editor.DeleteThumbnail();
                    }
                }

                StopBusy();
                ParentHost.ShowRecipeEditPanel(Editor, true);

            } catch (ApiErrorException ax) when (ax.ErrorCode == ApiErrorException.BadRequestCode) {
                // Bad-request responses are handled as an access problem: logged as information
                // and answered with the purchase window rather than an error message.
                StopBusy();
                TraceLog.LogInfo(ResourceStrings.Lookup(181332) + ax.Message);
                new PurchaseWindow(Stage.Second, false, SearchResultKind.Cookbook, null, false) {
                    Owner = Window.GetWindow(this)
                }.Show();

            } catch (ApiErrorException ax) {
                // Other API errors show the server's message, with a different secondary text for
                // the rate-limited code.
                StopBusy();
                TraceLog.LogError(ResourceStrings.Lookup(181363), ax);
                UIElementExtensions.ShowMessage(this, ax.Message, ax.ErrorCode == ApiErrorException.RateLimitedCode ? Strings.SharingStatusText : Strings.CookbookFollowText);

            } catch (Exception x) {
                // Any other failure shows a fixed message rather than the exception text.
                StopBusy();
                TraceLog.LogError(ResourceStrings.Lookup(185565), x);
                UIElementExtensions.ShowMessage(this, Strings.CookbookFavoriteText, Strings.CookbookFollowText);

            } finally {
                StopBusy();
            }
        }

        /// <summary>
        /// A key missing from the JSON gives null for that property, because the string cast of a
        /// null token yields null. Source is the host extracted from the URL, and SourceUrl is the
        /// full URL.
        /// </summary>
        private void FillFromJson(Recipe4 recipe, JToken json, string url) {
            recipe.Name = (string) json[ResourceStrings.Lookup(182318)];
            recipe.CookTime = (string) json[ResourceStrings.Lookup(182308)];
            recipe.PrepTime = (string) json[ResourceStrings.Lookup(182490)];
            recipe.TotalTime = (string) json[ResourceStrings.Lookup(182480)];
            recipe.Difficulty = (string) json[ResourceStrings.Lookup(182471)];
            recipe.Servings = (string) json[ResourceStrings.Lookup(182522)];
            recipe.Ingredients = (string) json[ResourceStrings.Lookup(182515)];
            recipe.Directions = (string) json[ResourceStrings.Lookup(182503)];
            recipe.Notes = (string) json[ResourceStrings.Lookup(182426)];
            recipe.NutritionalInfo = (string) json[ResourceStrings.Lookup(182420)];
            recipe.Description = (string) json[ResourceStrings.Lookup(182405)];
            recipe.Source = StringExtensions.SafeExtractHost(url);
            recipe.SourceUrl = url;
            recipe.ImageUrl = (string) json[ResourceStrings.Lookup(182457)];
        }

        private async Task<PageData> ExtractPageDataAsync() {
            try {
                // ResolveNewestAsync is given RunScriptAsync for running scripts in the page. It
                // returns the raw JSON and the parsed PageData.
                var (json, page) = await ReleaseManifest.ResolveNewestAsync(RunScriptAsync);
                // Empty JSON, like any exception below, yields null, which sends ImportRecipe on
                // to the remote service.
                if (string.IsNullOrEmpty(json)) {
                    TraceLog.LogError(ResourceStrings.Lookup(185283));
                    return null;
                }

                if (AppPaths.HasCustomDataRoot) {
                    // With a custom data root, the raw JSON is also written to a file in the data
                    // directory, replacing any earlier copy.
                    File.WriteAllText(Path.Combine(AppPaths.DataDirectory, ResourceStrings.Lookup(185273)), json);
                }

                return page;
            } catch (Exception x) {
                TraceLog.LogError(ResourceStrings.Lookup(185249), x);
                return null;
            }
        }

        /// <summary>
        /// Tries the sources in the order PageData gives for this URL and stops at the first one
        /// that yields a recipe. SignedOut maps to the service upload and SignedIn to the page's
        /// structured recipe; any other value is skipped. False means neither source worked.
        /// </summary>
        private async Task<bool> ImportFromPageDataAsync(PageData page, string url) {
            foreach (var source in page.GetSourceOrder(url)) {
                switch (source) {
                    case AuthState.SignedOut:
                        if (await ImportFromServiceAsync(page, url)) return true;
                        break;
                    case AuthState.SignedIn:
                        if (await ImportFromJsonAsync(page, url)) return true;
                        break;
                }
            }
            return false;
        }

        private async Task<bool> ImportFromJsonAsync(PageData page, string url) {
            // Without a recipe in the page data this source fails, and the next source is tried.
            var found = page.FirstRecipe;
            if (found == null) return false;

            var editor = new RecipeEditor(null);
            var data = editor.Data;
            data.Name = found.Name?.Trim();
            // Times, yield and description fall back to empty strings. Ingredients, Directions and
            // NutritionalInfo take whatever PageData provides, which may be null.
            data.PrepTime = found.Times?.PrepTime ?? "";
            data.CookTime = found.Times?.CookTime ?? "";
            data.TotalTime = found.Times?.TotalTime ?? "";
            data.Servings = found.Yield ?? "";
            data.Ingredients = found.IngredientsText;
            data.Directions = found.InstructionsText;
            data.Description = found.Description ?? "";
            data.Notes = "";
            data.NutritionalInfo = found.NutritionText;
            data.Source = StringExtensions.SafeExtractHost(url);
            data.SourceUrl = url;
            // Uses the recipe's own first image, or else the best image found on the page.
            var imageUrl = found.FirstImage ?? page.BestImageUrl;
            data.ImageUrl = imageUrl;
            // Editor is assigned before the image download, so a failed download still leaves the
            // imported text in place and the method returns true.
            Editor = editor;

            if (!string.IsNullOrEmpty(imageUrl)) {
                try {
                    var imagebytes = await DownloadImageAsync(imageUrl);
                    await Editor.AddThumbnailAsync(imagebytes, imageUrl, null);
                } catch (Exception x) {
                    TraceLog.LogError(ResourceStrings.Lookup(184695) + imageUrl + ResourceStrings.Lookup(184598) + x.Message);
                    Editor.DeleteThumbnail();
                }
            }

            return true;
        }

        /// <summary>
        /// Applies only to pages PageData classifies specially, and only with full access. It needs
        /// a first caption, whose text is uploaded together with the page's source URL, or the
        /// address when there is none. An empty or missing recipe list counts as failure, so the
        /// next source is tried.
        /// </summary>
        private async Task<bool> ImportFromServiceAsync(PageData page, string url) {
            if (!PageData.IsFacebookUrl(url)) return false;
            if (!PurchaseAccess.HasFullAccess(SearchResultKind.Cookbook)) return false;

            var site = page.FirstCaption;
            if (site == null) return false;

            var pageUrl = page.SourceUrl(url) ?? url;
            var collection = await TaskExtensions.RunAsync(() => ApiClient.Instance.UploadWithKey(site.Text, pageUrl));
            if (collection?.Recipes == null || collection.Recipes.Count == 0) return false;

            var editor = new RecipeEditor(null);
            editor.ApplyImport(collection, ItemState.Active);
            var data = editor.Data;
            data.Source = StringExtensions.SafeExtractHost(pageUrl);
            data.SourceUrl = pageUrl;
            Editor = editor;

            // The first image with a non-empty URL is added as a photo. A failure there is only
            // logged, and the import still counts as successful.
            var image = page.Images?.Find(i => StringExtensions.HasContent(i.Url));
            if (image != null) {
                try {
                    var imagebytes = await DownloadImageAsync(image.Url);
                    await Editor.AddPhotoAsync(imagebytes, ImageService.ExifOrientation.Normal, true);
                } catch (Exception x) {
                    TraceLog.LogError(ResourceStrings.Lookup(184704) + image.Url + ResourceStrings.Lookup(184740) + x.Message);
                }
            }

            return true;
        }

        private void DiscardRecipe() {
            // Does nothing when no recipe is being collected. Otherwise the editor is marked dirty
            // before being dropped, and the toggles are reset.
            if (Editor == null) return;

            Editor.MarkCookbookDirty();
            Editor = null;
            UpdateButtonStates();
        }

        private void UpdateRecipeField(RadToggleButton button, string text) {
            // Appends the captured text after a separator, then trims. When the field is null,
            // only the separator and the text remain before trimming. Example: Notes holding "a"
            // plus new text "b" gives "a", the separator, then "b".
            string Append(string current, string separator) => ((current ?? "") + separator + text).Trim();

            // Find or create the recipe
            if (Editor == null) Editor = new RecipeEditor(null);

            // Assign
            var current = Editor.Data;
            // Single-line fields are replaced with cleaned text instead of appended to.
            if (button == NameToggle) current.Name = StringExtensions.ToCleanText(text);
            else if (button == PrepTimeToggle) current.PrepTime = StringExtensions.ToCleanText(text);
            else if (button == CookTimeToggle) current.CookTime = StringExtensions.ToCleanText(text);
            else if (button == TotalTimeToggle) current.TotalTime = StringExtensions.ToCleanText(text);
            else if (button == ServingsButton) current.Servings = StringExtensions.ToCleanText(text);

            // Multi-line fields accumulate: each click adds the new text after a separator from
            // the resource table. The two if-chains are independent, and each button appears in
            // only one of them.
            if (button == IngredientsToggle) current.Description = Append(current.Description, ResourceStrings.Lookup(182081));
            else if (button == DirectionsToggle) current.Ingredients = Append(current.Ingredients, ResourceStrings.Lookup(182131));
            else if (button == CuisineToggle) current.Directions = Append(current.Directions, ResourceStrings.Lookup(182081));
            else if (button == NotesToggle) current.Notes = Append(current.Notes, ResourceStrings.Lookup(182081));
            else if (button == ExtraInfoToggle) current.NutritionalInfo = Append(current.NutritionalInfo, ResourceStrings.Lookup(182081));

            // Fills in the source only if the recipe has none yet.
            ApplyPageSource();
        }

        /// <summary>
        /// All toggle states are derived from the recipe data rather than stored separately, so
        /// this must run after every change to Editor or its data.
        /// </summary>
        private void UpdateButtonStates() {
            // Something to save? 
            var hasData = Editor?.HasData ?? false;
            // The label follows the same HasData test that SaveRecipe uses to choose between
            // saving and importing.
            DownloadButtonText.Text = hasData ? Strings.CookbookCopyText : Strings.CookbookImportText;

            // Set button states
            var data = Editor?.Data;
            NameToggle.IsChecked = data != null && StringExtensions.HasContent(data.Name);
            IngredientsToggle.IsChecked = data != null && StringExtensions.HasContent(data.Description);
            DirectionsToggle.IsChecked = data != null && StringExtensions.HasContent(data.Ingredients);
            CuisineToggle.IsChecked = data != null && StringExtensions.HasContent(data.Directions);
            PrepTimeToggle.IsChecked = data != null && StringExtensions.HasContent(data.PrepTime);
            CookTimeToggle.IsChecked = data != null && StringExtensions.HasContent(data.CookTime);
            TotalTimeToggle.IsChecked = data != null && StringExtensions.HasContent(data.TotalTime);
            ExtraInfoToggle.IsChecked = data != null && StringExtensions.HasContent(data.NutritionalInfo);
            NotesToggle.IsChecked = data != null && StringExtensions.HasContent(data.Notes);
            ServingsButton.IsChecked = data != null && StringExtensions.HasContent(data.Servings);

            // Update the image with the current recipe image
            BitmapSource thumbnail = data != null ? ImageService.Instance.LoadSourceBitmap(data, true) : null;
            RecipeImage.Source = thumbnail ?? DocumentImageSource;
            // A real thumbnail is shown at its natural size (NaN means automatic) and may only
            // shrink. The fallback icon is fixed at 16 by 16, dimmed, and may stretch either way.
            if (thumbnail != null) {
                RecipeImage.Width = double.NaN;
                RecipeImage.Height = double.NaN;
                RecipeImage.Opacity = 1;
                RecipeImage.StretchDirection = StretchDirection.DownOnly;
            }
            else {
                RecipeImage.Width = 16;
                RecipeImage.Height = 16;
                RecipeImage.Opacity = 0.6;
                RecipeImage.StretchDirection = StretchDirection.Both;
            }

        }

        // Give the recipe the current page as its source when it has none
        private void ApplyPageSource() {
            // Keeps an existing, non-blank SourceUrl. Otherwise it uses the current page, with
            // Source falling back to the full URL when no host can be extracted. Without a current
            // address nothing is set.
            var data = Editor?.Data;
            if (data == null) return;
            if (data.SourceUrl != null && !StringExtensions.IsBlank(data.SourceUrl)) return;

            var url = CurrentUrl;
            if (url != null) {
                data.Source = StringExtensions.ExtractHost(url) ?? url;
                data.SourceUrl = url;
            }
        }

        /// <summary>
        /// Called by the edit panel through ParentHost.Listener; saving there ends collection on
        /// this page.
        /// </summary>
        public void EditRecipeSaved(RecipeEditor info) {
            DiscardRecipe();
        }

        /// <summary>
        /// Cancelling in the panel discards the collected recipe, in the same way as saving does.
        /// </summary>
        public void EditRecipeCanceled() {
            DiscardRecipe();
        }

        /// <summary>
        /// Collapsing hands back the panel's editor, which then becomes the one collected into, and
        /// refreshes the toggles from it.
        /// </summary>
        public void EditRecipeCollapsed(RecipeEditor info) {
            Editor = info;
            UpdateButtonStates();
        }

        private void WebViewOnDownloadStarting(object sender, CoreWebView2DownloadStartingEventArgs args) {
            // Every download the page starts is cancelled. Images are fetched only through the
            // import and context-menu paths, which use DownloadImageAsync.
            args.Cancel = true;
        }

        private void NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs args) {
            // StartingUrl is recorded for the sharing fallback, and the address box shows the
            // target before the load finishes.
            IsNavigating = true;
            StartingUrl = args.Uri;
            AddressBox.Text = args.Uri;
            UpdateNavigatingUI();
        }

        // Back and forward button updating
        private void NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs args) {
            // Cleared on failure as well as on success, so the Refresh button returns to
            // reloading.
            IsNavigating = false;
            UpdateNavigatingUI();
            
            // Failures return early. Cancellations are silent, aborted connections are only
            // logged, and other errors are also shown using the status name in sentence form; for
            // example, ConnectionReset is shown as "Connection reset". On success the address is
            // read again to pick up redirects, a focus request stored in RefreshV is applied, and
            // the user agent may be copied.
            if (!args.IsSuccess) {
                
                // Cancel
                if (args.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled) return;

                // Log to console
                TraceLog.LogError(ResourceStrings.Lookup(182065) + args.WebErrorStatus);

                // Auto cancel
                if (args.WebErrorStatus != CoreWebView2WebErrorStatus.ConnectionAborted) {
                    UIElementExtensions.ShowMessage(this, args.WebErrorStatus.ToString().Humanize(LetterCasing.Sentence), null);
                }
                return;
            }
            
            // May have redirected
            AddressBox.Text = CurrentUrl;

            // Select the URl box
            if (RefreshV) FocusAddressBox();

            // Get UA this page is using (first only, need something to start with)
            if (ImageService.Instance.UserAgent == ResourceStrings.Lookup(182219)) {
                // The shared ImageService user agent is copied from the browser only while it
                // still equals a specific value from the resource table. After that, image
                // downloads send the browser's user agent.
                var core = WebView?.CoreWebView2;
                if (core != null) ImageService.Instance.UserAgent = core.Settings.UserAgent;
            }
        }

        private void WebView2_HistoryChanged(object sender, object o) {
            // History changes are the only event that updates Back and Forward apart from
            // initialization.
            UpdateNavigationButtonStates();
        }

        private void UpdateNavigationButtonStates() {
            var cwv2 = WebView?.CoreWebView2;
            // Both buttons are disabled while there is no core.
            BackButton.IsEnabled = cwv2?.CanGoBack ?? false;
            ForwardButton.IsEnabled = cwv2?.CanGoForward ?? false;
        }

        private void UpdateNavigatingUI() {
            UIElementExtensions.SetVisible(ReadyIcon, !IsNavigating);
            UIElementExtensions.SetVisible(LoadingIcon, IsNavigating);
            // The progress bar is hidden while the user is typing in the address box. The right
            // padding grows to 40 when the bar shows, so the text does not run underneath it.
            UIElementExtensions.SetVisible(LoadProgressBar, IsNavigating && !AddressBox.IsFocused);
            AddressBox.Padding = new Thickness(4, 2, LoadProgressBar.IsVisible ? 40 : 4, 2);
        }
        
        // Load a URL into the web view
        public void NavigateTo(string url) {
            CoreWebView2 core = null;
            if (WebViewInitialized) core = WebView?.CoreWebView2;

            // If we can't load one, then keep it for later
            if (core == null) {
                DeferredUrl = url;
                return;
            }

            if (url == core.Source) return;

            // Stop what we're doing
            if (IsNavigating) core.Stop();

            // Start loading
            try {
                // Navigate throws ArgumentException for a malformed URI. The exception is logged
                // and shown rather than passed to callers such as BookmarkClick.
                core.Navigate(url);
            } catch (ArgumentException x) {
                TraceLog.LogError(ResourceStrings.Lookup(181852) + url + ResourceStrings.Lookup(181836), x);
                UIElementExtensions.ShowMessage(this, x.Message, null);
            }
        }

        /// <summary>
        /// Before the control is loaded, this only records the request in RefreshV;
        /// NavigationCompleted applies it after the next successful load. Once the request has been
        /// applied, RefreshV is cleared.
        /// </summary>
        public void FocusAddressBox() {
            // Start normally
            if (IsLoaded) {
                AddressBox.Focus();
                AddressBox.SelectAll();
                // Refreshes the progress bar, which is hidden while the box has focus.
                UpdateNavigatingUI();
                RefreshV = false;
                return;
            }
            
            // Try after load
            RefreshV = true;
        }

        /// <summary>
        /// Builds fixed items followed by one item per stored bookmark. Each item carries its URL
        /// for BookmarkClick, and the home item passes an address from the resource table the same
        /// way. The sort order comes from settings, cast to LinkKind for the filter.
        /// </summary>
        private RadContextMenu CreateMenu() {
            // Create context menu
            var menu = new RadContextMenu();
            // Caps the menu at 480 device-independent pixels however many bookmarks exist.
            menu.MaxHeight = 480;

            // Add link...
            ContextMenuExtensions.AddMenuItem(menu, Strings.CookbookLabelText + ResourceStrings.Lookup(181834), AddLinkClick, null, false, false, true);

            // Bookmarks...
            ContextMenuExtensions.AddMenuItem(menu, Strings.CookbookCommentText + ResourceStrings.Lookup(181834), BookmarksClick, null, false, false, true);

            // Separator
            ContextMenuExtensions.AddSeparator(menu);

            // Home screen
            ContextMenuExtensions.AddMenuItem(menu, Strings.CookbookLockText, BookmarkClick, ResourceStrings.Lookup(181830), false, false, true);

            // Separator
            ContextMenuExtensions.AddSeparator(menu);

            // Saved bookmarks
            var filter = new TextFilter { Field = (LinkKind) AppSettings2.BookmarkSortOrder2 };
            IEnumerable<Bookmark> bookmarks = Stores.Searches.Search(filter);
            var template = (DataTemplate) FindResource(ResourceStrings.Lookup(181860));
            foreach (var bookmark in bookmarks) {
                ContextMenuExtensions.AddMenuItem(menu, bookmark.Title, BookmarkClick, bookmark.Url, false, false, true).HeaderTemplate = template;
            }

            return menu;
        }

        // Show a dialog that can be used to add a link
        private async void AddLinkClick(object sender, RoutedEventArgs e) {
            // The dialog is prefilled with the page title and address; both are null when the web
            // view has no core.
            var dialog = new AddLinkWindow {
                Title = WebView.CoreWebView2?.DocumentTitle,
                Url = CurrentUrl,
                Owner = Window.GetWindow(this),
            };
            await dialog.ShowDialogAsync();
        }

        private async void BookmarksClick(object sender, RoutedEventArgs e) {
            var dialog = new BookmarkWindow {
                Owner = Window.GetWindow(this),
            };
            await dialog.ShowDialogAsync();
        }

        private void BookmarkClick(object sender, RoutedEventArgs e) {
            // The Tag holds the URL set in CreateMenu. It goes through NavigateTo, so it is not
            // normalised the way typed text is.
            var url = (string) ((RadMenuItem) sender).Tag;
            NavigateTo(url);
        }

        private void OnIsLoadedChanged(object sender, DependencyPropertyChangedEventArgs e) {
            // Takes focus only on the change from not loaded to loaded.
            var isLoaded = (bool) e.OldValue;
            var isLoadedNow = (bool) e.NewValue;
            if (!isLoaded && isLoadedNow) Focus();
        }

        // Creates a new window with the WindowFeatures the webpage asked for
        private async void NewWindow(object sender, CoreWebView2NewWindowRequestedEventArgs a) {
            a.Handled = true;

            // Without a proper position and size, stay in this view
            var features = a.WindowFeatures;
            // Example: a plain window.open with no features has no position, so the address loads
            // here. A Left or Top of 0 is also loaded here.
            if (!(features.HasPosition && features.HasSize && features.Left > 0 && features.Top > 0 && features.Width > 0 && features.Height > 0)) {
                WebView.CoreWebView2.Navigate(a.Uri);
                return;
            }

            var deferral = a.GetDeferral();
            try {
                var window2 = new WebViewWindow(features.Width, features.Height) {Owner = Window.GetWindow(this)};
                window2.Show();

                // Obtain from window and return it
                a.NewWindow = await window2.EnsureCoreWebViewAsync();
            } catch (Exception x) {
                TraceLog.LogError(ResourceStrings.Lookup(184430), x);
                
                // Something went wrong creating the webview, redirect
                WebView?.CoreWebView2?.Navigate(a.Uri);
            } finally {
                deferral.Complete();
            }
        }

        /// <summary>
        /// Replaces the browser's own menu. The deferral stays open while the WPF menu is shown and
        /// completes when it closes, or at once when there is nothing to offer.
        /// </summary>
        private async void ContextMenuRequested(object sender, CoreWebView2ContextMenuRequestedEventArgs args) {
            args.Handled = true;
            var request = args.ContextMenuTarget;
            // An image source is taken from the event only when the target is an image that
            // reports one; otherwise FillContextMenu probes the page.
            var src = request.Kind == CoreWebView2ContextMenuTargetKind.Image && request.HasSourceUri ? request.SourceUri : null;
            var selection = request.HasSelection ? request.SelectionText : null;
            var location = args.Location;
            var deferral = args.GetDeferral();

            var menu = new ContextMenu();
            if (!await FillContextMenu(menu, src, selection, location)) {
                deferral.Complete();
                return;
            }

            menu.Closed += (s, e) => deferral.Complete();
            menu.Placement = PlacementMode.MousePoint;
            menu.IsOpen = true;
        }

        /// <summary>
        /// When the event gave no image source, a script asks the page for an image at the click
        /// point. The coordinates are inserted into the script text between fragments from the
        /// resource table. Image items take priority over a text selection, and false means the
        /// menu would be empty.
        /// </summary>
        private async Task<bool> FillContextMenu(ContextMenu menu, string src, string selection, System.Drawing.Point point) {
            menu.Items.Clear();

            // Look for an image under the mouse
            if (string.IsNullOrEmpty(src)) try {
                    var expression = $"{ShareScript.Value}{ResourceStrings.Lookup(167247)}{point.X}{ResourceStrings.Lookup(167190)}{point.Y}{ResourceStrings.Lookup(167213)}";
                    var result = await WebViewHelper.ExecuteScriptWithTimeoutAsync(WebView.CoreWebView2, expression, null);
                    src = WebViewHelper.UnwrapJsonString(result);
                } catch (Exception x) {
                    // A failed probe is only logged; the menu may still offer the selection.
                    TraceLog.LogError(ResourceStrings.Lookup(167412) + x.Message);
                }

            if (!string.IsNullOrEmpty(src)) {
                AddContextMenu(menu, Strings.CookbookMergeText, DownloadFromMenu, src);
                AddContextMenu(menu, Strings.CookbookSplitText, CopyImageFromMenu, src);
                AddContextMenu(menu, Strings.CookbookRestoreText, SaveFromMenu, src);
                return true;
            }

            if (!string.IsNullOrEmpty(selection)) {
                AddContextMenu(menu, ResourceStrings.Lookup(167298), CopyTextFromMenu, selection);
                return true;
            }

            return false;
        }

        /// <summary>
        /// The data stored in Tag is what each click handler reads back as its image URL or text.
        /// </summary>
        private void AddContextMenu(ContextMenu menu, string s, RoutedEventHandler eh, object data) {
            var item = new MenuItem();
            item.Click += eh;
            item.Tag = data;
            item.Header = s;
            menu.Items.Add(item);
        }

        // Download from the menu into the current recipe
        private async void DownloadFromMenu(object sender, RoutedEventArgs e) {
            var source = ((MenuItem) sender).Tag as string;
            var created = Editor == null;
            if (created) Editor = new RecipeEditor(null);
            StartBusy(Strings.PhotoFilterText);

            try {
                var bytes = await DownloadImageAsync(source);
                await Editor.AddPhotoAsync(bytes, ImageService.ExifOrientation.Normal, true);
                // Refreshes the toggles and the thumbnail after the photo is added.
                UpdateButtonStates();
            } catch (Exception exception) {
                TraceLog.LogError(ResourceStrings.Lookup(167626) + source + ResourceStrings.Lookup(167667) + exception.Message);
                StopBusy();
                if (created) DiscardRecipe();
                UIElementExtensions.ShowMessage(this, exception.Message, Strings.CookbookRenameText);
            }

            StopBusy();
        }

        private void CopyTextFromMenu(object sender, RoutedEventArgs e) {
            // The error text from the clipboard helper is shown only when the write fails.
            if (ClipboardHelper.SetText(((MenuItem) sender).Tag as string, out string error)) {
                ToastPopup.ShowToast(Strings.CookbookVersionText, this, null, null);
                return;
            }
            UIElementExtensions.ShowMessage(this, error, null);
        }

        /// <summary>
        /// The default file name is the last path segment of the URL. For example, an address
        /// ending in /b/c.jpg?x=1 gives c.jpg, because LocalPath drops the query. Any parse
        /// failure, such as a relative or null URL, uses a fallback name from the resource table.
        /// </summary>
        private async void SaveFromMenu(object sender, RoutedEventArgs e) {
            var mediaUrl = ((MenuItem) sender).Tag as string;

            var defaultFileName = "";
            try {
                defaultFileName = Path.GetFileName(new Uri(mediaUrl).LocalPath);
            } catch {
                defaultFileName = ResourceStrings.Lookup(185086);
            }

            // Set default filename
            var saveFileDialog = new SaveFileDialog();
            saveFileDialog.FileName = defaultFileName;

            // Display save file dialog
            if (saveFileDialog.ShowDialog() != true) return;

            StartBusy(Strings.PhotoFilterText);
            try {
                // Get the data
                var bytes = await DownloadImageAsync(mediaUrl);
                await ImageService.Instance.WriteBytesAsync(bytes, saveFileDialog.FileName);
            } catch (Exception exception) {
                TraceLog.LogError(ResourceStrings.Lookup(185071) + mediaUrl + ResourceStrings.Lookup(184968) + exception.Message);
                StopBusy();
                UIElementExtensions.ShowMessage(this, exception.Message, Strings.CookbookRenameText);
            }

            StopBusy();
        }

        private async void CopyImageFromMenu(object sender, RoutedEventArgs e) {
            var mediaUrl = ((MenuItem) sender).Tag as string;
            StartBusy(Strings.PhotoFilterText);

            try {
                var bytes = await DownloadImageAsync(mediaUrl);
                // The image is decoded before the busy indicator stops, so a decode failure goes
                // to the catch like a download failure.
                var bitmap = ImageService.Instance.DecodeBitmap(bytes, 0);
                StopBusy();

                if (ClipboardHelper.SetImage(bitmap, out string error)) {
                    ToastPopup.ShowToast(Strings.CookbookVersionText, this, null, null);
                } else {
                    UIElementExtensions.ShowMessage(this, error, Strings.CookbookRenameText);
                }
            } catch (Exception exception) {
                TraceLog.LogError(ResourceStrings.Lookup(166704) + mediaUrl + ResourceStrings.Lookup(166799) + exception.Message);
                StopBusy();
                UIElementExtensions.ShowMessage(this, exception.Message, Strings.CookbookRenameText);
            }

            StopBusy();
        }

        /// <summary>
        /// The script runner handed to ReleaseManifest. It allows 20 seconds where the other calls
        /// pass null, and returns the unwrapped string.
        /// </summary>
        private async Task<string> RunScriptAsync(string script) {
            var result = await WebViewHelper.ExecuteScriptWithTimeoutAsync(WebView.CoreWebView2, script, TimeSpan.FromSeconds(20));
            return WebViewHelper.UnwrapJsonString(result);
        }
    }
}
