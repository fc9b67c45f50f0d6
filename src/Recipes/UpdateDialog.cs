/*
 * Presents an available update with a status line comparing the current and new versions, a
 * WebView2 page loaded from Url, and buttons to skip this version, be reminded later or download.
 * The caller sets the version, Url and Body properties before showing the dialog, because
 * WindowLoaded reads them. The browser control is created on load, then removed and disposed on
 * unload after its navigation handler is detached. The progress bar stays visible until navigation
 * completes or initialization fails. Skip and remind-later record their choice in AppSettings2 and
 * close the dialog.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Telerik.Windows.Controls;

namespace Recipes
{
    public partial class UpdateDialog : DialogWindow
    {
        private Microsoft.Web.WebView2.Wpf.WebView2 browser;

        private System.Version currentVersion;

        private System.Version newVersion;

        private string caption;

        private string url;

        private string body;

        public System.Version CurrentVersion
        {
            get => currentVersion;
            set => currentVersion = value;
        }

        public System.Version NewVersion
        {
            get => newVersion;
            set => newVersion = value;
        }

        public string Caption
        {
            get => caption;
            set => caption = value;
        }

        public string Url
        {
            get => url;
            set => url = value;
        }

        public string Body
        {
            get => body;
            set => body = value;
        }

        public UpdateDialog()
        {
            this.InitializeComponent();
            Configure(Strings.EmailRecipientText, 640, 480);
            this.UseLayoutRounding = true;
        }

        protected override async void WindowLoaded(object sender, RoutedEventArgs e)
        {
            base.WindowLoaded(sender, e);
            StatusText.Text = string.Format(Strings.EmailSignatureText, CurrentVersion.ToString(3), NewVersion.ToString(3));
            browser = new Microsoft.Web.WebView2.Wpf.WebView2();
            BrowserHost.Children.Add(browser);
            UIElementExtensions.SetVisible(ProgressBar, true);
            try
            {
                // The handler can be attached only after the awaited initialization has created
                // CoreWebView2. If initialization fails, the error is logged and the bar is
                // hidden, and no page is shown.
                await WebViewHelper.InitializeWebViewAsync(browser);
                browser.CoreWebView2.NavigationCompleted += Browser_NavigationCompleted;
                browser.CoreWebView2.Navigate(Url);
            }
            catch (Exception ex)
            {
                TraceLog.LogError(ResourceStrings.Lookup(179828), ex);
                UIElementExtensions.SetVisible(ProgressBar, false);
            }
        }

        protected override void WindowUnloaded(object sender, RoutedEventArgs e)
        {
            base.WindowUnloaded(sender, e);
            // CoreWebView2 stays null when initialization failed, so the handler is detached only
            // if it was ever attached.
            if (browser.CoreWebView2 != null)
            {
                browser.CoreWebView2.NavigationCompleted -= Browser_NavigationCompleted;
            }
            BrowserHost.Children.Remove(browser);
            browser.Dispose();
        }

        private void Browser_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            UIElementExtensions.SetVisible(ProgressBar, false);
        }

        private void SkipButton_Click(object sender, RoutedEventArgs e)
        {
            // Stores the current version together with the skip flag, in the same three-part form
            // shown in the status line.
            AppSettings2.LastKnownVersion2 = CurrentVersion.ToString(3);
            AppSettings2.SkipCurrentVersion2 = true;
            this.Close();
        }

        private void RemindLaterButton_Click(object sender, RoutedEventArgs e)
        {
            // The reminder date is set seven days after the moment of the click and formatted by
            // DateHelper. The skip flag is cleared while the current version is still recorded.
            AppSettings2.UpdateReminderDate2 = DateHelper.FormatDate(new DateTime?(DateTime.Now + TimeSpan.FromDays(7.0)), false);
            AppSettings2.LastKnownVersion2 = CurrentVersion.ToString(3);
            AppSettings2.SkipCurrentVersion2 = false;
            this.Close();
        }

        private async void DownloadButton_Click(object sender, RoutedEventArgs e)
        {
            // The download window takes its URL from Url and its expected hash from Body, and
            // shares this dialog's owner.
            var downloadWindow = new DownloadWindow
            {
                DownloadUrl = this.Url,
                ExpectedHash = this.Body,
                Owner = this.Owner
            };
            // This dialog stays open behind the download window while it runs, and the download
            // window's result is not used.
            await downloadWindow.ShowDialogAsync();
        }
    }
}
