/*
 * Hosts a recipe's photo album. The constructor builds the album view model from the recipe and an
 * optional starting photo. Loading binds that model as DataContext and subscribes it, and
 * unloading unsubscribes it again. Escape is registered on a shared back command, and the Back
 * event lets the host leave the gallery. The download action queues the selected thumbnail's photo
 * through the image service, but only in premium purchase mode.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Photo = Recipes.RecipePhoto;
using PhotoGalleryViewModel = Recipes.AlbumViewModel;
using Recipe = Recipes.Recipe4;
using Paprika.Windows.Recipes;

namespace Paprika.Windows.Photos
{
    public partial class PhotoGallery : Base.BaseControl
    {
        public static RoutedCommand BackCommand = new RoutedCommand();
        private PhotoGalleryViewModel _model = null;

        public event EventHandler Back;

        public PhotoGalleryViewModel Model
        {
            get { return _model; }
            set { _model = value; }
        }

        static PhotoGallery()
        {
            // This runs once in the static constructor, so the shared command gets a single Escape
            // gesture however many galleries are created.
            BackCommand.InputGestures.Add(new KeyGesture(Key.Escape));
        }

        public PhotoGallery(Recipe recipe, Photo photo= null)
        {
            InitializeComponent();
            Model = new PhotoGalleryViewModel(recipe, photo);
        }

        protected override void ControlLoaded(object sender, RoutedEventArgs e)
        {
            base.ControlLoaded(sender, e);
            // Subscribe here pairs with Unsubscribe in ControlUnloaded, so a gallery that is
            // unloaded and loaded again subscribes afresh each time.
            DataContext = Model;
            Model.Subscribe();
            Model.ReleaseBitmaps();
        }

        protected override void ControlUnloaded(object sender, RoutedEventArgs e)
        {
            base.ControlUnloaded(sender, e);
            Model.Unsubscribe();
        }

        private void onBackButtonClicked(object sender, RoutedEventArgs e)
        {
            Back?.Invoke(this, new EventArgs());
        }

        private void LinkButton_Click(object sender, RoutedEventArgs e)
        {
            LinkedImageWindow window = new LinkedImageWindow();
            window.ImageUri = Model.ImageUri;
            window.Owner = Window.GetWindow(this);
            // ModalWindow holds the linked-image window only while ShowDialog blocks, and is
            // cleared once the dialog closes.
            ModalWindow = window;
            window.ShowDialog();
            ModalWindow = null;
        }

        private async void DownloadPhoto_Click(object sender, RoutedEventArgs e)
        {
            global::Recipes.PhotoViewModel pvm = ThumbnailListBox.SelectedItem as global::Recipes.PhotoViewModel;
            if (pvm != null)
            {
                // Non-premium users get an alert and nothing is queued, whatever the photo's
                // download state.
                if (global::Recipes.SubscriptionManager.Instance.CurrentMode != Paprika.Shared.Billing.PurchaseMode.Premium)
                {
                    ShowAlert(Localization.Strings.DownloadPhoto, Localization.Strings.PremiumFeatureDownloadPhotos);
                    return;
                }
                else if (pvm.IsDownloadErrored)
                {
                    // A photo whose download failed needs a confirmation showing the error, or
                    // generic download text when there is none.
                    if (await ShowConfirmation(Localization.Strings.DownloadPhoto, pvm.DownloadErrorMessage ?? Localization.Strings.Download, Localization.Strings.Yes, Localization.Strings.Cancel))
                    {
                        // The photo is re-queued only if the user confirms; cancelling leaves it
                        // in its errored state.
                        global::Recipes.ImageService.Instance.QueueForDownload(pvm.Info, true);
                    }
                }
                else
                {
                    global::Recipes.ImageService.Instance.QueueForDownload(pvm.Info, true);
                }
            }
        }

        private void PhotoGalleryIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Only becoming visible acts here; hiding the gallery leaves focus where it was.
            if (Visibility == Visibility.Visible)
            {
                Focus();
            }
        }
    }
}
