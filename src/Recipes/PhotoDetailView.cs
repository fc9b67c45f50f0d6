/*
 * A WPF view for an album's photos, with a thumbnail list. The constructor builds an
 * AlbumViewModel from the recipe and an optional photo. On load the view makes that model its data
 * context, records the current selection, attaches a property-change handler and subscribes the
 * model; on unload it reverses the subscription and the handler. The handler watches SelectedPhoto
 * so that the photo the user moves away from has its edited bitmap released. The button handlers
 * act on the selected photo: queue a download, open a preview dialog, copy it to the clipboard,
 * save a copy of its local file, or pass it to the parent host for editing.
 */
namespace Recipes
{
    using System;
    using System.ComponentModel;
    using System.IO;
    using System.Windows;
    using System.Windows.Input;
    using Microsoft.Win32;

    public partial class PhotoDetailView : ViewBase
    {
        /// <summary>
        /// Shared by every instance; created once in the static constructor, with Escape added as
        /// its key gesture.
        /// </summary>
        public static RoutedCommand EnterKeyCommand;
        /// <summary>
        /// The setter only swaps the field and does not move the PropertyChanged handler, so it
        /// should be set before the view loads.
        /// </summary>
        private AlbumViewModel viewerModel;
        /// <summary>
        /// The selection as of the last SelectedPhoto change, used to find which photo's edited
        /// bitmap to release.
        /// </summary>
        private PhotoViewModel lastSelected;

        public event EventHandler ActionRequested;

        public AlbumViewModel ViewModel
        {
            get
            {
                return this.viewerModel;
            }
            set
            {
                this.viewerModel = value;
            }
        }

        static PhotoDetailView()
        {
            EnterKeyCommand = new System.Windows.Input.RoutedCommand();
            
            // Bind command to the escape key
            EnterKeyCommand.InputGestures.Add(new System.Windows.Input.KeyGesture(System.Windows.Input.Key.Escape));
        }
        
        public PhotoDetailView(Recipe4 recipe, RecipePhoto photo = null)
        {
            this.InitializeComponent();

            // The named elements exist only after InitializeComponent, so their automation ids are
            // set here.
            AutomationExtensions.SetAutomationId(DownloadButton, ResourceStrings.Lookup(86895));
            AutomationExtensions.SetAutomationId(PreviewButton, ResourceStrings.Lookup(92619));
            AutomationExtensions.SetAutomationId(ExportMenuItem, ResourceStrings.Lookup(92576));
            AutomationExtensions.SetAutomationId(MoreDropDownButton, ResourceStrings.Lookup(92282));
            AutomationExtensions.SetAutomationId(ThumbnailListBox, ResourceStrings.Lookup(92262));
            this.viewerModel = new AlbumViewModel(recipe, photo);
        }
        
        protected override void ControlLoaded(object sender, RoutedEventArgs e)
        {
            base.ControlLoaded(sender, e);

            this.DataContext = this.viewerModel;
            
            this.lastSelected = this.viewerModel.SelectedPhoto;

            // Removing first means a repeated load adds no second handler; removing one that was
            // never added does nothing.
            this.viewerModel.PropertyChanged -= new System.ComponentModel.PropertyChangedEventHandler(this.OnViewerModelPropertyChanged);
            this.viewerModel.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(this.OnViewerModelPropertyChanged);

            this.viewerModel.Subscribe();

            this.viewerModel.ReleaseBitmaps();
        }

        protected override void ControlUnloaded(object sender, RoutedEventArgs e)
        {
            base.ControlUnloaded(sender, e);

            // Undoes the Subscribe call made in ControlLoaded.
            this.viewerModel.Unsubscribe();

            this.viewerModel.PropertyChanged -= new System.ComponentModel.PropertyChangedEventHandler(this.OnViewerModelPropertyChanged);
        }
        
        private void OnViewerModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Any other name returns here, including a null name.
            if (e.PropertyName != "SelectedPhoto")
            {
                return;
            }

            // For example, if A is selected and then B: previous is A, lastSelected becomes B, and
            // A's edited bitmap is released. Reselecting the same photo, or a first selection made
            // while previous is null, releases nothing.
            PhotoViewModel previousSelectedPhoto = this.lastSelected;
            this.lastSelected = this.viewerModel.SelectedPhoto;
            
            if (previousSelectedPhoto != null && previousSelectedPhoto != this.lastSelected)
            {
                // Cleanup the previously selected image
                previousSelectedPhoto.ReleaseEditedBitmap();
            }
        }
        
        private void OnClosed(object sender, System.Windows.RoutedEventArgs e)
        {
            if (this.ActionRequested != null)
            {
                this.ActionRequested(this, new System.EventArgs());
            }
        }

        private async void OnDownload(object sender, RoutedEventArgs e)
        {
            // Reads the selection from the list box, not from the view model.
            PhotoViewModel downloadMedia = ThumbnailListBox.SelectedItem as PhotoViewModel;
            if (downloadMedia == null)
            {
                return;
            }

            // Unless the debug setting is on, a message is shown and nothing is queued.
            if (!SessionState.AppSettings.IsDebug)
            {
                UIElementExtensions.ShowMessage(this, Strings.CookbookCloseText, Strings.CookbookRenameText);
                return;
            }

            // After an earlier failure the user must confirm; a fallback text is used when the
            // error message is null, and declining stops here.
            if (downloadMedia.IsDownloadErrored)
            {
                var result = await UIElementExtensions.ConfirmAsync(this, downloadMedia.DownloadErrorMessage ?? Strings.AboutPrivacyText, Strings.CookbookRenameText, Strings.DebugText, Strings.PrivacyText);
                if (!result)
                {
                    return;
                }
            }

            ImageService.Instance.QueueForDownload(downloadMedia.Info, true);
        }
        
        private async void OnOpenOriginalImage(object sender, RoutedEventArgs e)
        {
            ImagePreviewWindow viewer = new ImagePreviewWindow();
            viewer.ImageUri = this.viewerModel.ImageUri;
            viewer.Owner = Window.GetWindow(this);

            // Holds the preview window for as long as the modal dialog is open; it is cleared once
            // the dialog closes.
            this.HostRadWindow = viewer;
            await viewer.ShowDialogAsync();
            this.HostRadWindow = null;
        }

        private void OnCopyImage(object sender, RoutedEventArgs e)
        {
            PhotoViewModel photo = this.viewerModel.SelectedPhoto;
            // The null-conditional covers both no selection and a photo with no bitmap.
            if (photo?.BitmapSource == null)
            {
                return;
            }

            string error;
            // The error text is ignored; the toast appears only when the copy succeeds.
            if (ClipboardHelper.SetImage(photo.BitmapSource, out error))
            {
                ToastPopup.ShowToast(Strings.CookbookVersionText, this, null, null);
            }
        }

        private void OnSaveImage(object sender, RoutedEventArgs e)
        {
            PhotoViewModel photo = this.viewerModel.SelectedPhoto;
            if (photo == null || !photo.IsDownloaded)
            {
                return;
            }

            // A downloaded photo can still have no local file; in that case nothing is saved.
            string localPath = ImageService.Instance.FindLocalFilePath(photo.Info);
            if (localPath == null)
            {
                return;
            }

            SaveFileDialog dialog = new SaveFileDialog();
            // Uses the photo name with invalid file-name characters removed, or the album's
            // FileTitle when the name is blank or whitespace, plus the looked-up extension.
            dialog.FileName = (string.IsNullOrWhiteSpace(photo.Name) ? this.viewerModel.Album.FileTitle : StringExtensions.RemoveInvalidFileNameChars(photo.Name)) + ResourceStrings.Lookup(95845);
            dialog.DefaultExt = ResourceStrings.Lookup(95845);
            dialog.Filter = ResourceStrings.Lookup(95533);
            // ShowDialog returns a nullable bool; null and false are both treated as a cancel.
            if (!dialog.ShowDialog().GetValueOrDefault())
            {
                return;
            }

            try
            {
                // Passing true overwrites an existing file at the path the user chose.
                File.Copy(localPath, dialog.FileName, true);
            }
            catch (Exception ex)
            {
                // Failures are logged and shown to the user and go no further.
                TraceLog.LogError(ResourceStrings.Lookup(95647) + dialog.FileName + ResourceStrings.Lookup(95079) + ex.Message);
                UIElementExtensions.ShowMessage(this, ex.Message, null);
            }
        }

        private void OnShare(object sender, RoutedEventArgs e)
        {
            AlbumViewModel mediaViewrModel = this.viewerModel;
            PhotoViewModel selectedPhoto = mediaViewrModel.SelectedPhoto;
            if (selectedPhoto == null || !selectedPhoto.IsDownloaded)
            {
                return;
            }

            // Re-runs this handler with the same arguments; HandleLink is given it so the share
            // can be retried.
            void retry()
            {
                this.OnShare(sender, e);
            }

            if (!LinkRouter.HandleLink(this, SearchResultKind.Category, retry))
            {
                return;
            }

            // Nothing happens when there is no parent host.
            this.ParentHost?.EditRecipe(mediaViewrModel.Album, selectedPhoto.Info);
        }
        
        private void OnContentLoaded(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Focus is taken only while the view is visible.
            if (this.Visibility == Visibility.Visible)
            {
                this.Focus();
            }
        }
    }
}
