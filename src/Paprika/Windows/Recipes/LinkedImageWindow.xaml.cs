/*
 * Shows one image, fetched from ImageUri, in its own window. When the window loads, it downloads
 * the bytes through the shared ImageService using a token from cancellationTokenSource. It then
 * decodes and displays the image, or shows the exception message instead. Unloading cancels that
 * token, so a download still running is asked to stop. ImageUri must be set before the window
 * loads.
 */
using Newtonsoft.Json;
using Paprika.Windows.Base;
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using Paprika.Shared.Models;
using Telerik.Windows.Controls;
using s = Paprika.Localization.Strings;

namespace Paprika.Windows.Recipes
{
    /// <summary>
    /// Interaction logic for LinkedImageWindow.xaml
    /// </summary>
    public partial class LinkedImageWindow : BaseWindow
    {
        public Uri ImageUri { get; set; }

        public LinkedImageWindow()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Shared by WindowLoaded, which passes its token to the download, and WindowUnloaded,
        /// which cancels it and then drops it.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

        protected override async void WindowLoaded(object sender, RoutedEventArgs e)
        {
            base.WindowLoaded(sender, e);

            // The downloading title stays up until the try block either succeeds or fails.
            Title = s.Downloading;
            try
            {
                var downloadUrl = ImageUri.AbsoluteUri;

                byte[] bytes = await global::Recipes.ImageService.Instance.DownloadBytesAsync(downloadUrl, cancellationTokenSource.Token);
                var bitmapSource = global::Recipes.ImageService.Instance.DecodeBitmap(bytes, 0);

                LinkedImage.Source = bitmapSource;
                LinkedImage.Visibility = Visibility.Visible;
                Title = ImageUri.Host.Replace("www.", "").Replace("upload.", "..");
            }
            catch (System.Exception ee)
            {
                ErrorMessageLabel.Text = ee.Message;
                ErrorMessageLabel.Visibility = Visibility.Visible;
                Title = s.fvl;
            }
            finally
            {
                // Runs on success and on failure, so the busy indicator never stays visible after
                // the attempt ends.
                Indicator.Visibility = Visibility.Collapsed;
            }
        }

        protected override void WindowUnloaded(object sender, RoutedEventArgs e)
        {
            base.WindowUnloaded(sender, e);
            // The null-conditional call lets a second unload pass without error once the field has
            // been cleared.
            cancellationTokenSource?.Cancel();
            cancellationTokenSource = null;
        }
    }
}
