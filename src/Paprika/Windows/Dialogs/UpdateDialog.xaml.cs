/*
 * Offers an available update, showing installed and new versions and the release notes page, with
 * choices to download it, skip this version, or be reminded later. The caller sets the version,
 * URL and hash properties before showing it, since loading formats both versions and navigates to
 * NotesUrl. The two dismiss buttons record the choice in AppSettings2, and the download button
 * hands ReleaseUrl and SetupHash to a modal DownloadUpdateDialog.
 */
using System;

using System.Windows;
using System.Windows.Controls;

using Paprika.Localization;
using Recipes;
using Paprika.Windows.Base;
using Telerik.Windows.Controls;
using CefSharp;
using CefSharp.Wpf;
using SettingsLoc = Paprika.Localization.Strings;

namespace Paprika.Windows.Dialogs
{
    /// <summary>
    /// Interaction logic for UpdateDialog.xaml
    /// </summary>
    public partial class UpdateDialog : BaseWindow
    {
        #region Fields

        private ChromiumWebBrowser _chromiumWebBrowser;

        private Version _currentVersion;

        private Version _newVersion;

        private string _notesUrl;

        private string _releaseUrl;

        private string _setupHash;

        #endregion



        #region Properties

        /// <summary>
        /// The current installed version number.
        /// </summary>
        public Version CurrentVersion { get => _currentVersion; set => _currentVersion = value; }

        /// <summary>
        /// The new version number.
        /// </summary>
        public Version NewVersion { get => _newVersion; set => _newVersion = value; }

        /// <summary>
        /// URL for the setup file.
        /// </summary>
        public string ReleaseUrl { get => _releaseUrl; set => _releaseUrl = value; }

        /// <summary>
        /// URL for release notes.
        /// </summary>
        public string NotesUrl { get => _notesUrl; set => _notesUrl = value; }

        /// <summary>
        /// MD5 hash of the update file.
        /// </summary>
        public string SetupHash { get => _setupHash; set => _setupHash = value; }

        #endregion



        #region Constructors

        public UpdateDialog()
        {
            this.InitializeComponent();
        }

        #endregion



        #region Public Methods

        protected override void WindowLoaded(object sender, RoutedEventArgs e)
        {
            base.WindowLoaded(sender, e);

            this.DescriptionText.Text = string.Format(SettingsLoc.UpdateDescriptionFormat, CurrentVersion.ToString(3), NewVersion.ToString(3));

            // The browser is built in code and added to the container after load; the busy
            // indicator stays on until a frame finishes loading.
            this._chromiumWebBrowser = new ChromiumWebBrowser();

            this._chromiumWebBrowser.FrameLoadEnd += _chromiumWebBrowser_FrameLoadEnd;
            this._chromiumWebBrowser.Address = this.NotesUrl;

            this.WebViewContainer.Children.Add(this._chromiumWebBrowser);
            this.BusyIndicator.IsBusy = true;
        }



        #endregion

        #region Event Handlers

        private void _chromiumWebBrowser_FrameLoadEnd(object sender, FrameLoadEndEventArgs e)
        {
            // CefSharp raises FrameLoadEnd off the WPF UI thread, so the indicator is reset
            // through the dispatcher.
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                this.BusyIndicator.IsBusy = false;
            }));
        }

        private void IgnoreButton_Click(object sender, RoutedEventArgs e)
        {
            var versionName = this.NewVersion.ToString(3);

            // Saving the version with the skip flag set marks this exact release as ignored; the
            // not-now choice stores the same version with the flag cleared.
            AppSettings2.LastKnownVersion2 = versionName;
            AppSettings2.SkipCurrentVersion2 = true;

            this.Close();
        }

        private void NotNowButton_Click(object sender, RoutedEventArgs e)
        {
            // The reminder date is seven days from now, formatted by DateHelper for storage.
            var ignoreUntil = DateHelper.FormatDate(DateTime.Now.AddDays(7));

            AppSettings2.LastKnownVersion2 = this.NewVersion.ToString(3);
            AppSettings2.SkipCurrentVersion2 = false;

            AppSettings2.UpdateReminderDate2 = ignoreUntil;

            this.Close();
        }

        private void DownloadButton_Click(object sender, RoutedEventArgs e)
        {
            new DownloadUpdateDialog
            {
                DownloadLink = this.ReleaseUrl,
                MD5Hash = this.SetupHash,
                Owner = this.Owner
            }.ShowDialog();
        }

        #endregion
    }
}
