/*
 * A dialog that downloads the image at ImageUri, decodes it and shows it. The header is then set
 * from the URI's host. Any failure shows the exception message instead, and the loading indicator
 * is hidden in both cases. Unloading cancels a download that is still running, through the shared
 * token source.
 */
using System;
using System.Threading;
using System.Windows;

namespace Recipes
{
    /// <summary>
    /// Interaction logic for PreviewView.xaml
    /// </summary>
    public partial class ImagePreviewWindow : DialogWindow
    {
        public Uri ImageUri { get; set; }
        /// <summary>
        /// Its token is passed to the download; it is cancelled and cleared on unload.
        /// </summary>
        private CancellationTokenSource cts = new();

        public ImagePreviewWindow()
        {
            InitializeComponent();
            Configure(null, 400, 600);
        }

        protected override async void WindowLoaded(object sender, RoutedEventArgs e)
        {
            base.WindowLoaded(sender, e);
            Header = Strings.PhotoFilterText;

            try
            {
                // ImageUri must be set before the window loads; if it is null, the exception lands
                // in the catch below and is shown as an error.
                var key = ImageUri.AbsoluteUri;
                var bytes = await ImageService.Instance.DownloadBytesWithReferrerAsync(key, cts.Token);
                var bitmap = ImageService.Instance.DecodeBitmap(bytes, 0);

                PreviewImage.Source = bitmap;
                PreviewImage.Visibility = Visibility.Visible;
                Header = ImageUri.Host.Replace(ResourceStrings.Lookup(66511), "").Replace(ResourceStrings.Lookup(81797), ResourceStrings.Lookup(81420));
            }
            catch (Exception ex)
            {
                ErrorText.Text = ex.Message;
                ErrorText.Visibility = Visibility.Visible;
                Header = Strings.TermsText;
            }
            finally
            {
                LoadingProgress.Visibility = Visibility.Collapsed;
            }
        }

        protected override void WindowUnloaded(object sender, RoutedEventArgs e)
        {
            base.WindowUnloaded(sender, e);
            // The null-conditional call lets a second unload pass without error after the source
            // has been cleared.
            cts?.Cancel();
            cts = null;
        }
    }
}
