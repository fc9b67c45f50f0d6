// Stand-in for CefSharp (the Chromium browser engine for WPF): the types the project's code names, with no
// engine behind them. A ChromiumWebBrowser keeps its address and never loads or renders a page, so no frame
// events are raised and scripts evaluate to an unsuccessful response.
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace CefSharp
{
    public enum CefState { Default, Enabled, Disabled }

    public enum CefErrorCode { None = 0, Failed = -2, Aborted = -3 }

    public enum CefMenuCommand { NotFound = -1 }

    [Flags]
    public enum CefEventFlags { None = 0 }

    public enum WindowOpenDisposition { Unknown, CurrentTab, NewForegroundTab, NewBackgroundTab, NewPopup, NewWindow }

    public interface IFrame
    {
        bool IsMain { get; }
        string Url { get; }
    }

    public interface IBrowser
    {
        IFrame MainFrame { get; }
    }

    public interface IWebBrowser
    {
        string Address { get; }
        void Load(string url);
    }

    public interface IPopupFeatures { }

    public interface IWindowInfo
    {
        int X { get; set; }
        int Y { get; set; }
        int Width { get; set; }
        int Height { get; set; }
    }

    public interface IBrowserSettings
    {
        CefState Plugins { get; set; }
    }

    public class BrowserSettings : IBrowserSettings
    {
        public CefState Plugins { get; set; }
    }

    public interface IContextMenuParams
    {
        bool HasImageContents { get; }
        string SourceUrl { get; }
    }

    public interface IMenuModel
    {
        bool Clear();
    }

    public interface IRunContextMenuCallback
    {
        bool IsDisposed { get; }
        void Cancel();
    }

    public interface ILifeSpanHandler
    {
        bool OnBeforePopup(IWebBrowser browserControl, IBrowser browser, IFrame frame, string targetUrl, string targetFrameName, WindowOpenDisposition targetDisposition, bool userGesture, IPopupFeatures popupFeatures, IWindowInfo windowInfo, IBrowserSettings browserSettings, ref bool noJavascriptAccess, out IWebBrowser newBrowser);
        void OnAfterCreated(IWebBrowser browserControl, IBrowser browser);
        bool DoClose(IWebBrowser browserControl, IBrowser browser);
        void OnBeforeClose(IWebBrowser browserControl, IBrowser browser);
    }

    public interface IContextMenuHandler
    {
        void OnBeforeContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model);
        bool OnContextMenuCommand(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, CefMenuCommand commandId, CefEventFlags eventFlags);
        void OnContextMenuDismissed(IWebBrowser browserControl, IBrowser browser, IFrame frame);
        bool RunContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model, IRunContextMenuCallback callback);
    }

    public class FrameLoadStartEventArgs : EventArgs
    {
        public IBrowser Browser { get; init; }
        public IFrame Frame { get; init; }
        public string Url { get; init; }
    }

    public class FrameLoadEndEventArgs : EventArgs
    {
        public IBrowser Browser { get; init; }
        public IFrame Frame { get; init; }
        public string Url { get; init; }
    }

    public class LoadErrorEventArgs : EventArgs
    {
        public IBrowser Browser { get; init; }
        public IFrame Frame { get; init; }
        public CefErrorCode ErrorCode { get; init; }
        public string ErrorText { get; init; }
    }

    public class JavascriptResponse
    {
        public bool Success { get; init; }
        public string Message { get; init; }
        public object Result { get; init; }
    }
}

namespace CefSharp.Wpf
{
    public class ChromiumWebBrowser : ContentControl, IWebBrowser, IDisposable
    {
        public string Address { get; set; }
        public string Title { get; private set; }
        public bool IsLoading { get; private set; }
        public bool IsBrowserInitialized { get; private set; }
        public bool CanGoBack { get; private set; }
        public bool CanGoForward { get; private set; }
        public BrowserSettings BrowserSettings { get; set; }
        public ILifeSpanHandler LifeSpanHandler { get; set; }
        public IContextMenuHandler MenuHandler { get; set; }

#pragma warning disable CS0067 // no engine: these are never raised
        public event EventHandler<FrameLoadStartEventArgs> FrameLoadStart;
        public event EventHandler<FrameLoadEndEventArgs> FrameLoadEnd;
        public event EventHandler<LoadErrorEventArgs> LoadError;
        public event DependencyPropertyChangedEventHandler IsBrowserInitializedChanged;
#pragma warning restore CS0067

        public void Load(string url) => Address = url;

        public void LoadHtml(string html, bool base64Encode) { }

        public void Back() { }

        public void Forward() { }

        public void Stop() => IsLoading = false;

        public void Reload() { }

        public void ExecuteScriptAsync(string script) { }

        public Task<JavascriptResponse> EvaluateScriptAsync(string script) =>
            Task.FromResult(new JavascriptResponse { Success = false, Message = "No browser engine." });

        public void Dispose() { }
    }
}
