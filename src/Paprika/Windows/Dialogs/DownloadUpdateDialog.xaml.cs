/*
 * Downloads an update installer to the temp folder as soon as the window loads, reporting
 * progress, then checks the file against an expected hash and runs it. A caller must set
 * DownloadLink and MD5Hash before showing the window, because loading immediately builds the URI
 * and starts the transfer. The WebClient created in Download is shared with the unload handler,
 * which cancels it, and the completion handler reads the saved file path. Only a successful,
 * matching download launches the file and shuts the application down; failures show an error and
 * close just this window.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Windows;
using Recipes;
using Paprika.Localization;
using Paprika.Windows.Base;
using Telerik.Windows.Controls;
using HelpersLoc = Paprika.Localization.Strings;
using InformationLoc = Paprika.Localization.Strings;

namespace Paprika.Windows.Dialogs
{
    /// <summary>
    /// Interaction logic for DownloadUpdateDialog.xaml
    /// </summary>
    public partial class DownloadUpdateDialog : BaseWindow
    {
        #region Fields

        private string _downloadLink;
        /// <summary>
        /// Full temp-folder path the installer is saved to; written by Download and read by the
        /// completion handler.
        /// </summary>
        private string _fileName;
        private string _md5Hash;
        private WebClient _webClient;

        #endregion



        #region Properties

        /// <summary>
        /// Gets or sets the download link.
        /// </summary>
        /// <value>
        /// The download link.
        /// </value>
        public string DownloadLink { get => _downloadLink; set => _downloadLink = value; }

        /// <summary>
        /// Gets or sets the MD5 hash.
        /// </summary>
        /// <value>
        /// The MD5 hash.
        /// </value>
        public string MD5Hash { get => _md5Hash; set => _md5Hash = value; }

        #endregion



        #region Constructors

        public DownloadUpdateDialog()
        {
            this.InitializeComponent();
        }

        #endregion



        #region Public Methods

        protected override void WindowLoaded(object sender, RoutedEventArgs e)
        {
            this.Download();
        }

        protected override void WindowUnloaded(object sender, RoutedEventArgs e)
        {
            // Closing the window mid-transfer cancels it; the completion handler then sees
            // Cancelled and returns without showing an error.
            this._webClient.CancelAsync();
        }

        #endregion





        #region Event Handlers

        private void _webClient_DownloadProgressChanged(
            object sender,
            DownloadProgressChangedEventArgs e
        )
        {
            // WebClient raises its events through the context captured when the download started,
            // so these control updates run on the UI thread.
            this.Label.Content =
            $@"{HelpersLoc.Downloading}: {e.ProgressPercentage}%";
            this.ProgressBar.Value = e.ProgressPercentage;
        }

        private void _webClient_DownloadFileCompleted(
            object sender,
            AsyncCompletedEventArgs e
        )
        {
            if (e.Cancelled)
            {
                return; // User canceled the download, no need to display error
            }

            var error = e.Error;
            if (error != null)
            {
                string title = InformationLoc.DownloadFailure;
                string message = null;

                this.ShowError(title, message);
                this.Close();
                return;
            }
            else
            {
                // Case-insensitive comparison lets an upper- or lower-case hex string match the
                // computed hash.
                var hashMatches = AppPaths.ComputeFileHash(this._fileName)
                                                .Equals(
                                                    this.MD5Hash,
                                                    StringComparison.OrdinalIgnoreCase
                                                );
                if (!hashMatches)
                {
                    this.ShowError(InformationLoc.HashCheckFailed, null);
                    this.Close();
                    return;
                }
                else
                {
                    // Shell execution lets the operating system open the installer by its file
                    // type.
                    new Process
                    {
                        StartInfo =
                        {
                            FileName = this._fileName,
                            UseShellExecute = true
                        }
                    }.Start();
                }
            }

            // Reached only after the installer has been launched; both error branches return
            // before this.
            Application.Current.Shutdown();
        }

        private void Download()
        {
            var uri = new Uri(
                this.DownloadLink
            );

            // The saved name is the last segment of the link's path, so a link whose path is
            // /dl/setup.exe saves as setup.exe inside the user's temp folder.
            this._fileName = Path.Combine(
                Path.GetTempPath(),
                Path.GetFileName(uri.LocalPath)
            );

            this._webClient = new WebClient();
            this._webClient.DownloadProgressChanged += this._webClient_DownloadProgressChanged;
            this._webClient.DownloadFileCompleted += this._webClient_DownloadFileCompleted;
            this._webClient.DownloadFileAsync(
                uri,
                this._fileName
            );
        }

        #endregion
    }
}
