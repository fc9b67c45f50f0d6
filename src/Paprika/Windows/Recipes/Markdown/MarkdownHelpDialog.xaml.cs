/*
 * Shows Markdown help in an embedded Chromium browser. On window load it creates the browser,
 * registers itself as the context menu handler and waits for the browser to initialize. It then
 * renders the "MarkdownHelp" template with localized labels and a font size, and loads the HTML
 * into the browser. The context menu callbacks clear the menu and claim its display, so no menu
 * appears.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Paprika.Windows.Base;
using CefSharp;
using CefSharp.Wpf;
using LocalizationStrings = Paprika.Localization.Strings;

namespace Paprika.Windows.Recipes.Markdown
{
    public partial class MarkdownHelpDialog : BaseWindow, IContextMenuHandler
    {
        private ChromiumWebBrowser WebView;

        public MarkdownHelpDialog()
        {
            InitializeComponent();
        }

        protected override void WindowLoaded(object sender, RoutedEventArgs e)
        {
            base.WindowLoaded(sender, e);
            this.WebView = new ChromiumWebBrowser();
            this.WebView.MenuHandler = this;
            // The handler is attached before the control is added to the container.
            this.WebView.IsBrowserInitializedChanged += this.HelpWebViewLoaded;
            this.WebViewContainer.Children.Add(this.WebView);
        }

        protected override void WindowUnloaded(object sender, RoutedEventArgs e)
        {
            base.WindowUnloaded(sender, e);
            this.WebView.IsBrowserInitializedChanged -= this.HelpWebViewLoaded;
        }

        /// <summary>
        /// Runs on any change of IsBrowserInitializedChanged; the new value is not checked before
        /// rendering.
        /// </summary>
        private void HelpWebViewLoaded(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Takes the line height of the font named in the settings and rounds it up, e.g. a
            // line height of 17.3 gives 18.
            var fontSize = Math.Ceiling(global::Recipes.FontFamilyExtensions.GetLineHeight(global::Recipes.FontFamilyExtensions.FromName(global::Recipes.AppSettings2.FontSize2)));
            var model = new Dictionary<String, Object>
            {
                {"MarkdownBold", LocalizationStrings.Bold},
                {"MarkdownItalic", LocalizationStrings.Italic},
                {"MarkdownUnorderedList", LocalizationStrings.MarkdownUnorderedList},
                {"MarkdownOrderedList", LocalizationStrings.MarkdownOrderedList},
                {"MarkdownBlockquote", LocalizationStrings.MarkdownBlockquote},
                {"MarkdownCode", LocalizationStrings.MarkdownCode},
                {"FontSize", fontSize}
            };
            var result = global::Recipes.RecipeExporter.RenderTemplate("MarkdownHelp", model, null);
            this.WebView.LoadHtml(result, false);
        }

        public void OnBeforeContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model)
        {
            // Removes every default entry from the menu.
            model.Clear();
        }

        public Boolean OnContextMenuCommand(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, CefMenuCommand commandId, CefEventFlags eventFlags)
        {
            // False reports that no command was handled here.
            return false;
        }

        public void OnContextMenuDismissed(IWebBrowser browserControl, IBrowser browser, IFrame frame)
        {

        }

        /// <summary>
        /// Returning true tells CEF that this handler takes over showing the menu, so CEF's own
        /// menu is not shown.
        /// </summary>
        public Boolean RunContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model, IRunContextMenuCallback callback)
        {
            return true;
        }
    }
}
