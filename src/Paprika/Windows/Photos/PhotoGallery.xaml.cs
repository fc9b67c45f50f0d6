using System;
using System.Windows;
using System.Windows.Input;
using Paprika.Shared.Models;
using Paprika.Windows.Recipes;

namespace Paprika.Windows.Photos
{
    public partial class PhotoGallery : Base.BaseControl
    {
        /// <summary>
        /// Static, so every gallery shares one command and its Escape gesture.
        /// </summary>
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
            // Escape runs BackCommand, which the XAML binding routes to the same handler as the
            // Back button.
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
            // DataContext is set only on load, so bindings have no model before the control is
            // shown.
            DataContext = Model;
            // Loaded can fire again after Unloaded, so OnShow and LoadThumbnails may run more than
            // once per instance, paired with OnHide.
            Model.OnShow();
            Model.LoadThumbnails();
        }

        protected override void ControlUnloaded(object sender, RoutedEventArgs e)
        {
            base.ControlUnloaded(sender, e);
            Model.OnHide();
        }

        private void onBackButtonClicked(object sender, RoutedEventArgs e)
        {
            Back?.Invoke(this, new EventArgs());
        }

        private void LinkButton_Click(object sender, RoutedEventArgs e)
        {
            LinkedImageWindow window = new LinkedImageWindow();
            window.LinkedUrl = Model.ImageUri;
            window.Owner = Window.GetWindow(this);
            // ActiveDialog holds the modal window only while ShowDialog blocks and is cleared once
            // it returns.
            ActiveDialog = window;
            window.ShowDialog();
            ActiveDialog = null;
        }

        private async void DownloadPhoto_Click(object sender, RoutedEventArgs e)
        {
            PhotoViewModel pvm = ThumbnailListBox.SelectedItem as PhotoViewModel;
            if (pvm != null)
            {
                // The premium check comes first, so users without premium see the upsell message
                // and nothing downloads, linked or not.
                if (!AuthenticationHelper.Instance.HasPremium)
                {
                    ShowMessage(Localization.Strings.PremiumFeatureDownloadPhotos, Localization.Strings.DownloadPhoto);
                    return;
                }
                else if (pvm.IsLinked)
                {
                    // Linked photos need a confirmation showing the link, or generic download text
                    // when there is no URL.
                    if (await ShowMessage(pvm.LinkedUrl ?? Localization.Strings.Download, Localization.Strings.DownloadPhoto, Localization.Strings.Yes, Localization.Strings.Cancel))
                    {
                        DataAccess.RecipeDAO.Instance.DownloadPhoto(pvm.Photo, true);
                    }
                }
                else
                {
                    DataAccess.RecipeDAO.Instance.DownloadPhoto(pvm.Photo, true);
                }
            }
        }

        private void PhotoGalleryIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Taking focus when shown lets the Escape gesture reach this control's command
            // binding.
            if (Visibility == Visibility.Visible)
            {
                Focus();
            }
        }
    }
}
