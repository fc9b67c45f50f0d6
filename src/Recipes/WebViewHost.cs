/*
 * Hosts a WebView2 in a borderless, never-activated window parked far off screen, so pages can be
 * loaded and printed without visible UI. EnsureInitialized creates the browser and its
 * WebResourceServer bridge once. NavigateAndAwait then loads content and waits for navigation or
 * an idle message, and Dispose tears the window down.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Recipes
{
    internal sealed class WebViewHost : IDisposable
    {
        private readonly Window _window;
        private Task? _initialization;
        private bool _disposed;

        private readonly WebView2 _webView;
        private WebResourceServer _bridge;

        public WebView2 WebView => _webView;

        public WebResourceServer Bridge
        {
            get => _bridge;
            private set => _bridge = value;
        }

        public CoreWebView2 CoreWebView => WebView.CoreWebView2;

        public WebViewHost()
        {
            _webView = new WebView2();
            // The 800 by 600 window at (-32000, -32000) is actually shown, giving the WebView2 a
            // live window that stays out of view.
            _window = new Window
            {
                Title = "Printing",
                Width = 800,
                Height = 600,
                Left = -32_000,
                Top = -32_000,
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                ShowActivated = false,
                Content = WebView
            };

            // The window is owned by the main window when one exists; otherwise it stays unowned
            // and only an error is logged.
            var owner = Application.Current?.MainWindow;
            if (owner != null)
                _window.Owner = owner;
            else
                TraceLog.LogError("Offscreen print window has no owner");

            _window.Show();
        }

        public Task EnsureInitialized()
        {
            // Caches the first task, so concurrent and later callers share one initialization. A
            // faulted task also stays cached, and every later await rethrows its error.
            return _initialization ?? (_initialization = InitializeAsync());
        }

        private async Task InitializeAsync()
        {
            Bridge = await WebViewHelper.CreateBrowserAsync(WebView);
        }

        public void ShowPrintDialog()
        {
            CoreWebView.ShowPrintUI(CoreWebView2PrintDialogKind.System);
        }

        public async Task NavigateAndAwait(string target, string payload, bool ignoreNavigation, TimeSpan timeout)
        {
            await EnsureInitialized();

            // RunContinuationsAsynchronously stops the awaiting code from running inline inside
            // the WebView2 event handler that completes the task.
            var navigationSource = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            void OnNavigationCompleted(object? s, CoreWebView2NavigationCompletedEventArgs e)
            {
                // A failed navigation always faults the task. A successful one completes it only
                // when ignoreNavigation is false; otherwise the wait continues until the page
                // posts an idle message.
                if (!e.IsSuccess)
                    navigationSource.TrySetException(new InvalidOperationException($"Navigation failed: {e.WebErrorStatus}{ResourceStrings.Lookup(114736)}"));
                else if (!ignoreNavigation)
                    navigationSource.TrySetResult(true);
            }

            void OnWebMessageReceived(object? s, CoreWebView2WebMessageReceivedEventArgs e)
            {
                var message = ClientScript.ParseMessage(e.WebMessageAsJson);
                // TrySetResult tolerates a second completion, such as an idle message that arrives
                // after navigation has already completed the task.
                if (message?.Method == "idle")
                    navigationSource.TrySetResult(true);
            }

            CoreWebView.NavigationCompleted += OnNavigationCompleted;
            CoreWebView.WebMessageReceived += OnWebMessageReceived;

            try
            {
                Bridge.ShowHtml(target, payload);

                // Whichever task finishes first decides the outcome: if the delay wins,
                // TimeoutException is thrown even though navigation may still finish later.
                var completed = await Task.WhenAny(navigationSource.Task, Task.Delay(timeout));
                if (completed != navigationSource.Task)
                    throw new TimeoutException("Viewer content did not become ready");

                // Awaiting the finished task rethrows a navigation failure as
                // InvalidOperationException.
                await navigationSource.Task;
            }
            finally
            {
                // Handlers are removed on every exit path, so a later call never receives
                // completions meant for this one.
                CoreWebView.NavigationCompleted -= OnNavigationCompleted;
                CoreWebView.WebMessageReceived -= OnWebMessageReceived;
            }
        }

        public void Dispose()
        {
            // Only the first call acts; it detaches the content, then disposes the WebView2, then
            // closes the window.
            if (_disposed)
                return;

            _disposed = true;
            _window.Content = null;
            WebView.Dispose();
            _window.Close();
        }
    }
}
