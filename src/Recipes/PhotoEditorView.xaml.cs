/*
 * Edits the photos of an AlbumViewModel in a Telerik RadImageEditor and uploads the edited result.
 * A change of the album's SelectedPhoto loads that photo's bitmap into the editor. Each executed
 * editor command and each committed crop writes the editor's current image back to that photo.
 * When the selection moves away, the previous photo is saved if dirty and its edited bitmap
 * released. Save asks for an ItemState, encodes the current image as JPEG, uploads it through
 * RecipeCache and passes the result to EditController; in embedded mode that flow also starts once
 * by itself on first load.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Telerik.Windows.Controls;
using Telerik.Windows.Media.Imaging;
using Telerik.Windows.Media.Imaging.ImageEditorCommands;
using Telerik.Windows.Media.Imaging.Tools;
using static System.FormattableString;

namespace Recipes;

public partial class PhotoEditorView : ViewBase
{
    private AlbumViewModel viewModel;
    /// <summary>
    /// Photo whose bitmap is currently in the editor; null when the album has no selection.
    /// </summary>
    private PhotoViewModel editingProfilePhoto;
    private const long MAX_MEMORY_BUFFER_SIZE = 0;
    private CropTool cropTool;
    private readonly bool webcamMode;
    /// <summary>
    /// Set on the first Loaded in embedded mode, so a later reload does not queue the automatic
    /// save again.
    /// </summary>
    private bool webcamCaptureRequested;

    private RadBitmap CurrentImage => ImageEditor.History.CurrentImage;

    public bool IsEmbeddedMode => webcamMode;

    public PhotoEditorView(AlbumViewModel profilePhotosContainer, bool webcamMode = false)
    {
        // Fails before InitializeComponent, so no controls or subscriptions are ever made for a
        // null album.
        if (profilePhotosContainer == null)
        {
            throw new ArgumentNullException(nameof(profilePhotosContainer));
        }

        InitializeComponent();

        AutomationExtensions.SetAutomationId(DetailsButton, nameof(DetailsButton));
        AutomationExtensions.SetAutomationId(CropButton, nameof(CropButton));
        AutomationExtensions.SetAutomationId(ApplyCropButton, nameof(ApplyCropButton));
        AutomationExtensions.SetAutomationId(CloseButton, nameof(CloseButton));
        AutomationExtensions.SetAutomationId(FlipVerticalButton, nameof(FlipVerticalButton));
        AutomationExtensions.SetAutomationId(SaveButton, nameof(SaveButton));
        AutomationExtensions.SetAutomationId(ThumbnailListBox, nameof(ThumbnailListBox));
        AutomationExtensions.SetAutomationId(RotateLeftButton, nameof(RotateLeftButton));

        this.webcamMode = webcamMode;

        if (IsEmbeddedMode)
        {
            CloseButton.Visibility = Visibility.Collapsed;
        }

        viewModel = profilePhotosContainer;
        EditController.Document = viewModel.Source;
        EditController.CurrentRecipe = this;
        // Subscribed here and again in ControlLoaded; the remove-then-add there keeps the handler
        // attached exactly once.
        viewModel.PropertyChanged += ProfilePhotosContainer_PropertyChanged;

        ImageEditor.CommandExecuted += RadImageEditorCommandExecuted;
        ImageEditor.History.MaximumMemoryBufferSize = MAX_MEMORY_BUFFER_SIZE;

        RotateLeftButton.CommandTarget = ImageEditor;
        RotateRightButton.CommandTarget = ImageEditor;
        FlipHorizontalButton.CommandTarget = ImageEditor;
        FlipVerticalButton.CommandTarget = ImageEditor;
        EditorZoom.ImageEditor = ImageEditor;
    }

    public async Task SavePhotosAsync()
    {
        // ToList snapshots the collection, so photos added or removed during the awaits do not
        // break enumeration; saves run one after another.
        foreach (PhotoViewModel profilePhoto in viewModel.Photos.ToList())
        {
            await SaveProfilePhotoAsync(profilePhoto);
        }
    }

    /// <summary>
    /// True when any photo has unsaved bitmap edits; false when the album view model is null.
    /// </summary>
    public bool HasPhotos => viewModel?.Photos.Any(x => x.IsBitmapDirty) ?? false;

    private void RadImageEditorCommandExecuted(object? sender, ImageCommandExecutedEventArgs e)
    {
        // Rotate, flip and other commands change only the editor's history, so the result is
        // copied back to the photo here; nothing happens without a selection.
        editingProfilePhoto?.AssignEditedBitmap(CurrentImage);
    }

    private async void ProfilePhotosContainer_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(viewModel.SelectedPhoto))
        {
            return;
        }

        PhotoViewModel? prev = editingProfilePhoto;
        LoadSelectedProfilePhoto();

        // Only a real switch to a different photo saves and releases the old one; reselecting the
        // same photo does nothing.
        if (prev != null && prev != editingProfilePhoto)
        {
            await SaveProfilePhotoAsync(prev);

            // The selection can change again during the save; if it has returned to prev, that
            // bitmap is back in the editor and must not be released.
            if (prev != editingProfilePhoto)
            {
                prev.ReleaseEditedBitmap();
            }
        }
    }

    private async Task SaveProfilePhotoAsync(PhotoViewModel profilePhoto)
    {
        // Null or clean photos are skipped, which makes SavePhotosAsync cheap for unchanged
        // photos.
        if (profilePhoto?.IsBitmapDirty != true)
        {
            return;
        }

        try
        {
            await viewModel.SaveBitmapAsync(profilePhoto);
        }
        catch (Exception ex)
        {
            // The error is shown rather than rethrown, so one failing photo does not stop
            // SavePhotosAsync from saving the rest.
            this.ShowMessage(ex.Message, Strings.CookbookRenameText);
        }
    }

    protected override void ControlLoaded(object sender, RoutedEventArgs e)
    {
        base.ControlLoaded(sender, e);

        // Loaded can fire more than once and Unloaded removes both handlers, so each is removed
        // first and then added to avoid a duplicate.
        viewModel.PropertyChanged -= ProfilePhotosContainer_PropertyChanged;
        viewModel.PropertyChanged += ProfilePhotosContainer_PropertyChanged;
        ImageEditor.CommandExecuted -= RadImageEditorCommandExecuted;
        ImageEditor.CommandExecuted += RadImageEditorCommandExecuted;

        DataContext = viewModel;
        viewModel.Subscribe();
        viewModel.ReleaseBitmaps();

        LoadSelectedProfilePhoto();

        // ApplicationIdle defers the save flow until pending layout and input work on the
        // dispatcher has run.
        if (IsEmbeddedMode && !webcamCaptureRequested)
        {
            webcamCaptureRequested = true;
            Dispatcher.BeginInvoke(
                DispatcherPriority.ApplicationIdle,
                new Action(SaveDeferred));
        }
    }

    protected override void ControlUnloaded(object sender, RoutedEventArgs e)
    {
        base.ControlUnloaded(sender, e);

        viewModel.Unsubscribe();
        viewModel.PropertyChanged -= ProfilePhotosContainer_PropertyChanged;

        // An unfinished crop is cancelled so the editor leaves no tool active and the normal
        // buttons are restored.
        if (cropTool != null)
        {
            ImageEditor.CancelExecuteTool();
            cropTool = null;
            SetCropEditModeState(false);
        }

        EditController.CurrentRecipe = null;
        DataContext = null;
        ImageEditor.Image = null;
        ImageEditor.CommandExecuted -= RadImageEditorCommandExecuted;
    }

    private void ShowHiddenPropertyChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is not bool oldValue || e.NewValue is not bool newValue)
        {
            return;
        }

        // Reacts only to a false-to-true change; the focus call is deferred and skipped when the
        // view is hidden again or already holds keyboard focus.
        if (!oldValue && newValue)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, () =>
            {
                if (IsVisible && !IsKeyboardFocusWithin)
                {
                    Focus();
                }
            });
        }
    }

    private void LoadSelectedProfilePhoto()
    {
        editingProfilePhoto = viewModel?.SelectedPhoto;
        ImageEditor.Image = editingProfilePhoto?.RadBitmap;
    }

    #region Event handlers

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        EditController.ClearForm();
    }

    private void SaveCommand_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        EditController.TriggerSave();
    }

    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        await ConfirmSaveAsync();
    }

    private async Task ConfirmSaveAsync()
    {
        // Each early return below happens before StartBusy, so none of them needs StopBusy; once
        // busy, SaveImageAsync owns stopping it.
        if (IsBusy)
        {
            return;
        }

        // RetrySave is handed to LinkRouter.HandleLink; a false result ends the flow here.
        if (!LinkRouter.HandleLink(this, SearchResultKind.Category, RetrySave))
        {
            return;
        }

        ItemState? saveFormat = await EditController.PickDifficultyAsync();
        // A null result from the picker ends the flow without saving.
        if (!saveFormat.HasValue)
        {
            return;
        }

        StartBusy(Strings.TagsText);
        await SaveImageAsync(saveFormat.Value);
    }

    private async Task SaveImageAsync(ItemState saveFormat)
    {
        try
        {
            WriteableBitmap? bitmap = CurrentImage?.Bitmap;
            if (bitmap == null)
            {
                StopBusy();
                return;
            }

            int quality = ImageService.Instance.GetJpegQuality(bitmap, true);
            // Encoding takes the bitmap, 10 * 1024 * 1024 = 10,485,760 and the quality from
            // GetJpegQuality.
            byte[] imageBytes = await ImageService.Instance.EncodeJpegBytesAsync(bitmap, 10 * 1024 * 1024, quality, true);
            // The key is computed from the encoded bytes, and the upload delegate is passed to
            // GetOrFetchAsync under that key.
            string cacheKey = RecipeCache.ComputeKey(null, () => imageBytes, "profilePhoto");
            RecipeCollection recipe = await RecipeCache.Instance.GetOrFetchAsync(cacheKey, () => UploadImageAsync(imageBytes), "photoUpload");

            EditController.ApplyChanges(recipe, saveFormat);
            StopBusy();
        }
        catch (Exception ex)
        {
            // StopBusy runs on both paths, so a failure in encoding, upload or ApplyChanges still
            // clears the busy state.
            StopBusy();
            // The generic message appears only when PurchaseWindow.ShowForException returns false.
            if (!PurchaseWindow.ShowForException(ex, Window.GetWindow(this), SearchResultKind.Category))
            {
                this.ShowMessage(ex.Message, Strings.ReviewsText);
            }
        }
    }

    private static async Task<RecipeCollection> UploadImageAsync(byte[] imageBytes)
    {
        // UploadBytes is called through TaskExtensions.RunAsync and its RecipeCollection result is
        // returned.
        return await TaskExtensions.RunAsync(() => ApiClient.Instance.UploadBytes(imageBytes));
    }

    private void DetailsButton_Click(object sender, RoutedEventArgs e)
    {
        PhotoFileDialog.OpenAndAddPhotos(this, viewModel, false);
    }

    private void CropPicture(object sender, RoutedEventArgs e)
    {
        cropTool = new CropTool();
        ImageEditor.ExecuteTool(cropTool);
        // Hides the editor's own tool settings, because ApplyCropButton and CancelCropButton take
        // their place.
        ImageEditor.ToolSettingsContainer.Hide();

        SetCropEditModeState(true);
    }

    private void CommitCrop(object sender, RoutedEventArgs e)
    {
        // The crop is committed first so CurrentImage already holds the cropped image when it is
        // copied to the photo.
        ImageEditor.CommitTool();
        SetCropEditModeState(false);
        editingProfilePhoto?.AssignEditedBitmap(CurrentImage);
        // The tool is cancelled only after the commit, leaving the editor with no active tool and
        // cropTool cleared.
        ImageEditor.CancelExecuteTool();
        cropTool = null;
    }

    private void CancelCrop(object sender, RoutedEventArgs e)
    {
        ImageEditor.CancelExecuteTool();
        SetCropEditModeState(false);
        ImageEditor.ToolSettingsContainer.Hide();

        cropTool = null;
    }

    private void SetCropEditModeState(bool editModeOn)
    {
        //show/hide element in edit modes
        RotateLeftButton.Visibility      = editModeOn? Visibility.Collapsed : Visibility.Visible;
        // Entering crop mode hides every other edit control so no other command runs mid-crop;
        // only ApplyCropButton and CancelCropButton stay visible.
        RotateRightButton.Visibility     = editModeOn? Visibility.Collapsed : Visibility.Visible;
        CropButton.Visibility            = editModeOn? Visibility.Collapsed : Visibility.Visible;
        FlipHorizontalButton.Visibility  = editModeOn? Visibility.Collapsed : Visibility.Visible;
        FlipVerticalButton.Visibility    = editModeOn? Visibility.Collapsed : Visibility.Visible;
        EditorZoom.Visibility            = editModeOn? Visibility.Collapsed : Visibility.Visible;
        DetailsButton.Visibility         = editModeOn? Visibility.Collapsed : Visibility.Visible;

        ApplyCropButton.Visibility   = editModeOn ? Visibility.Visible   : Visibility.Collapsed;
        CancelCropButton.Visibility  = editModeOn ? Visibility.Visible   : Visibility.Collapsed;
    }

    #endregion

    private async void SaveDeferred()
    {
        // Runs the same guarded flow as the Save button, from the idle callback queued in
        // ControlLoaded.
        await ConfirmSaveAsync();
    }

    private void RetrySave()
    {
        // Starts the confirm-and-save flow again from the start, including the busy check.
        ConfirmSaveAsync();
    }
}
