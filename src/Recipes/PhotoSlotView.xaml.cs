/*
 * Code-behind for a tile view of an album's photos. When loaded it binds to an AlbumViewModel and
 * shows either the tile view or an empty-state prompt, depending on the photo count. Images can
 * arrive as file drops, dropped bitmaps, dropped HTTP(S) URLs, clipboard pastes or picks from an
 * open-file dialog. Files are checked against MaxPhotoSize by their length on disk, while bitmaps
 * are JPEG-encoded first and checked by encoded size. Each successful add is followed by
 * RefreshVisibility, so the prompt gives way to the tiles once a photo exists. Delete, rename and
 * download commands are bound once at class level on RadTileViewItem, so their static handlers
 * find the photo through the tile's DataContext.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Telerik.Windows.Controls;
using Telerik.Windows;

namespace Recipes
{
    /// <summary>
    /// Interaction logic for PhotoSlotView.xaml.
    /// </summary>
    public partial class PhotoSlotView : ViewBase
    {
        /// <summary>
        /// Size limit in bytes (20 × 1024 × 1024). It is compared both with a file's length on disk
        /// and with the length of a bitmap's JPEG encoding.
        /// </summary>
        private const long MaxPhotoSize = 20971520L;

        /// <summary>
        /// Public field that must be set before the control loads: ControlLoaded makes it the
        /// DataContext and calls Subscribe on it, and RefreshVisibility reads its photo count.
        /// </summary>
        public AlbumViewModel ViewModel;
        /// <summary>
        /// A new menu is created on each load, and OnOpened fills in its items every time it opens.
        /// </summary>
        private RadContextMenu contextMenu;

        /// <summary>
        /// Runs once for the type and registers class-level bindings, so every RadTileViewItem
        /// handles the three app commands through the static handlers below rather than per
        /// instance.
        /// </summary>
        static PhotoSlotView()
        {
            var deleteBinding = new CommandBinding(AppCommands.PrimaryCommand, DeleteThumbnail_Executed);
            var renameBinding = new CommandBinding(AppCommands.SecondaryCommand, RenameThumbnail_Executed);
            var downloadBinding = new CommandBinding(AppCommands.TertiaryCommand, DownloadThumbnail_Executed);

            CommandManager.RegisterClassCommandBinding(typeof(RadTileViewItem), deleteBinding);
            CommandManager.RegisterClassCommandBinding(typeof(RadTileViewItem), renameBinding);
            CommandManager.RegisterClassCommandBinding(typeof(RadTileViewItem), downloadBinding);
        }

        /// <summary>
        /// Gives the main controls UI automation ids looked up from resource strings; this must
        /// follow InitializeComponent, which creates the named elements.
        /// </summary>
        public PhotoSlotView()
        {
            this.InitializeComponent();
            AutomationExtensions.SetAutomationId(this.DownloadButton, ResourceStrings.Lookup(67420));
            AutomationExtensions.SetAutomationId(this.AddDropDownButton, ResourceStrings.Lookup(67453));
            AutomationExtensions.SetAutomationId(this.DeleteButton, ResourceStrings.Lookup(67429));
            AutomationExtensions.SetAutomationId(this.PhotoPrompt, ResourceStrings.Lookup(67341));
            AutomationExtensions.SetAutomationId(this.PhotoTileView, ResourceStrings.Lookup(67328));
        }

        public event RoutedEventHandler SelectionRequested;
        /// <summary>
        /// Forwards the click to SelectionRequested subscribers, passing this view as sender
        /// together with the original event args.
        /// </summary>
        private async void ExpandPhoto_Click(object sender, RoutedEventArgs e)
        {
            SelectionRequested?.Invoke(this, e);
        }

        protected override void ControlLoaded(object sender, RoutedEventArgs e)
        {
            base.ControlLoaded(sender, e);
            this.PhotoPrompt.Title = Strings.CookbookShareText;
            this.PhotoPrompt.Description = Strings.AddPhotoInstructions;
            this.PhotoPrompt.ButtonTitle = Strings.CookbookContentsText;

            // Removing before adding keeps exactly one handler attached even when the control is
            // loaded more than once.
            this.PhotoPrompt.ButtonClicked -= this.PhotoPrompt_ButtonClicked;
            this.PhotoPrompt.ButtonClicked += this.PhotoPrompt_ButtonClicked;

            // The view model becomes the DataContext here, so ViewModel must be assigned before
            // the first load; Subscribe is paired with Unsubscribe in ControlUnloaded.
            DataContext = ViewModel;
            ViewModel.Subscribe();
            ViewModel.ReleaseBitmaps();

            this.RefreshVisibility();

            // The menu items are built lazily in OnOpened, so the paste entry reflects the
            // clipboard at the moment the menu opens.
            contextMenu = new RadContextMenu();
            contextMenu.Opened += OnOpened;
            RadContextMenu.SetContextMenu(this, contextMenu);
        }

        protected override void ControlUnloaded(object sender, RoutedEventArgs e)
        {
            base.ControlUnloaded(sender, e);
            ViewModel.Unsubscribe();
            this.PhotoPrompt.ButtonClicked -= this.PhotoPrompt_ButtonClicked;
        }

        /// <summary>
        /// Subscribes again when a loaded control becomes visible; the null check covers visibility
        /// changes before ViewModel is set.
        /// </summary>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == UIElement.IsVisibleProperty && IsVisible && IsLoaded && ViewModel != null)
            {
                ViewModel.Subscribe();
            }
        }

        /// <summary>
        /// After a tile drag, copies each generated container's Position into the matching photo's
        /// OrderFlag; photos with no generated container keep their previous OrderFlag.
        /// </summary>
        private void Velo_TileDragEnded(object sender, TileViewDragEventArgs e)
        {
            foreach (PhotoViewModel photo in this.PhotoTileView.Items)
            {
                if (this.PhotoTileView.ItemContainerGenerator.ContainerFromItem(photo) is RadTileViewItem tileViewItem)
                {
                    photo.OrderFlag = tileViewItem.Position;
                }
            }
        }

        private void DeleteThumbnail(object sender, RoutedEventArgs e)
        {
            ViewModel.DeleteThumbnail();
        }

        /// <summary>
        /// Shows the tiles when NumPhotos is positive and the prompt otherwise, so exactly one of
        /// the two is visible; with zero photos only the prompt shows.
        /// </summary>
        public void RefreshVisibility()
        {
            bool hasPhotos = ViewModel.NumPhotos > 0;
            UIElementExtensions.SetVisible(this.PhotoTileView, hasPhotos);
            UIElementExtensions.SetVisible(this.PhotoPrompt, !hasPhotos);
        }

        /// <summary>
        /// Handles file drops, URL strings, URL files, and bitmap data dropped onto the tiles.
        /// Local image files are uploaded directly.
        /// URLs are downloaded first and then uploaded directly.
        /// </summary>
        private async void PhotoTileView_Drop(object sender, DragEventArgs e)
        {
            // Marking the event handled first keeps the drop from bubbling to parent handlers
            // while the async work runs.
            e.Handled = true;
            var data = e.Data;

            // The summary is taken before any upload, so the failure message describes the data as
            // it arrived.
            var summary = SummarizeDataFormats(data);

            // TryUploadLocalFile returns false only when no file list, bitmap or usable URL was
            // found, or when the URL download or decode failed. The alert text is cut to 1200
            // characters plus an ellipsis.
            if (!await TryUploadLocalFile(data))
            {
                var formatList = string.Join(", ", data?.GetFormats() ?? Array.Empty<string>());
                var error = $"Unable to use this data as an image. Data formats: {formatList} {summary}";
                TraceLog.LogError($"👁️ VeloKeep Drop Failed: {error}");
                MessageDialogs.ShowSimpleAlert(error.Length > 1200 ? error.Substring(0, 1200) + "..." : error, Strings.CookbookRenameText, null);
            }
        }

        /// <summary>
        /// Tries the sources in a fixed order: file list, then bitmap, then URL. It returns true
        /// once a file list or bitmap is recognised, even if the image was rejected for size or a
        /// file failed, because those paths have already shown their own alert.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> TryUploadLocalFile(IDataObject data)
        {
            if (data?.GetDataPresent(DataFormats.FileDrop) == true && data.GetData(DataFormats.FileDrop, true) is string[] files)
            {
                foreach (var file in files)
                {
                    // Files are uploaded one at a time in drop order, and each reports its own
                    // errors, so one bad file does not stop the rest.
                    await this.UploadFileIfSmallEnoughAsync(file);
                }
                return true;
            }

            if (data?.GetDataPresent(DataFormats.Bitmap) == true && data.GetData(DataFormats.Bitmap, true) is BitmapSource bitmap)
            {
                // A bitmap has no file length, so its size is checked by encoding it to JPEG
                // first.
                if (await PhotoSizeExceedsMaxAllowed(bitmap))
                {
                    ShowMaxSizeExceededError();
                    return true;
                }
                await this.ViewModel.AddBitmapAsync(bitmap);
                this.RefreshVisibility();
                return true;
            }

            return await TryDownloadAndUploadImage(data);
        }

        /// <summary>
        /// Downloads the first HTTP(S) URL found in the drop and decodes it with OnLoad caching, so
        /// the image is fully read before the MemoryStream is disposed. It then applies the same
        /// size check as other bitmaps. Any exception during download, decode or add is logged and
        /// turned into false, which lets the caller show the generic drop failure.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> TryDownloadAndUploadImage(IDataObject data)
        {
            var downloadedUrl = GetDroppedUrl(data);
            if (downloadedUrl is not null)
            {
                try
                {
                    var bytes = await ImageService.Instance.DownloadBytesWithReferrerAsync(downloadedUrl, null);
                    using (var stream = new MemoryStream(bytes))
                    {
                        var bitmapSource = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                        if (await PhotoSizeExceedsMaxAllowed(bitmapSource))
                        {
                            ShowMaxSizeExceededError();
                            return true;
                        }
                        await this.ViewModel.AddBitmapAsync(bitmapSource);
                    }
                    this.RefreshVisibility();
                    return true;
                }
                catch (Exception ex)
                {
                    TraceLog.LogError($"👁️ VeloKeep downloaded URL as image {downloadedUrl} failed: {ex.Message}");
                }
            }

            return false;
        }

        /// <summary>
        /// Encodes at JPEG quality 90 and compares the resulting byte count with MaxPhotoSize; an
        /// encoding exactly at the limit passes.
        /// </summary>
        private static async Task<bool> PhotoSizeExceedsMaxAllowed(BitmapSource bitmapSource)
        {
            var bytes = await ImageService.Instance.EncodeJpegToArrayAsync(bitmapSource, 90, true);
            return bytes.Length > MaxPhotoSize;
        }

        private static void ShowMaxSizeExceededError()
        {
            // The limit is formatted through ImageService.FormatByteSize and inserted into the
            // localized message template.
            MessageDialogs.ShowSimpleAlert(string.Format(Strings.CookbookSubtitleText, ImageService.FormatByteSize(MaxPhotoSize)), Strings.CookbookRenameText, null);
        }

        /// <summary>
        /// Extracts an HTTP(S) URL from common shell and browser drag formats,
        /// including URL files, URL text, and generic text drags.
        /// </summary>
        private static string GetDroppedUrl(IDataObject data)
        {
            if (data is null)
            {
                return null;
            }

            // Candidates are collected in priority order: file-drop formats, then
            // UniformResourceLocatorW, then Unicode text. The first one that parses as an absolute
            // http or https URI is returned.
            var candidates = new List<string>();

            // Stream data is decoded as UTF-16 for the format ending in W and as ASCII for the
            // other, with trailing null terminators trimmed. String data is taken as it is, and
            // any other payload type is skipped.
            foreach (var dataFormat in new[] { DataFormats.FileDrop + "W", DataFormats.FileDrop })
                if (data.GetDataPresent(dataFormat))
                    if (data.GetData(dataFormat) is MemoryStream ms)
                    {
                        var encoding = dataFormat.EndsWith("W") ? Encoding.Unicode : Encoding.ASCII;
                        candidates.Add(encoding.GetString(ms.ToArray()).TrimEnd('\0'));
                    }
                    else if (data.GetData(dataFormat) is string str)
                    {
                        candidates.Add(str);
                    }

            if (data.GetDataPresent("UniformResourceLocatorW"))
            {
                if (data.GetData("UniformResourceLocatorW") is MemoryStream ms)
                {
                    var text = Encoding.Unicode.GetString(ms.ToArray()).TrimEnd('\0');
                    // Only the text before the first newline is kept as the candidate URL.
                    candidates.Add(text.Split('\n')[0]);
                }
            }

            if (data.GetDataPresent(DataFormats.UnicodeText))
            {
                if (data.GetData(DataFormats.UnicodeText) is string text)
                {
                    candidates.Add(text);
                }
            }

            foreach (var candidate in candidates)
            {
                // Whitespace is trimmed before parsing, and the trimmed text is what gets
                // returned. A value with a trailing newline therefore comes back without it, while
                // an ftp or relative address is skipped.
                var value = candidate?.Trim();
                if (Uri.TryCreate(value, UriKind.Absolute, out var uri)
                    && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                {
                    return value;
                }
            }

            return null;
        }

        /// <summary>
        /// Builds a diagnostic string for the drop failure message. It starts with the format
        /// count, then lists, for each format, whether it is present, the runtime type of its data,
        /// and a length for strings, string arrays, byte arrays or memory streams.
        /// </summary>
        private string SummarizeDataFormats(IDataObject data)
        {
            if (data is null)
            {
                return "<none>";
            }

            var formats = data.GetFormats() ?? Array.Empty<string>();
            var summaries = new List<string>
            {
                $"formats={formats.Length}",
            };

            foreach (var format in formats)
            {
                // Reading a format's data can throw, so each format is handled separately and
                // records an error entry instead of ending the summary.
                try
                {
                    var present = data.GetDataPresent(format, true);
                    var value = data.GetData(format, true);
                    var typeName = value?.GetType().FullName ?? "<null>";
                    var details = string.Empty;

                    if (value is string s)
                    {
                        details = $",chars={s.Length}";
                    }
                    else if (value is string[] arr)
                    {
                        details = $",items={arr.Length}";
                    }
                    else if (value is byte[] bytes)
                    {
                        details = $",bytes={bytes.Length}";
                    }
                    else if (value is MemoryStream ms)
                    {
                        details = $",stream={ms.Length}";
                    }

                    summaries.Add($"{format}:present={present},type={typeName}{details}");
                }
                catch (Exception ex)
                {
                    summaries.Add($"{format}:error={ex.GetType().Name}:{ex.Message}");
                }
            }

            var result = string.Join(" | ", summaries);
            // Capped at 2000 characters plus a marker; the caller's combined message is cut again
            // at 1200.
            return result.Length <= 2000 ? result : result.Substring(0, 2000) + " ...";
        }

        /// <summary>
        /// Clears and rebuilds the menu on every open: the select-photo item comes first, and the
        /// paste item is added only if the clipboard holds an image right now.
        /// </summary>
        private void OnOpened(object sender, RoutedEventArgs e)
        {
            ContextMenuExtensions.ClearItems(contextMenu);
            ContextMenuExtensions.AddMenuItem(contextMenu, Strings.CookbookContentsText, SelectPhoto_Click, null, false, false, true);

            if (CanPaste())
            {
                ContextMenuExtensions.AddMenuItem(contextMenu, Strings.WeightText, Paste_Executed, null, false, false, true);
            }
        }

        /// <summary>
        /// Attempts to access the clipboard for an image, returning true if one is found.
        /// Retries a few times when the clipboard is locked by another process (<see cref="COMException"/>).
        /// </summary>
        private static bool CanPaste()
        {
            // Makes up to three attempts, sleeping 10 ms after each COMException; if all three
            // throw, paste is reported as unavailable.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    return System.Windows.Clipboard.ContainsImage();
                }
                catch (COMException)
                {
                    Thread.Sleep(10);
                }
            }

            return false;
        }

        private void AddMenu_DropDownOpening(object sender, RoutedEventArgs e)
        {
            // Paste is enabled only if the clipboard holds an image at the moment the menu opens.
            this.PasteMenuItem.IsEnabled = CanPaste();
        }

        private void AddDropDownButton_DropDownOpening(object sender, RoutedEventArgs e)
        {
            // Rebuilt from VisiblePhotos on every open, with each photo passed to its menu item;
            // PhotoMenu_ItemClick expects to read that photo back from the clicked item's Tag.
            this.PhotoMenu.Items.Clear();
            foreach (PhotoViewModel photo in ViewModel.VisiblePhotos)
            {
                // A photo is shown as checked when it is the recipe's large photo.
                bool isChecked = photo.Info.FileName == ViewModel.Source.Data.PhotoLarge;
                ContextMenuExtensions.AddMenuItem(this.PhotoMenu, photo.Name, null, photo, false, isChecked, photo.IsDownloaded);
            }
        }

        /// <summary>
        /// Removes the photo taken from the clicked item's Tag. Failures are logged with the photo
        /// id and shown in an alert instead of escaping this async void handler.
        /// </summary>
        private async void PhotoMenu_ItemClick(object sender, RadRoutedEventArgs e)
        {
            var menuItem = e.Source as RadMenuItem;
            var photo = menuItem.Tag as PhotoViewModel;
            try
            {
                await ViewModel.RemovePhotoAsync(photo);
            }
            catch (Exception ex)
            {
                TraceLog.LogError(ResourceStrings.Lookup(87707) + photo?.PhotoId + ResourceStrings.Lookup(87728) + ex.Message);
                MessageDialogs.ShowSimpleAlert(ex.Message, Strings.CookbookRenameText, null);
            }
        }

        private async void Paste_Executed(object sender, Telerik.Windows.RadRoutedEventArgs e)
        {
            await PasteImageAsync();
        }

        private async Task PasteImageAsync()
        {
            // GetImage yields null when there is no image, and then nothing happens; otherwise the
            // image goes through the same size check and add as a dropped bitmap.
            var bitmapSource = System.Windows.Clipboard.GetImage();
            if (bitmapSource is not null)
            {
                if (await PhotoSizeExceedsMaxAllowed(bitmapSource))
                {
                    ShowMaxSizeExceededError();
                    return;
                }

                await this.ViewModel.AddBitmapAsync(bitmapSource);
                this.RefreshVisibility();
            }
        }

        private async void PhotoPrompt_ButtonClicked()
        {
            await SelectPhotosAsync();
        }

        private async void SelectPhoto_Click(object sender, Telerik.Windows.RadRoutedEventArgs e)
        {
            await SelectPhotosAsync();
        }

        /// <summary>
        /// Lets the user pick several files and uploads them one at a time inside a single
        /// profiling scope that covers the whole batch; cancelling the dialog does nothing.
        /// </summary>
        private async Task SelectPhotosAsync()
        {
            var dialog = new OpenFileDialog
            {
                Multiselect = true,
                Filter = PhotoFileDialog.FileFilter
            };
            var result = dialog.ShowDialog();
            if (result == true)
            {
                using var scope = Profiler.Begin2(ResourceStrings.Lookup(67155), $"{dialog.FileNames.Length}{ResourceStrings.Lookup(77427)}");
                foreach (var filename in dialog.FileNames)
                {
                    await UploadFileIfSmallEnoughAsync(filename);
                }
            }
        }

        /// <summary>
        /// Checks, in order, that the view model accepts the file as an image and that its length
        /// on disk is within MaxPhotoSize, then adds it. Any exception, including one thrown by
        /// FileInfo.Length for a missing file, is logged and shown rather than rethrown, so batch
        /// callers go on to the next file.
        /// </summary>
        private async Task UploadFileIfSmallEnoughAsync(string file)
        {
            try
            {
                if (!ViewModel.IsValidImageFile(file))
                {
                    MessageDialogs.ShowSimpleAlert(file, Strings.CookbookDeleteText, null);
                    return;
                }

                if (new FileInfo(file).Length > MaxPhotoSize)
                {
                    ShowMaxSizeExceededError();
                    return;
                }

                await ViewModel.AddFileAsync(file);
                this.RefreshVisibility();
            }
            catch (Exception ex)
            {
                TraceLog.LogError(ResourceStrings.Lookup(67483) + ex);
                MessageDialogs.ShowSimpleAlert(ex.Message, Strings.CookbookRenameText, null);
            }
        }

        /// <summary>
        /// Marks the photo for deletion through its owner instead of removing it directly. It then
        /// refreshes the ICollectionView behind the tiles so the visible items are recomputed, and
        /// updates the owning PhotoSlotView's prompt visibility.
        /// </summary>
        private static void DeleteThumbnail_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (sender is RadTileViewItem item)
            {
                if (item.DataContext is PhotoViewModel photo)
                {
                    photo.Owner.MarkPendingDeletion(photo);
                    var tileView = item.ParentTileView;
                    (tileView.ItemsSource as ICollectionView).Refresh();
                    tileView.GetVisualParent<PhotoSlotView>().RefreshVisibility();
                }
            }
        }

        /// <summary>
        /// Outside debug mode, only an alert is shown. In debug mode, a photo whose last download
        /// failed first asks for confirmation, showing its stored error message, before it is
        /// queued again; any other photo is queued at once.
        /// </summary>
        private static async void DownloadThumbnail_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (sender is RadTileViewItem item)
            {
                if (item.DataContext is PhotoViewModel photo)
                {
                    if (!SessionState.AppSettings.IsDebug)
                    {
                        MessageDialogs.ShowSimpleAlert(Strings.CookbookCloseText, Strings.CookbookRenameText, null);
                        return;
                    }

                    if (photo.IsDownloadErrored)
                    {
                        var response = await MessageDialogs.ConfirmAsync(photo.DownloadErrorMessage ?? Strings.AboutPrivacyText, Strings.CookbookRenameText, (Window)null, Strings.DebugText, Strings.PrivacyText);
                        if (!response) return;
                        ImageService.Instance.QueueForDownload(photo.Info, true);
                    }
                    else
                    {
                        ImageService.Instance.QueueForDownload(photo.Info, true);
                    }
                }
            }
        }

        /// <summary>
        /// Opens a rename dialog for the tile's photo, owned by the window that contains the tile.
        /// </summary>
        private static async void RenameThumbnail_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (sender is RadTileViewItem item)
            {
                if (item.DataContext is PhotoViewModel photo)
                {
                    await new RenameDialog(photo)
                    {
                        Owner = System.Windows.Window.GetWindow(item)
                    }.ShowDialogAsync();
                }
            }
        }
    }
}
