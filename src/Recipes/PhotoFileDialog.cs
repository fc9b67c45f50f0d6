/*
 * Lets the user pick one or more image files and imports them into an album, creating a new album
 * with its own editor when none is given. The dialog result only schedules the import on the UI
 * dispatcher. ImportFiles then adds the files one by one under a progress window and a profiling
 * scope, and it stops at the first invalid file or exception. On success it can select the first
 * photo and publish a download request for the album.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;

namespace Recipes;

internal class PhotoFileDialog
{
    public static string FileFilter => Strings.SkipIntroText + ResourceStrings.Lookup(115622);

    public static void OpenAndAddPhotos(UIElement target, AlbumViewModel album = null, bool autoSelect = true)
    {
        var dialog = new OpenFileDialog
        {
            Multiselect = true,
            Filter = FileFilter
        };
        // GetValueOrDefault treats a null result as a cancel, so nothing is imported.
        bool? num = dialog.ShowDialog();
        if (num.GetValueOrDefault() && dialog.FileNames != null && dialog.FileNames.Length != 0)
        {
            DispatcherHelper.BeginInvokeOnUi(async delegate
            {
                await ImportFiles(dialog.FileNames, target, album, autoSelect);
            });
        }
    }

    private static async Task ImportFiles(string[] paths, UIElement target, AlbumViewModel album = null, bool autoSelect = true)
    {
        if (paths != null && paths.Length != 0)
        {
            ProgressWindow progress = ProgressWindow.Create(target, Strings.AboutText);
            AlbumViewModel albumModel = album;
            RecipeEditor editor = null;
            if (albumModel == null)
            {
                editor = new RecipeEditor(null);
                albumModel = new AlbumViewModel(editor);
            }

            // The using block ends the timing even on the early returns below. The detail is the
            // path count followed by a suffix; for three paths it is "3" plus the suffix.
            using (ProfileScope scope = Profiler.Begin2(ResourceStrings.Lookup(115399), $"{paths.Length}{ResourceStrings.Lookup(114978)}"))
            {
                foreach (string text in paths)
                {
                    // Blank entries are skipped without stopping the import.
                    if (string.IsNullOrWhiteSpace(text))
                    {
                        continue;
                    }

                    try
                    {
                        if (!albumModel.IsValidImageFile(text))
                        {
                            progress.RequestClose();
                            // The editor is set only when this method created the album, so a
                            // caller's album is never marked dirty here. Files added before the
                            // failure stay in the album.
                            editor?.MarkCookbookDirty();
                            MessageDialogs.ShowAlert(Strings.CookbookDeleteText, null);
                            return;
                        }

                        await albumModel.AddFileAsync(text);
                    }
                    catch (Exception ex)
                    {
                        progress.RequestClose();
                        editor?.MarkCookbookDirty();
                        TraceLog.LogError($"{ResourceStrings.Lookup(115191)}{ex}");
                        MessageDialogs.ShowSimpleAlert(ex.Message, Strings.CookbookRenameText);
                        return;
                    }
                }
            }

            progress.RequestClose();

            if (autoSelect)
            {
                // Index 0 is assigned only when at least one photo exists.
                if (albumModel.Photos.Count > 0)
                {
                    albumModel.SelectedPhotoIndex = 0;
                }
                MessageBus.Instance.Publish(new DownloadItem(ImageQuality.Low, null, false, true, true, albumModel));
            }
        }
    }
}
