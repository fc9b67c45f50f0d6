/*
 * Downloads the photos linked to a set of recipes after the user confirms, showing a progress
 * dialog fed by ScheduleEntry messages. All state is static and is overwritten by each run.
 * ImportPending resets the counters, subscribes OnItemStatus and queues every photo. OnItemStatus
 * tallies the outcomes and finishes the dialog, and Cleanup unsubscribes and releases the state
 * once the dialog returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Recipes;

internal class PhotoImporter
{
    private static List<RecipePhoto> pendingItems;

    private static int succeededCount;

    private static int failedCount;

    private static int totalCount;

    private static Action onComplete;

    private static string firstError;

    private static ProgressDialog progressDialog;

    public static async void RunImport(List<Recipe4> items, Action onDone, Window owner)
    {
        pendingItems = Stores.PhotoMapper.GetItemsByIngredients(items).ToList();
        if (pendingItems.Count == 0)
        {
            onDone();
            return;
        }
        // Choice 0 starts the import and choice 1 finishes without importing; any other result
        // leaves onDone uncalled.
        switch (await ChoiceDialog.ShowAsync(owner, Strings.ThumbnailPreviewText, Strings.ThumbnailResetText, Strings.CookbookImportText, Strings.CookbookOpenText))
        {
            case 0:
                ImportPending(pendingItems, onDone, owner);
                break;
            case 1:
                onDone();
                break;
        }
    }

    private static async void ImportPending(List<RecipePhoto> pending, Action onDone, Window owner)
    {
        if (!SessionState.AppSettings.IsDebug)
        {
            MessageDialogs.ShowSimpleAlert(Strings.CookbookCloseText, Strings.CookbookRenameText, owner);
            return;
        }
        onComplete = onDone;
        totalCount = pending.Count();
        failedCount = 0;
        succeededCount = 0;
        firstError = null;
        progressDialog = new ProgressDialog();
        progressDialog.Owner = owner;
        // The dialog starts flagged as cancelled; OnItemStatus clears the flag only once every
        // photo has reported.
        progressDialog.IsCancelled = true;
        MessageBus.Instance.Subscribe<ScheduleEntry>(OnItemStatus);
        pendingItems.ForEach(delegate (RecipePhoto a)
            {
                ImageService.Instance.QueueForDownload(a, true);
            });
        if (!(await progressDialog.ShowDialogAsync()).GetValueOrDefault())
        {
            // Finished photos were already removed from pendingItems, so only photos still
            // outstanding are cancelled.
            pendingItems.ForEach(delegate (RecipePhoto a)
                {
                    ImageService.Instance.CancelOrRemovePending(a);
                });
        }
        else
        {
            onComplete();
        }
        Cleanup();
    }

    private static void Cleanup()
    {
        MessageBus.Instance.Unsubscribe<ScheduleEntry>(OnItemStatus);
        pendingItems = null;
        onComplete = null;
        progressDialog = null;
    }

    private static void OnItemStatus(ScheduleEntry entry)
    {
        // Photos are matched by Uid among those still pending, and each photo is removed once
        // counted, so repeated or unrelated messages are ignored.
        RecipePhoto photo = pendingItems.Find((RecipePhoto b) => b.Uid == entry.Item.Uid);
        if (photo == null)
        {
            return;
        }
        switch (entry.Category)
        {
            case AisleCategory.Dairy:
                succeededCount++;
                pendingItems.Remove(photo);
                break;
            case AisleCategory.Meat:
            case AisleCategory.Bakery:
                failedCount++;
                pendingItems.Remove(photo);
                if (firstError == null)
                {
                    firstError = entry.Note;
                }
                break;
        }
        // Other categories change no counter but still refresh the progress. With 4 photos, 3
        // succeeded and 1 failed gives num 4, which equals totalCount and shows the result; 2 done
        // gives a percent of 0.5.
        int num = succeededCount + failedCount;
        float percent = (float)num / (float)totalCount;
        if (num == totalCount)
        {
            progressDialog.IsCancelled = false;
            progressDialog.ShowResult(firstError, failedCount, num, totalCount);
        }
        else
        {
            progressDialog.ReportProgress(percent, num, failedCount, totalCount);
        }
    }
}
