/*
 * A lazily created, process-wide instance that prints HTML through one offscreen WebViewHost. Each
 * call loads the markup, and the system print dialog opens once that navigation succeeds.
 */
using System;

namespace Recipes
{
    public class PrintService
    {
        private readonly WebViewHost _printOnlyView;
        private bool _initialized;
        private static readonly Lazy<PrintService> _instance = new(() => new PrintService());

        public static PrintService Instance => _instance.Value;

        private PrintService()
        {
            _printOnlyView = new WebViewHost();
        }

        /// <summary>
        /// Declared async void, so callers can neither await it nor observe failures; any
        /// exception, including one from initialization, is logged here instead.
        /// </summary>
        public async void ShowHtmlAsync(string html)
        {
            try
            {
                await _printOnlyView.EnsureInitialized();

                if (!_initialized)
                {
                    // Ensure navigation completion is detected once per
                    // offscreen view rather than once per print action.
                    _printOnlyView.CoreWebView.NavigationCompleted += (_, args) =>
                    {
                        // Every later successful navigation of this view opens the dialog as well,
                        // while failed navigations open nothing.
                        if (!args.IsSuccess)
                            return;

                        _printOnlyView.ShowPrintDialog();
                    };
                    _initialized = true;
                }

                _printOnlyView.Bridge.ShowHtml(html, "app://printing/index.html");
            }
            catch (Exception ex)
            {
                TraceLog.LogError("print failed", ex);
            }
        }
    }
}
