/*
 * Hosts a WebView2 control that fills a resizable dialog. EnsureCoreWebViewAsync must be awaited
 * before the browser is used: it initializes the control through WebViewHelper, enables default
 * context menus, subscribes to title, close and new-window events, and returns the core object.
 * Title changes set Header, close requests close the dialog, and new-window requests navigate in
 * this same view. Unloading removes the handlers and disposes the control.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Recipes
{
    public class WebViewWindow : DialogWindow
    {
        private readonly WebView2 webView;

        public WebViewWindow(double width, double height)
        {
            webView = new WebView2();
            Grid grid = new Grid();
            grid.Children.Add(webView);

            Content = grid;

            // Starts with an empty header until the document title event sets it; the width and
            // height are truncated to int.
            Configure("", (int)width, (int)height);
            ResizeMode = ResizeMode.CanResize;
            MinWidth = 320;
            MinHeight = 240;
        }

        public async Task<CoreWebView2> EnsureCoreWebViewAsync()
        {
            await WebViewHelper.InitializeWebViewAsync(webView);

            CoreWebView2 core = webView.CoreWebView2;
            core.Settings.AreDefaultContextMenusEnabled = true;

            core.DocumentTitleChanged += CoreWebView_DocumentTitleChanged;
            core.WindowCloseRequested += CoreWebView_WindowCloseRequested;
            core.NewWindowRequested += CoreWebView_NewWindowRequested;

            return core;
        }

        protected override void WindowUnloaded(object sender, RoutedEventArgs e)
        {
            base.WindowUnloaded(sender, e);

            // CoreWebView2 is null if initialization never completed, so handlers are removed only
            // when present, while the control is disposed either way.
            CoreWebView2 core = webView.CoreWebView2;
            if (core != null)
            {
                core.DocumentTitleChanged -= CoreWebView_DocumentTitleChanged;
                core.WindowCloseRequested -= CoreWebView_WindowCloseRequested;
                core.NewWindowRequested -= CoreWebView_NewWindowRequested;
            }
            webView.Dispose();
        }

        /// <summary>
        /// A missing core or title gives an empty header.
        /// </summary>
        private void CoreWebView_DocumentTitleChanged(object sender, object e) => Header = webView.CoreWebView2?.DocumentTitle ?? "";
        private void CoreWebView_WindowCloseRequested(object sender, object e) => Close();
        private void CoreWebView_NewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            e.Handled = true; //  do not show a new WebView window
            try
            {
                // Navigation errors are logged with the URI instead of escaping the event handler.
                webView.CoreWebView2.Navigate(e.Uri);
            }
            catch (Exception ex) { TraceLog.LogError(ResourceStrings.Lookup(166564) + e.Uri + ResourceStrings.Lookup(166217), ex); }
        }
    }
}
