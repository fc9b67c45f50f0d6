/*
 * Lets the user manage a recipe's photos in a tile view. Photos can be added from files, by
 * drag-and-drop or from the clipboard, reordered by dragging tiles, and renamed, deleted or queued
 * for download. On load the view binds to ViewModel, subscribes it and builds a context menu; on
 * unload it unsubscribes, so loads and unloads come in pairs. Tile commands are bound once per
 * RadTileViewItem class, so their static handlers reach the photo through the tile's DataContext
 * and reach this view through the visual tree. After adding or deleting, the code calls
 * UpdateEmptyView to switch between the tiles and the empty placeholder.
 */
using Microsoft.Win32;
using Paprika.Twain;
using Paprika.Windows.Base;
using Paprika.Windows.Commands;
using Paprika.Windows.Photos;
using Paprika.Windows.Views;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Telerik.Windows;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.TileView;
using EditPhotosViewModel = Recipes.AlbumViewModel;
using PhotoViewModel = Recipes.PhotoViewModel;

namespace Paprika.Windows.Recipes
{
    public partial class EditPhotosView : BaseControl
    {
        /// <summary>
        /// Must be assigned before the control loads, because ControlLoaded dereferences it and
        /// makes it the DataContext.
        /// </summary>
        public EditPhotosViewModel ViewModel;

        private RadContextMenu PhotoContextMenu;

        static EditPhotosView()
        {
            // Class-level bindings apply to every RadTileViewItem in the application, not only to
            // this view's tiles, which is why each handler checks the sender and its DataContext
            // before acting.
            CommandManager.RegisterClassCommandBinding(typeof(RadTileViewItem), new CommandBinding(TileViewCommandsExtension.Delete, PhotoDelete_Executed));
            CommandManager.RegisterClassCommandBinding(typeof(RadTileViewItem), new CommandBinding(TileViewCommandsExtension.Edit, PhotoEdit_Executed));
            CommandManager.RegisterClassCommandBinding(typeof(RadTileViewItem), new CommandBinding(TileViewCommandsExtension.Download, PhotoDownload_Executed));
        }

        public EditPhotosView()
        {
            InitializeComponent();
        }

        protected override void ControlLoaded(object sender, RoutedEventArgs e)
        {
            base.ControlLoaded(sender, e);

            // The DataContext is set before Subscribe, so bindings resolve against the same view
            // model that is being subscribed.
            this.DataContext = ViewModel;
            ViewModel.Subscribe();
            ViewModel.ReleaseBitmaps();

            EmptyView.Title = Localization.Strings.ThereAreNoPhotos;
            EmptyView.Description = Localization.Strings.ClickAddPhotoButton;

            UpdateEmptyView();
            // A new menu is created and attached on each load rather than reused.
            PhotoContextMenu = new RadContextMenu();
            PhotoContextMenu.Opened += PhotoContextMenu_Opened;
            RadContextMenu.SetContextMenu(this, PhotoContextMenu);
        }

        protected override void ControlUnloaded(object sender, RoutedEventArgs e)
        {
            base.ControlUnloaded(sender, e);

            ViewModel.Unsubscribe();
        }

        private void TileView_TileDragEnded(object sender, TileViewDragEventArgs e)
        {
            // After a drag, each tile's on-screen position becomes the photo's OrderFlag, so the
            // saved order matches the layout.
            foreach (PhotoViewModel photo in TileView.Items)
            {
                var tile = (RadTileViewItem)TileView.ItemContainerGenerator.ContainerFromItem(photo);
                photo.OrderFlag = tile.Position;
            }
        }

        private void DeleteThumbnail_Click(object sender, RoutedEventArgs e)
        {
            ViewModel.DeleteThumbnail();
        }

        public void UpdateEmptyView()
        {
            // With zero photos the empty placeholder shows and the tiles hide; with, say, 3 photos
            // the tiles show and the placeholder hides.
            bool hasPhotos = ViewModel.NumPhotos > 0;
            global::Recipes.UIElementExtensions.SetVisible(TileView, hasPhotos);
            global::Recipes.UIElementExtensions.SetVisible(EmptyView, !hasPhotos);
        }

        private async void AddPastedPhoto()
        {
            // Returns silently when the clipboard holds no image.
            BitmapSource image = Clipboard.GetImage();
            if (image == null)
            {
                return;
            }

            await ViewModel.AddBitmapAsync(image);
            // The clipboard is cleared only after the bitmap has been added, so if AddBitmapAsync
            // throws, the image stays on the clipboard.
            Clipboard.Clear();
            UpdateEmptyView();
        }

        private async void SelectPhotoFiles()
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Multiselect = true;
            dialog.Filter = "";

            if (dialog.ShowDialog() == true)
            {
                // Files are added one at a time in selection order, each awaited. AddPhoto catches
                // its own exceptions, so a bad file shows an alert and the loop moves on to the
                // next one.
                foreach (string fileName in dialog.FileNames)
                {
                    await AddPhoto(fileName);
                }
            }
        }

        private async System.Threading.Tasks.Task AddPhoto(string fileName)
        {
            try
            {
                try
                {
                    // The file is opened with GDI+ only as a probe and disposed at once.
                    // Image.FromFile throws OutOfMemoryException when the file is not a format it
                    // can decode, which is treated here as an invalid image.
                    System.Drawing.Image.FromFile(fileName).Dispose();
                }
                catch (OutOfMemoryException)
                {
                    global::Recipes.TraceLog.LogInfo("" + fileName);
                    RadWindow.Alert(Localization.Strings.InvalidImageFile);
                    return;
                }

                // Other failures from the probe, such as a missing file, skip this call and reach
                // the outer catch, which logs the full exception and shows its message.
                await ViewModel.AddFileAsync(fileName);
                UpdateEmptyView();
            }
            catch (System.Exception ex)
            {
                global::Recipes.TraceLog.LogInfo(string.Format("{0}", ex));
                RadWindow.Alert(new DialogParameters
                {
                    Content = ex.Message,
                    Header = Localization.Strings.AppName
                });
            }
        }

        /// <summary>
        /// This handler is static because of the class binding, and it is async void, so it runs
        /// from the command without being awaited.
        /// </summary>
        private async static void PhotoDownload_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var tile = sender as RadTileViewItem;
            if (tile is null || !(tile.DataContext is PhotoViewModel context))
            {
                return;
            }

            // Unless the app settings report IsDebug, a warning is shown and nothing is queued.
            if (!global::Recipes.SessionState.AppSettings.IsDebug)
            {
                global::Recipes.MessageDialogs.ShowSimpleAlert(Localization.Strings.DemoUserWarning, Localization.Strings.AppName, null);
                return;
            }

            if (context.IsDownloadErrored)
            {
                // A photo whose earlier download failed needs confirmation first, with the stored
                // error message shown, or an empty string when that message is null.
                var choice = await global::Recipes.MessageDialogs.ConfirmAsync(context.DownloadErrorMessage ?? "", Localization.Strings.AppName, (Window)null, Localization.Strings.Ok, Localization.Strings.Cancel);
                if (!choice)
                {
                    return;
                }
            }

            global::Recipes.ImageService.Instance.QueueForDownload(context.Info, true);

        }

        private static void PhotoEdit_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (!(sender is RadTileViewItem tile))
            {
                return;
            }

            if (!(tile.DataContext is PhotoViewModel context))
            {
                return;
            }

            // The dialog is owned by the tile's window, and ShowDialog blocks until the user
            // closes it.
            EditPhotoNameDialog dialog = new EditPhotoNameDialog(context)
            {
                Owner = Window.GetWindow(tile)
            };

            dialog.ShowDialog();
        }

        private static void PhotoDelete_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (!(sender is RadTileViewItem tile))
            {
                return;
            }

            if (!(tile.DataContext is PhotoViewModel context))
            {
                return;
            }

            // The photo is marked through its owner rather than removed from the collection here.
            context.Owner.MarkPendingDeletion(context);

            // The cast assumes the tile view's ItemsSource is an ICollectionView; refreshing it
            // makes the tiles reflect the change.
            RadTileView TileView = tile.ParentTileView;
            ((ICollectionView)TileView.ItemsSource).Refresh();

            // A static handler has no instance, so the hosting EditPhotosView is found by walking
            // up the visual tree.
            TileView.GetVisualParent<EditPhotosView>().UpdateEmptyView();
        }

        private async void SetAsThumbnail_Click(object sender, RadRoutedEventArgs e)
        {
            // Tag holds the PhotoViewModel that was passed to AddMenuItem when the menu
            // was built.
            PhotoViewModel photoViewModel = (e.Source as RadMenuItem).Tag as PhotoViewModel;

            await ViewModel.RemovePhotoAsync(photoViewModel);

        }

        private void ChooseThumbnail_DropDownOpening(object sender, RoutedEventArgs e)
        {
            // The list is rebuilt on every opening so it reflects renames, additions and removals.
            // The photo whose file is the recipe's large photo is checked.
            ChooseThumbContextMenu.Items.Clear();

            // One menu item per visible photo, with the photo itself passed as the item's tag.
            foreach (PhotoViewModel photo in ViewModel.VisiblePhotos)
            {
                // For example, the photo whose Info.FileName equals Source.Data.PhotoLarge gets a
                // checked item; all others are unchecked.
                bool isChecked = photo.Info.FileName == ViewModel.Source.Data.PhotoLarge;
                global::Recipes.ContextMenuExtensions.AddMenuItem(ChooseThumbContextMenu, photo.Name, null, photo, false, isChecked, true);
            }
        }

        private void RadContextMenu_Opening(object sender, RoutedEventArgs e)
        {
            // Checked each time the menu opens, so Paste is enabled only while the clipboard
            // currently holds an image.
            PasteMenuItem.IsEnabled = Clipboard.ContainsImage();
        }

        private void AddPhotoMenuItem_Click(object sender, RadRoutedEventArgs e)
        {
            // BeginInvoke queues the file dialog on the dispatcher, so it opens after this click
            // handler has returned.
            Dispatcher.BeginInvoke(new Action(SelectPhotoFiles));
        }

        private void PasteMenuItem_Click(object sender, RadRoutedEventArgs e)
        {
            AddPastedPhoto();
        }

        private async void BaseControl_Drop(object sender, DragEventArgs e)
        {
            // Only file drops are handled; any other data leaves the event unhandled.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // Each dropped path goes through AddPhoto, so non-image files get the
                // invalid-image alert.
                string[] photos = e.Data.GetData(DataFormats.FileDrop, true) as string[];
                foreach (string f in photos)
                {
                    await AddPhoto(f);
                }

                e.Handled = true;
            }
        }

        private void BaseControl_DragOver(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // Shows the copy cursor for file drags; other drags keep their default effects.
                e.Effects = DragDropEffects.Copy;
                e.Handled = true;
            }
        }

        private void PhotoContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            // The items are rebuilt on every opening, and Paste is added only when the clipboard
            // holds an image at that moment.
            global::Recipes.ContextMenuExtensions.ClearItems(PhotoContextMenu);

            global::Recipes.ContextMenuExtensions.AddMenuItem(PhotoContextMenu, Localization.Strings.AddPhoto, AddPhoto_Click, null, false, false, true);
            if (Clipboard.ContainsImage())
            {
                global::Recipes.ContextMenuExtensions.AddMenuItem(PhotoContextMenu, Localization.Strings.Paste, Paste_Click, null, false, false, true);
            }
        }

        private void AddPhoto_Click(object sender, RoutedEventArgs e)
        {
            SelectPhotoFiles();
        }

        private void Paste_Click(object sender, RoutedEventArgs e)
        {
            AddPastedPhoto();
        }
    }
}
