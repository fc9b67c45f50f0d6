/*
 * Shows photo download progress with one button that means Cancel while downloading and Continue
 * after an error. The caller sets IsDownloading and feeds Update and SetError; the dialog result
 * is false when the user cancels or closes during a download and true when the button is clicked
 * otherwise.
 */
using System;
using System.ComponentModel;
using System.Windows;
using Paprika.Windows.Base;
using Strings = Paprika.Localization.Strings;

namespace Paprika.Windows.Dialogs
{
    /// <summary>
    /// Interaction logic for PhotoDownloadProgressDialog.xaml
    /// </summary>
    public partial class PhotoDownloadProgressDialog : BaseWindow
    {
        public bool IsDownloading;

        public PhotoDownloadProgressDialog()
        {
            InitializeComponent();
        }

        protected override void WindowLoaded(object sender, RoutedEventArgs e)
        {
            base.WindowLoaded(sender, e);
            this.OkCancelButton.Content = Strings.Cancel;
        }

        private void OkCancelButtonClicked(object e, RoutedEventArgs f)
        {
            if (this.IsDownloading)
            {
                // Cancel clicked
                this.DialogResult = false;
            }
            else
            {
                // OK clicked
                this.DialogResult = true;
            }
        }

        private void WindowClosing(object sender, CancelEventArgs e)
        {
            // When not downloading, closing leaves DialogResult unchanged.
            if (this.IsDownloading)
            {
                // closed without clicking Cancel button
                this.DialogResult = false;
            }
        }

        public void Update(float progress, int numCompleted, int numErrored, int totalPhotos)
        {
            // Progress is a fraction scaled by 100, so 0.25 shows as 25 on the bar.
            this.ProgressBar.Value = progress * 100;

            string message = String.Format(Strings.PhotoDownloadSuccess, numCompleted, totalPhotos);

            this.MessageText.Text = message;
        }

        public void SetError(string message, int numCompleted, int numErrored, int totalPhotos)
        {
            this.ProgressBar.Visibility = Visibility.Collapsed;

            string formattedMessage;
            // With none completed the failure text shows errored against total, for example 3 of
            // 3; otherwise only the completed count is shown.
            if (numCompleted > 0)
                formattedMessage = String.Format(Strings.PhotoDownloadComplete, numCompleted);
            else
                formattedMessage = String.Format(Strings.PhotoDownloadFailed, numErrored, totalPhotos);

            this.MessageText.Text = formattedMessage;

            // SetError does not clear IsDownloading, so what this button reports depends on the
            // caller updating that field.
            this.OkCancelButton.Content = Strings.Continue;
        }
    }
}
