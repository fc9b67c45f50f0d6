/*
 * Runs a two-way sync between local stores and the remote API, one section at a time. StartSync
 * takes a lock and calls RunSync. RunSync loads the remote revision map, then runs a fixed list of
 * steps. Most steps go through SyncEntities: skip the section if its revision matches, otherwise
 * merge remote JSON into local entities and remove missing ones, then upload pending local
 * changes. Recipes and photos have their own download and upload paths. Run state lives in
 * instance fields that RunSync resets at the start and clears in its finally block.
 */
using Newtonsoft.Json.Linq;
using Paprika.Shared.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace Recipes;

internal class SyncEngine
{
  /// <summary>
  /// Local revision record per section name, loaded from Stores.Groups. IncrementRevision reloads
  /// the map when it is null, so the upload helpers still find one when called outside a full run
  /// after the finally block has cleared it.
  /// </summary>
  private Dictionary<string, NameRevision> revisions;
  /// <summary>
  /// Section-to-revision JSON from fetchRemoteRevisions. IsUpToDate and StoreRemoteRevision index
  /// it directly, so LoadRemoteRevisions must run earlier in the same run.
  /// </summary>
  private JObject remoteRevisions;
  /// <summary>
  /// Set by Cancel, which takes no lock and can be called while a run is in progress. Steps and
  /// per-item loops check it between items, so a run stops at the next item boundary rather than in
  /// the middle of an item.
  /// </summary>
  private bool cancelled;
  /// <summary>
  /// Only Severity.Error lets IsUpToDate report a section as current; in every other mode each
  /// section is fetched again.
  /// </summary>
  private Severity mode;
  /// <summary>
  /// Set by any upload loop that processes at least one item. Together with not being cancelled, it
  /// gates the Logout2 call at the end of RunSync.
  /// </summary>
  private bool changesUploaded;
  /// <summary>
  /// Uids already logged by ReportMissingReference during this run. A fresh set per run means each
  /// missing uid is warned about once per run.
  /// </summary>
  private HashSet<string> reportedMissingUids;
  /// <summary>
  /// The upload and fetch hooks are internal delegates whose defaults call ApiClient.Instance, so
  /// they can be replaced. UploadRecipeChanges treats recipeFilter's bool result as "uploaded": it
  /// sets PhotoIsUploaded and is passed to DeleteRecipe.
  /// </summary>
  internal Func<Recipe4, bool> recipeFilter = recipe => ApiClient.Instance.UploadRecipe(recipe);
  /// <summary>
  /// The second argument is passed as !photo.IsUploaded by UploadPhotoChanges, so the file flag is
  /// true only for photos not yet marked uploaded.
  /// </summary>
  internal Func<RecipePhoto, bool, bool> photoUploader = (photo, includeFile) => ApiClient.Instance.UploadPhotoWithFile(photo, includeFile);
  internal Func<JObject> fetchRemoteRevisions = () => ApiClient.Instance.GetStatus();
  private readonly object syncLock = new object();
  /// <summary>
  /// A new source is created per run. Its token is used by the photo download in
  /// ApplyRecipeDetails, and Cancel cancels it and sets the field to null.
  /// </summary>
  private CancellationTokenSource cancellationSource;

  /// <summary>
  /// Runs the whole sync on the calling thread. The lock makes a second caller wait until the
  /// current run finishes instead of running two syncs over the same fields.
  /// </summary>
  public void StartSync(Severity mode, EmailAddress account = null)
  {
    lock (this.syncLock)
      this.RunSync(mode, account);
  }

  private void RunSync(Severity mode, EmailAddress account)
  {
    // Per-run state is reset before anything is published, so listeners never see flags left over
    // from the previous run.
    this.mode = mode;
    this.cancelled = false;
    this.changesUploaded = false;
    this.reportedMissingUids = new HashSet<string>();
    // Publishes a ResultHolder for this mode before any work; the matching OperationResult is
    // published on each exit path below.
    MessageBus.Instance.Publish<ResultHolder>(new ResultHolder(mode));
    this.cancellationSource = new CancellationTokenSource();
    // Opened without using so that the finally block can dispose it, making the scope cover the
    // success path and both catch paths.
    ProfileScope syncScope = Profiler.Begin2(ResourceStrings.Lookup(33689), SyncEngine.GetModeName(mode));
    try
    {
      // Must come first: every later step calls IsUpToDate or StoreRemoteRevision, which read
      // remoteRevisions and revisions.
      SyncEngine.RunStep(ResourceStrings.Lookup(39032), new Action(this.LoadRemoteRevisions));
      // Step order follows references: a step that checks a repository in its reference merge runs
      // after the step that fills it. Lists and aisles come before grocery items and aisle tags,
      // cookbooks before categories, and meal types before meal plan entries.
      SyncEngine.RunStep(ResourceStrings.Lookup(45000), new Action(this.SyncGroceryLists));
      SyncEngine.RunStep(ResourceStrings.Lookup(45045), new Action(this.SyncAisles));
      SyncEngine.RunStep(ResourceStrings.Lookup(45031), new Action(this.SyncGroceryItems));
      SyncEngine.RunStep(ResourceStrings.Lookup(44934), new Action(this.SyncAisleTags));
      SyncEngine.RunStep(ResourceStrings.Lookup(44981), new Action(this.SyncBookmarks));
      SyncEngine.RunStep(ResourceStrings.Lookup(44971), new Action(this.SyncCookbooks));
      SyncEngine.RunStep(ResourceStrings.Lookup(44961), new Action(this.SyncSavedSearches));
      SyncEngine.RunStep(ResourceStrings.Lookup(44624), new Action(this.SyncCategories));
      // Recipes follow cookbooks and categories, which ApplyRecipeDetails looks up. They precede
      // meal plan entries, menu items and photos, whose merges check MealGroupService.HasRecord.
      SyncEngine.RunStep(ResourceStrings.Lookup(44615), new Action(this.SyncRecipes));
      SyncEngine.RunStep(ResourceStrings.Lookup(44671), new Action(this.SyncMealTypes));
      SyncEngine.RunStep(ResourceStrings.Lookup(44661), new Action(this.SyncMealPlanEntries));
      SyncEngine.RunStep(ResourceStrings.Lookup(44655), new Action(this.SyncMenus));
      SyncEngine.RunStep(ResourceStrings.Lookup(44649), new Action(this.SyncMenuItems));
      SyncEngine.RunStep(ResourceStrings.Lookup(44575), new Action(this.SyncPantryLocations));
      SyncEngine.RunStep(ResourceStrings.Lookup(44559), new Action(this.SyncPantryItems));
      // Photos run last, after recipes exist, because MergePhotoRecipe clears a RecipeUid that
      // points to no stored recipe.
      SyncEngine.RunStep(ResourceStrings.Lookup(44550), new Action(this.SyncPhotos));
      // Logout2 is called only when this run uploaded something and was not cancelled.
      if (!this.cancelled && this.changesUploaded)
      {
        using (ProfileScope notifyScope = Profiler.Begin2(ResourceStrings.Lookup(44545), null))
          ApiClient.Instance.Logout2();
      }
      // The last-synced date is written and stored errors are cleared even for a cancelled run.
      // The account is persisted only when the run was not cancelled.
      AppSettings2.LastSyncedDate2 = DateHelper.FormatDate(new DateTime?(DateTime.Now), false);
      AppSettings2.SyncError2 = null;
      AppSettings2.SyncStackTrace2 = null;
      if (!this.cancelled)
        EmailAddress.Persist(account);
      MessageBus.Instance.Publish<OperationResult>(new OperationResult(mode, this.cancelled, (Exception) null));
    }
    catch (Exception ex) when (RecipeImporter.UnwrapException(ex) is ApiErrorException apiError && apiError.ErrorCode == ApiErrorException.InvalidTokenCode)
    {
      // Reached only when the unwrapped exception is an ApiErrorException with InvalidTokenCode.
      // The filter runs before the generic catch below, so this case never records SyncError2.
      TraceLog.LogInfo(ResourceStrings.Lookup(43599));
      // Schedules RunBackgroundWait on the UI dispatcher and returns without waiting for it. The
      // result below carries no exception, so listeners see this run as ended without error.
      DispatcherHelper.BeginInvokeOnUi(new Action(SyncEngine.RunBackgroundWait));
      MessageBus.Instance.Publish<OperationResult>(new OperationResult(mode, this.cancelled, (Exception) null));
    }
    catch (Exception ex)
    {
      // Only the first inner exception of an AggregateException is kept; any further inner
      // exceptions are dropped from the log and settings.
      if (ex is AggregateException aggregateException)
        ex = aggregateException.InnerException;
      TraceLog.LogError(ResourceStrings.Lookup(43279) + ex);
      // The message and stack trace go into AppSettings2, so they outlive the run until a later
      // successful run sets both back to null.
      AppSettings2.SyncError2 = ExceptionExtensions.GetFullMessage(ex);
      AppSettings2.SyncStackTrace2 = ex.ToString();
      MessageBus.Instance.Publish<OperationResult>(new OperationResult(mode, this.cancelled, ex));
    }
    finally
    {
      // Clearing both maps forces the next run to reload them through LoadRemoteRevisions rather
      // than reuse revisions from this one.
      syncScope.Dispose();
      this.remoteRevisions = null;
      this.revisions = null;
    }
  }

  /// <summary>
  /// async void, so StartSync's caller never observes the task or its exceptions; it only awaits
  /// RefreshStatusAsync on the dispatcher where it was invoked.
  /// </summary>
  private static async void RunBackgroundWait()
  {
    await SubscriptionManager.Instance.RefreshStatusAsync();
  }

  /// <summary>
  /// Wraps a value-returning call in a profiling scope named by name and detail; the scope is
  /// disposed even if action throws.
  /// </summary>
  private static T Measure<T>(string name, string detail, Func<T> action)
  {
    using (ProfileScope scope = Profiler.Begin2(name, detail))
      return action();
  }

  /// <summary>
  /// Wraps one sync step in a profiling scope whose detail is the step name; exceptions pass
  /// through to RunSync's handlers.
  /// </summary>
  private static void RunStep(string name, Action action)
  {
    using (ProfileScope scope = Profiler.Begin2(ResourceStrings.Lookup(43056), name))
      action();
  }

  /// <summary>
  /// Maps Info and Warning to their own looked-up names; every other Severity, including Error,
  /// gets the third name.
  /// </summary>
  private static string GetModeName(Severity mode)
  {
    switch (mode)
    {
      case Severity.Info:
        return ResourceStrings.Lookup(43169);
      case Severity.Warning:
        return ResourceStrings.Lookup(42832);
      default:
        return ResourceStrings.Lookup(42822);
    }
  }

  private void ReportMissingReference(string uid, string type, string reference)
  {
    // Add returns false for a uid already logged, and the null-conditional yields null while
    // reportedMissingUids is null, as before the first run. In both cases nothing is logged.
    if (this.reportedMissingUids?.Add(uid) != true)
      return;
    TraceLog.LogWarning(ResourceStrings.Lookup(42878) + uid + ResourceStrings.Lookup(42862) + type + ResourceStrings.Lookup(42786) + reference + ResourceStrings.Lookup(42960) + ResourceStrings.Lookup(42887));
  }

  public void Cancel()
  {
    // The flag is set before the source is touched, so loops see cancellation even when no source
    // exists yet.
    this.cancelled = true;
    if (this.cancellationSource == null)
      return;
    this.cancellationSource.Cancel();
    // Setting the field to null makes a second Cancel call return early instead of cancelling an
    // already cancelled source.
    this.cancellationSource = null;
  }

  public void LoadRemoteRevisions()
  {
    // Both maps are replaced together; remote revisions come from fetchRemoteRevisions and local
    // ones from Stores.Groups.
    this.remoteRevisions = this.fetchRemoteRevisions();
    this.revisions = Stores.Groups.GetGroupMap();
  }

  /// <summary>
  /// Each Sync wrapper passes SyncEntities a section name, the local repository, a fetch call
  /// returning a JArray, a push call for pending items and a field merge. Some also pass reference
  /// merges.
  /// </summary>
  private void SyncGroceryLists()
  {
    this.SyncEntities<ItemList>(ResourceStrings.Lookup(41929), Stores.Categories, () => ApiClient.Instance.GetClosedItems(), items => ApiClient.Instance.UploadMealPlans(items), this.MergeGroceryList);
  }

  private void SyncAisles()
  {
    this.SyncEntities<Aisle>(ResourceStrings.Lookup(41580), Stores.Identities, () => ApiClient.Instance.GetRecipes(), items => ApiClient.Instance.UploadPhotos(items), this.MergeAisle);
  }

  private void SyncGroceryItems()
  {
    // One parser instance is created per step and captured by the lambda, so every grocery item in
    // this run reuses it in MergeIngredientFields.
    MethodBodyRewriter parser = new MethodBodyRewriter();
    this.SyncEntities<RecipeItem>(ResourceStrings.Lookup(41227), Stores.RecipeEntries, () => ApiClient.Instance.GetPendingItems(), items => ApiClient.Instance.UploadMenus(items), (item, json) => this.MergeIngredientFields(item, json, parser), SyncEngine.MergeRecipeIngredient);
  }

  private void SyncAisleTags()
  {
    // MergeStore runs as the reference merge, after MergeAisleTag, and checks aisle uids against
    // Stores.Identities, which SyncAisles filled earlier.
    this.SyncEntities<AisleTag>(ResourceStrings.Lookup(41418), Stores.Labels, () => ApiClient.Instance.GetMenus(), items => ApiClient.Instance.UploadGroceries(items), this.MergeAisleTag, SyncEngine.MergeStore);
  }

  private void SyncBookmarks()
  {
    this.SyncEntities<Bookmark>(ResourceStrings.Lookup(41440), Stores.Searches, () => ApiClient.Instance.GetRecentItems(), items => ApiClient.Instance.UploadRecipes(items), this.MergeBookmark);
  }

  private void SyncCookbooks()
  {
    this.SyncEntities<Cookbook>(ResourceStrings.Lookup(41362), Stores.Cookbooks, () => ApiClient.Instance.GetCookbooks(), items => ApiClient.Instance.UpdateCookbooks(items), this.MergeCookbook);
  }

  private void SyncSavedSearches()
  {
    this.SyncEntities<SavedSearch>(ResourceStrings.Lookup(41352), Stores.Items, () => ApiClient.Instance.GetMealPlans(), items => ApiClient.Instance.UploadNotes(items), this.MergeSavedSearch);
  }

  private void SyncCategories()
  {
    // The third merge, MergeCategory, is passed as mergeAfterAll. A category's parent is therefore
    // resolved only after every category in the batch has been created, so a child may name a
    // parent that appears later in the array.
    this.SyncEntities<RecipeCategory>(ResourceStrings.Lookup(41403), Stores.RecipeCategories, () => ApiClient.Instance.GetCategories(), items => ApiClient.Instance.UpdateCategories(items), this.MergeCategoryFields, this.MergeCategoryCookbook, SyncEngine.MergeCategory);
  }

  /// <summary>
  /// Mirrors SyncEntities for recipes, but fetches full details per recipe and only when its
  /// SyncHash differs. That keeps unchanged recipes from costing a request each.
  /// </summary>
  private void SyncRecipes()
  {
    if (this.cancelled)
      return;
    string section = ResourceStrings.Lookup(41390);
    // With matching revisions in Severity.Error mode, the download half is skipped and only local
    // changes are uploaded.
    if (!this.IsUpToDate(section))
    {
      using (ProfileScope ofSubSync = Profiler.Begin2(ResourceStrings.Lookup(41382), section))
      {
        JArray remoteRecipes = ApiClient.Instance.GetGroceries();
        List<Recipe4> localRecipes = Stores.MealGroupService.GetAllRecipes();
        // Indexes local recipes by uid; a duplicate uid keeps the last recipe in list order.
        Dictionary<string, Recipe4> recipesByUid = new Dictionary<string, Recipe4>(localRecipes.Count);
        foreach (Recipe4 localRecipe in localRecipes)
          recipesByUid[localRecipe.Uid] = localRecipe;
        HashSet<string> remoteUids = new HashSet<string>();
        foreach (JToken remoteRecipe in remoteRecipes)
        {
          if (this.cancelled)
            return;
          string uid = (string) remoteRecipe[ResourceStrings.Lookup(41040)];
          remoteUids.Add(uid);
          Recipe4 existing = DictionaryExtensions.GetValueOrNull<string, Recipe4>(recipesByUid, uid);
          // Only recipes not yet stored, or whose status equals the one given to freshly created
          // recipes below, are refreshed; any other status keeps local state untouched.
          if (existing == null || existing.Status == ResourceStrings.Lookup(41099))
          {
            // The hash comparison avoids the detail request. For example, a local SyncHash "a1"
            // against a remote "a1" skips the recipe, and "a2" fetches it.
            if (existing == null || existing.SyncHash != (string) remoteRecipe[ResourceStrings.Lookup(41138)])
            {
              // The store is queried again by uid before a new Recipe4 is built, so a recipe
              // missing from the listed set is reused rather than duplicated.
              Recipe4 recipe = Stores.MealGroupService.FindByName(uid) ?? new Recipe4()
              {
                Uid = uid,
                Status = ResourceStrings.Lookup(41099),
                IsSynced = true
              };
              JObject details = SyncEngine.Measure<JObject>(ResourceStrings.Lookup(49007), uid, () => ApiClient.Instance.GetRecord(uid));
              this.ApplyRecipeDetails(recipe, details);
              // Id is read after ApplyRecipeDetails and before Save: a positive Id means the
              // recipe was already stored, so listeners get Updated, otherwise Added.
              ListKind kind = recipe.Id > 0L ? ListKind.Updated : ListKind.Added;
              using (ProfileScope ofEachRecipe = Profiler.Begin2(ResourceStrings.Lookup(48925), uid))
                Stores.MealGroupService.Save(recipe);
              MessageBus.Instance.Publish(new ItemAssignment(recipe, kind, true), typeof(Recipe4));
            }
          }
        }
        // Local recipes with this status that the remote list no longer contains are removed. For
        // example, local {a, b} with remote {a} removes b.
        HashSet<string> removedUids = new HashSet<string>(localRecipes.Where(r => r.Status == ResourceStrings.Lookup(56372)).Select(r => r.Uid));
        removedUids.ExceptWith(remoteUids);
        foreach (string removedUid in removedUids)
        {
          Recipe4 removed = Stores.MealGroupService.FindByName(removedUid);
          removed.DeleteEntityFromSync();
          MessageBus.Instance.Publish(new ItemAssignment(removed, ListKind.Pantry, true), typeof(Recipe4));
        }
        // The remote revision is recorded only after the whole list has been processed; an early
        // return on cancel leaves it unchanged, so the next run downloads again.
        this.StoreRemoteRevision(section);
      }
    }
    if (this.cancelled)
      return;
    this.UploadRecipeChanges(section);
  }

  /// <summary>
  /// Uploads each pending recipe from ListAll(true) one call at a time, then settles its local
  /// state by status. It is also internal, so it can run outside a full sync, where
  /// IncrementRevision reloads the revision map.
  /// </summary>
  internal void UploadRecipeChanges(string section = "recipes")
  {
    List<Recipe4> pending = Stores.MealGroupService.ListAll(true);
    // With nothing pending, no profiling scope is opened, no revision changes and changesUploaded
    // stays false.
    if (pending.Count <= 0)
      return;
    using (ProfileScope ofSubSync = Profiler.Begin2(ResourceStrings.Lookup(49124), section))
    {
      foreach (Recipe4 recipe in pending)
      {
        if (this.cancelled)
          return;
        // The upload runs before the status checks, so every pending recipe is sent whatever its
        // status.
        bool uploaded = this.recipeFilter(recipe);
        // Recipes with this status are switched to another status and marked synced. They are also
        // marked photo-uploaded when the call returned true.
        if (recipe.Status == ResourceStrings.Lookup(49031))
        {
          recipe.Status = ResourceStrings.Lookup(49057);
          recipe.IsSynced = true;
          if (uploaded)
            recipe.PhotoIsUploaded = true;
          // Only when DeleteRecipe returns true are the recipe's unlocked setting removed and a
          // Custom notification sent.
          if (Stores.MealGroupService.DeleteRecipe(recipe, uploaded))
          {
            Stores.Settings.DeleteUnlockedSetting(recipe.Uid);
            MessageBus.Instance.Publish(new ItemAssignment(recipe, ListKind.Custom, true), typeof(Recipe4));
          }
        }
        else if (recipe.Status == ResourceStrings.Lookup(48834))
        {
          // Recipes with this other status are removed locally once sent, and listeners get a
          // Pantry notification.
          recipe.DeleteEntityFromSync();
          MessageBus.Instance.Publish(new ItemAssignment(recipe, ListKind.Pantry, true), typeof(Recipe4));
        }
        // The local revision advances by one per recipe processed, even when its status matched
        // neither branch.
        this.IncrementRevision(section, 1L);
        this.changesUploaded = true;
      }
    }
  }

  /// <summary>
  /// Copies one recipe's remote details into the entity, downloads its photo if needed, and
  /// reconciles category links, cookbook and settings overrides. SyncHash is written last;
  /// SyncRecipes compares it on the next run to decide whether to fetch again.
  /// </summary>
  private void ApplyRecipeDetails(Recipe4 recipe, JToken details)
  {
    // Missing text fields become empty strings rather than null; Scale below is the exception and
    // may stay null.
    recipe.Name = (string) details[ResourceStrings.Lookup(48789)] ?? "";
    recipe.CookTime = (string) details[ResourceStrings.Lookup(48504)] ?? "";
    recipe.PrepTime = (string) details[ResourceStrings.Lookup(48494)] ?? "";
    recipe.TotalTime = (string) details[ResourceStrings.Lookup(48484)] ?? "";
    recipe.Difficulty = (string) details[ResourceStrings.Lookup(48217)] ?? "";
    recipe.Servings = (string) details[ResourceStrings.Lookup(48204)] ?? "";
    recipe.Description = (string) details[ResourceStrings.Lookup(48197)] ?? "";
    recipe.Ingredients = (string) details[ResourceStrings.Lookup(48249)] ?? "";
    recipe.Directions = (string) details[ResourceStrings.Lookup(48237)] ?? "";
    recipe.Notes = (string) details[ResourceStrings.Lookup(48224)] ?? "";
    recipe.NutritionalInfo = (string) details[ResourceStrings.Lookup(48154)] ?? "";
    recipe.Source = (string) details[ResourceStrings.Lookup(48139)] ?? "";
    recipe.SourceUrl = (string) details[ResourceStrings.Lookup(48130)] ?? "";
    recipe.Rating = ((long?) details[ResourceStrings.Lookup(48185)]).GetValueOrDefault();
    recipe.InTrash = ((bool?) details[ResourceStrings.Lookup(48176)]).GetValueOrDefault();
    recipe.IsPinned = ((bool?) details[ResourceStrings.Lookup(48169)]).GetValueOrDefault();
    recipe.OnFavorites = ((bool?) details[ResourceStrings.Lookup(48351)]).GetValueOrDefault();
    recipe.Scale = (string) details[ResourceStrings.Lookup(47612)];
    string created = (string) details[ResourceStrings.Lookup(47600)];
    // A missing created value falls back to the current time truncated to whole seconds.
    recipe.Created = created != null ? DateHelper.ParseDate(created) : new DateTime?(DateTimeExtensions.TruncateToSecond(DateTime.Now));
    // ApplyJson runs after the explicit fields, so any field it also sets overrides the values
    // above.
    recipe.ApplyJson(details);
    recipe.PhotoLarge = (string) details[ResourceStrings.Lookup(46618)];
    recipe.ImageUrl = (string) details[ResourceStrings.Lookup(46640)];
    string photo = (string) details[ResourceStrings.Lookup(46491)];
    string photoUrl = (string) details[ResourceStrings.Lookup(46019)];
    // A photo counts as present only when both the photo value and its URL are given; otherwise
    // every photo field is cleared in the else branch.
    if (photo != null && photoUrl != null)
    {
      recipe.PhotoIsUploaded = true;
      string photoHash = (string) details[ResourceStrings.Lookup(45985)];
      // Downloads when the hashes differ, compared case-insensitively, or when no download has
      // succeeded yet. A null remote hash counts as different only if a local hash exists. For
      // example, remote "AB12" against local "ab12" with PhotoIsDownloaded true skips the
      // download.
      if ((photoHash == null ? recipe.PhotoHash != null : !StringExtensions.EqualsIgnoreCase(photoHash, recipe.PhotoHash)) || !recipe.PhotoIsDownloaded)
      {
        recipe.Photo = photo;
        recipe.PhotoHash = photoHash;
        try
        {
          // Blocks on the async download with .Result, so the step waits for the bytes. The run's
          // token lets Cancel abort a download in progress.
          byte[] result = ImageService.Instance.DownloadBytesAsync(photoUrl, new CancellationToken?(this.cancellationSource.Token)).Result;
          ImageService.Instance.SaveSourceBytes(result, recipe);
          recipe.PhotoIsDownloaded = true;
          // Without a remote hash, the SHA-256 hex of the downloaded bytes becomes the stored
          // hash, so the next comparison has a value to work with.
          if (photoHash == null)
            recipe.PhotoHash = ImageService.Instance.ComputeSha256Hex(result);
        }
        catch (Exception ex)
        {
          // A failed download is logged and leaves PhotoIsDownloaded false, so the next refresh of
          // this recipe tries again; the sync itself continues.
          TraceLog.LogError(ResourceStrings.Lookup(45812) + photoUrl + ResourceStrings.Lookup(50825) + ex.Message);
          recipe.PhotoIsDownloaded = false;
        }
      }
    }
    else
    {
      recipe.Photo = null;
      recipe.PhotoLarge = null;
      recipe.ImageUrl = null;
      recipe.PhotoHash = null;
      recipe.PhotoIsDownloaded = false;
      recipe.PhotoIsUploaded = false;
    }
    // Category uids are compared as sets. SetRecipeValue is called for each uid that is only local
    // and SetRecipeField for each that is only remote. For example, local {a, b} and remote {b, c}
    // calls SetRecipeValue(a) and SetRecipeField(c).
    HashSet<string> currentCategories = new HashSet<string>(Stores.MealGroupService.GetRecipeCategories(recipe));
    HashSet<string> remoteCategories = new HashSet<string>(details[ResourceStrings.Lookup(50504)].ToObject<List<string>>());
    if (currentCategories != remoteCategories)
    {
      foreach (string categoryUid in currentCategories.Except(remoteCategories))
        Stores.MealGroupService.SetRecipeValue(recipe, categoryUid);
      foreach (string categoryUid in remoteCategories.Except(currentCategories))
        Stores.MealGroupService.SetRecipeField(recipe, categoryUid);
    }
    // A null remote cookbook clears the local one. A different uid is looked up in
    // Stores.Cookbooks, and an unknown uid is reported once and stored as NullIfLocalOwner(null).
    string cookbookUid = (string) details[ResourceStrings.Lookup(50550)];
    if (cookbookUid != null)
    {
      if (recipe.CookbookUid != cookbookUid)
      {
        Cookbook cookbook = Stores.Cookbooks.FindByName(cookbookUid);
        if (cookbook == null)
          this.ReportMissingReference(cookbookUid, ResourceStrings.Lookup(50459), recipe.Uid);
        recipe.CookbookUid = Cookbook.NullIfLocalOwner(cookbook?.Uid);
      }
    }
    else if (recipe.CookbookUid != null)
      recipe.CookbookUid = null;
    // Settings overrides are applied only when details is a JObject holding the overrides key.
    if (details is JObject jobject && jobject.TryGetValue(ResourceStrings.Lookup(50439), out JToken overrides))
      Stores.Settings.UpdateSettingFromToken(recipe.Uid, overrides);
    recipe.IsSynced = true;
    // Written after every other field, so the stored hash reflects the details just applied.
    recipe.SyncHash = (string) details[ResourceStrings.Lookup(50493)];
  }

  private void SyncMealTypes()
  {
    // Meal types use Stores.Devices; MergeMealPlanEntry and MergeShoppingItem look meal types up
    // there.
    this.SyncEntities<ApiResponse>(ResourceStrings.Lookup(50006), Stores.Devices, () => ApiClient.Instance.GetPantryItems(), items => ApiClient.Instance.UploadPantryItems(items), this.MergeMealType);
  }

  private void SyncMealPlanEntries()
  {
    // MergeMealPlanEntryFields runs first and sets OriginalType, which the reference merge
    // MergeMealPlanEntry then uses as its fallback slot.
    this.SyncEntities<MealPlanEntry>(ResourceStrings.Lookup(49994), Stores.Sessions, () => ApiClient.Instance.GetMeals(), items => ApiClient.Instance.UploadBookmarks(items), this.MergeMealPlanEntryFields, SyncEngine.MergeMealPlanEntry);
  }

  private void SyncMenus()
  {
    this.SyncEntities<MealPlan>(ResourceStrings.Lookup(49988), Stores.Reminders, () => ApiClient.Instance.GetBookmarks(), items => ApiClient.Instance.UploadDiaryEntries(items), this.MergeMenu);
  }

  private void SyncMenuItems()
  {
    // MergeShoppingItem checks recipes, meal types and menus, all synced by earlier steps.
    this.SyncEntities<MealPlanEntry2>(ResourceStrings.Lookup(50046), Stores.Images, () => ApiClient.Instance.GetPhotos(), items => ApiClient.Instance.UploadTags(items), this.MergeMenuItem, SyncEngine.MergeShoppingItem);
  }

  private void SyncPantryLocations()
  {
    this.SyncEntities<Aisle2>(ResourceStrings.Lookup(50031), Stores.Subscriptions, () => ApiClient.Instance.GetDiaryEntries(), items => ApiClient.Instance.UploadTemplates(items), this.MergePantryLocation);
  }

  private void SyncPantryItems()
  {
    // MergePantryItemFields updates AisleName before MergePantryItem uses it as the aisle lookup
    // key.
    this.SyncEntities<PantryItem>(ResourceStrings.Lookup(49942), Stores.ItemLists, () => ApiClient.Instance.GetReminders(), items => ApiClient.Instance.UploadReminders(items), this.MergePantryItemFields, SyncEngine.MergePantryItem);
  }

  private void SyncPhotos()
  {
    // Push is null because an upload action is supplied; SyncEntities calls UploadPendingPhotos
    // instead of the batch upload branch.
    this.SyncEntities<RecipePhoto>(ResourceStrings.Lookup(49937), Stores.PhotoMapper, () => ApiClient.Instance.GetTemplates(), null, this.MergePhoto, SyncEngine.MergePhotoRecipe, null, new Action(this.UploadPendingPhotos));
  }

  /// <summary>
  /// Uploads pending photos one by one, unlike the batch push in SyncEntities. Skippable API errors
  /// are collected so that the remaining photos are still tried.
  /// </summary>
  internal void UploadPhotoChanges(string section = "photos")
  {
    List<RecipePhoto> pending = Stores.PhotoMapper.ListAll(true);
    // With nothing pending, no revision changes and changesUploaded stays false.
    if (pending.Count == 0)
      return;
    using (ProfileScope ofSubSync = Profiler.Begin2(ResourceStrings.Lookup(49928), section))
    {
      // Holds only the first skippable error; later ones are logged but not rethrown.
      Exception exception = null;
      foreach (RecipePhoto photo in pending)
      {
        if (this.cancelled)
          return;
        bool uploaded;
        try
        {
          using (ProfileScope ofPhotoUpload = Profiler.Begin2(ResourceStrings.Lookup(49980), section))
            uploaded = this.photoUploader(photo, !photo.IsUploaded);
        }
        catch (Exception ex) when (SyncEngine.IsSkippablePhotoError(ex))
        {
          // The photo is skipped without changing its status or the revision, so it stays pending
          // for the next run.
          TraceLog.LogError(ResourceStrings.Lookup(49965) + photo.Uid + ResourceStrings.Lookup(50142) + photo.RecipeUid + ResourceStrings.Lookup(49384) + RecipeImporter.UnwrapException(ex).Message);
          if (exception == null)
            exception = ex;
          continue;
        }
        // Either of these two statuses settles the photo: an error is logged if it was never
        // uploaded and this call returned false, then the status is switched and the photo is
        // marked synced.
        if (photo.Status == ResourceStrings.Lookup(49324) || photo.Status == ResourceStrings.Lookup(53772))
        {
          if (!photo.IsUploaded && !uploaded)
            TraceLog.LogError(ResourceStrings.Lookup(59587) + photo.Uid + ResourceStrings.Lookup(50142) + photo.RecipeUid + ResourceStrings.Lookup(62710));
          photo.Status = ResourceStrings.Lookup(62633);
          photo.IsSynced = true;
          if (uploaded)
            photo.IsUploaded = true;
          // A Custom notification goes out only when FindWithFlag returns true for this photo and
          // upload result.
          if (Stores.PhotoMapper.FindWithFlag(photo, uploaded))
            MessageBus.Instance.Publish(new ItemAssignment(photo, ListKind.Custom, true), typeof(RecipePhoto));
        }
        else if (photo.Status == ResourceStrings.Lookup(62300))
        {
          photo.DeleteEntityFromSync();
          MessageBus.Instance.Publish(new ItemAssignment(photo, ListKind.Pantry, true), typeof(RecipePhoto));
        }
        // One revision step per photo that got past the upload call, including photos whose status
        // matched neither branch.
        this.IncrementRevision(section, 1L);
        this.changesUploaded = true;
      }
      // Rethrown after the loop with its original stack trace, so RunSync records the failure
      // after every other photo has been tried. A cancel return inside the loop skips the rethrow.
      if (exception != null)
        ExceptionDispatchInfo.Capture(exception).Throw();
    }
  }

  /// <summary>
  /// Skippable means an ApiErrorException, after unwrapping, whose code is not InvalidToken,
  /// BadRequest or InvalidInput. Those three codes and every non-API exception propagate at once;
  /// InvalidToken then reaches RunSync's token handler.
  /// </summary>
  private static bool IsSkippablePhotoError(Exception ex)
  {
    ApiErrorException apiError = RecipeImporter.UnwrapException(ex) as ApiErrorException;
    return apiError != null && apiError.ErrorCode != ApiErrorException.InvalidTokenCode && apiError.ErrorCode != ApiErrorException.BadRequestCode && apiError.ErrorCode != ApiErrorException.InvalidInputCode;
  }

  /// <summary>
  /// Field merge for photos. Each TryUpdate sets changed when a value differs, and SyncEntities
  /// saves the photo only if the result is true.
  /// </summary>
  internal bool MergePhoto(RecipePhoto photo, JToken json)
  {
    bool changed = false;
    string name;
    if (this.TryUpdate<string>(photo.Name, (string) json[ResourceStrings.Lookup(62429)] ?? "", ref changed, out name))
      photo.Name = name;
    long order;
    if (this.TryUpdate<long>(photo.OrderFlag, ((long?) json[ResourceStrings.Lookup(7787)]).GetValueOrDefault(), ref changed, out order))
      photo.OrderFlag = order;
    string fileName;
    // A missing file name defaults to the photo's uid with a looked-up suffix appended.
    if (this.TryUpdate<string>(photo.FileName, (string) json[ResourceStrings.Lookup(5341)] ?? photo.Uid + ResourceStrings.Lookup(5330), ref changed, out fileName))
      photo.FileName = fileName;
    string recipeUid;
    if (this.TryUpdate<string>(photo.RecipeUid, (string) json[ResourceStrings.Lookup(5325)], ref changed, out recipeUid))
      photo.RecipeUid = recipeUid;
    string photoHash;
    if (this.TryUpdate<string>(photo.PhotoHash, (string) json[ResourceStrings.Lookup(5312)] ?? "", ref changed, out photoHash))
    {
      // A new hash invalidates a completed download only when the old hash was non-empty and
      // differs case-insensitively; the download error state is cleared with it.
      if (photo.IsDownloaded && !string.IsNullOrEmpty(photo.PhotoHash) && !StringExtensions.EqualsIgnoreCase(photoHash, photo.PhotoHash))
      {
        photo.IsDownloaded = false;
        photo.IsDownloadErrored = false;
        photo.DownloadError = null;
      }
      photo.PhotoHash = photoHash;
    }
    bool isUploaded;
    // Any photo present remotely is marked uploaded, so UploadPhotoChanges does not request its
    // file again.
    if (this.TryUpdate<bool>(photo.IsUploaded, true, ref changed, out isUploaded))
      photo.IsUploaded = isUploaded;
    return changed;
  }

  /// <summary>
  /// Generic sync for one section, in two phases. The download phase merges remote items into local
  /// entities through merge, then mergeReferences per item, then mergeAfterAll after all items, and
  /// removes missing entities. The upload phase calls upload if given, otherwise pushes every
  /// pending item in one batch.
  /// </summary>
  private void SyncEntities<T>(
    string section,
    EntityRepository<T> repository,
    Func<JArray> fetch,
    Action<IEnumerable<T>> push,
    Func<T, JToken, bool> merge,
    Func<T, JToken, bool> mergeReferences = null,
    Func<T, JToken, bool> mergeAfterAll = null,
    Action upload = null)
    where T : SyncableEntity, new()
  {
    if (this.cancelled)
      return;
    // If the revisions match, the download phase is skipped but the upload phase below still runs.
    if (!this.IsUpToDate(section))
    {
      using (ProfileScope ofSyncEntity = Profiler.Begin2(ResourceStrings.Lookup(5285), section))
      {
        JArray remoteItems = SyncEngine.Measure<JArray>(ResourceStrings.Lookup(4953), section, fetch);
        // ListAll(false) loads every local entity, not only pending ones, so remote items can be
        // matched against all of them by uid.
        List<T> localItems = repository.ListAll(false);
        Dictionary<string, T> itemsByUid = new Dictionary<string, T>(localItems.Count);
        foreach (T localItem in localItems)
          itemsByUid[localItem.Uid] = localItem;
        HashSet<string> remoteUids = new HashSet<string>();
        foreach (JToken remoteItem in remoteItems)
        {
          if (this.cancelled)
            return;
          string uid = (string) remoteItem[ResourceStrings.Lookup(4935)];
          remoteUids.Add(uid);
          T entity = DictionaryExtensions.GetValueOrNull<string, T>(itemsByUid, uid);
          // An unknown uid creates an entity with the initial status and IsSynced set. It is added
          // to both collections so that mergeAfterAll and the removal pass can find it.
          if ((object) entity == null)
          {
            entity = new T();
            entity.Uid = uid;
            entity.Status = ResourceStrings.Lookup(4931);
            entity.IsSynced = true;
            localItems.Add(entity);
            itemsByUid[uid] = entity;
          }
          // Only entities with the initial status or the second looked-up status are merged;
          // entities in any other status keep their local values.
          if (entity.Status == ResourceStrings.Lookup(4931) || entity.Status == ResourceStrings.Lookup(4981))
          {
            // Kind is taken before merging, from whether the entity already has a stored Id: a
            // positive Id gives Updated, otherwise Added.
            ListKind kind = entity.Id > 0L ? ListKind.Updated : ListKind.Added;
            bool fieldsChanged = merge(entity, remoteItem);
            bool referencesChanged = mergeReferences != null ? mergeReferences(entity, remoteItem) : false;
            // The non-short-circuit | makes mergeReferences run even when merge already reported a
            // change, and the entity is saved once if either changed.
            if (fieldsChanged | referencesChanged)
            {
              repository.Save(entity);
              MessageBus.Instance.Publish(new ItemAssignment(entity, kind, true), typeof(T));
            }
          }
        }
        // Every remote uid was added to itemsByUid in the first loop, so the indexer below finds
        // each one. Entities skipped there for their status are still passed to mergeAfterAll.
        if (mergeAfterAll != null)
        {
          foreach (JToken remoteItem in remoteItems)
          {
            string uid = (string) remoteItem[ResourceStrings.Lookup(4935)];
            T entity = itemsByUid[uid];
            if (mergeAfterAll(entity, remoteItem))
            {
              repository.Save(entity);
              MessageBus.Instance.Publish(new ItemAssignment(entity, ListKind.Custom, true), typeof(T));
            }
          }
        }
        // Removes local entities with this status that are absent remotely. Entities created in
        // this run came from the remote list, so they are never removed here.
        HashSet<string> removedUids = new HashSet<string>(localItems.Where(item => item.Status == ResourceStrings.Lookup(33668)).Select(item => item.Uid));
        removedUids.ExceptWith(remoteUids);
        foreach (string removedUid in removedUids)
        {
          T removed = itemsByUid[removedUid];
          removed.DeleteEntityFromSync();
          MessageBus.Instance.Publish(new ItemAssignment(removed, ListKind.Pantry, true), typeof(T));
        }
        // The remote revision is stored only if the download phase finished; a cancel return
        // earlier leaves it unchanged.
        this.StoreRemoteRevision(section);
      }
    }
    if (this.cancelled)
      return;
    if (upload != null)
    {
      upload();
    }
    else
    {
      // ListAll(true) returns only pending entities; with none, nothing is pushed and the revision
      // is left unchanged.
      List<T> pending = repository.ListAll(true);
      if (pending.Count <= 0)
        return;
      using (ProfileScope ofSubSync = Profiler.Begin2(ResourceStrings.Lookup(10381), section))
      {
        using (ProfileScope ofSendingEntity = Profiler.Begin2(ResourceStrings.Lookup(10426), section))
          push(pending);
        foreach (T entity in pending)
        {
          // After the push, entities with either status go back to the initial status and are
          // marked synced; a Custom notification is sent only if the repository still contains
          // them.
          if (entity.Status == ResourceStrings.Lookup(10411) || entity.Status == ResourceStrings.Lookup(4981))
          {
            entity.Status = ResourceStrings.Lookup(4931);
            entity.IsSynced = true;
            if (repository.Exists(entity))
              MessageBus.Instance.Publish(new ItemAssignment(entity, ListKind.Custom, true), typeof(T));
          }
          else if (entity.Status == ResourceStrings.Lookup(10400))
          {
            entity.DeleteEntityFromSync();
            MessageBus.Instance.Publish(new ItemAssignment(entity, ListKind.Pantry, true), typeof(T));
          }
        }
        // Advances the local revision by the number of entities pushed. For example, a stored
        // remote revision of 13 and 3 pending items gives 16.
        this.IncrementRevision(section, (long) pending.Count);
        this.changesUploaded = true;
      }
    }
  }

  /// <summary>
  /// A section is current only when a local record exists, the remote map has a value for the
  /// section and the mode is Severity.Error. Then the two revisions must be equal: local 12 against
  /// remote 12 skips the section, and against 13 it syncs.
  /// </summary>
  private bool IsUpToDate(string section)
  {
    bool upToDate = false;
    NameRevision revision = DictionaryExtensions.GetValueOrNull<string, NameRevision>(this.revisions, section);
    long? remoteRevision = (long?) this.remoteRevisions[section];
    if (revision != null && remoteRevision.HasValue && this.mode == Severity.Error)
      upToDate = revision.Revision == remoteRevision.Value;
    return upToDate;
  }

  /// <summary>
  /// Makes the local record for a section match the remote revision and saves it only when
  /// something changed.
  /// </summary>
  private void StoreRemoteRevision(string section)
  {
    bool created = false;
    NameRevision revision = DictionaryExtensions.GetValueOrNull<string, NameRevision>(this.revisions, section);
    if (revision == null)
    {
      revision = new NameRevision() { Name = section };
      this.revisions[section] = revision;
      created = true;
    }
    long? remoteRevision = (long?) this.remoteRevisions[section];
    // With no remote value the method returns before saving, so a record created just above exists
    // only in memory for the rest of the run.
    if (!remoteRevision.HasValue)
      return;
    // An existing record that already matches is not saved again; a new record is always saved
    // once a remote value exists.
    if (!created && revision.Revision == remoteRevision.Value)
      return;
    revision.Revision = remoteRevision.Value;
    Stores.Groups.SaveGroup(revision);
  }

  private void IncrementRevision(string section, long count)
  {
    // The map is null outside a run because RunSync clears it in finally, so standalone uploads
    // reload it here.
    if (this.revisions == null)
      this.revisions = Stores.Groups.GetGroupMap();
    NameRevision revision = DictionaryExtensions.GetValueOrNull<string, NameRevision>(this.revisions, section);
    if (revision == null)
    {
      revision = new NameRevision() { Name = section };
      this.revisions[section] = revision;
    }
    // A new record starts at the default revision before the count is added, and it is saved after
    // every increment.
    revision.Revision += count;
    Stores.Groups.SaveGroup(revision);
  }

  /// <summary>
  /// Compares one local and one remote value. It always returns the remote value in value, returns
  /// true when they differ, and then also sets changed. For example, current "Soup" and remote ""
  /// returns true, while null and null returns false.
  /// </summary>
  private bool TryUpdate<T>(T current, T remote, ref bool changed, out T value) where T : IEquatable<T>
  {
    value = remote;
    if ((object) current == null && (object) remote == null)
      return false;
    if ((object) current == null && (object) remote != null)
    {
      changed = true;
      return true;
    }
    if ((object) current != null && (object) remote == null)
    {
      changed = true;
      return true;
    }
    // When both are non-null, equality is decided by the type's IEquatable implementation, so
    // strings compare ordinally and case-sensitively.
    if (current.Equals(remote))
      return false;
    changed = true;
    return true;
  }

  /// <summary>
  /// Nullable-struct version with the same contract: a value against null counts as a change, and
  /// null against null does not.
  /// </summary>
  private bool TryUpdate<T>(T? current, T? remote, ref bool changed, out T? value) where T : struct, IEquatable<T>
  {
    value = remote;
    if (!current.HasValue && !remote.HasValue)
      return false;
    if (!current.HasValue && remote.HasValue)
    {
      changed = true;
      return true;
    }
    if (current.HasValue && !remote.HasValue)
    {
      changed = true;
      return true;
    }
    // The remote value is boxed to a plain T or to null, and Nullable.Equals compares the
    // underlying values. For example, 5 and 5 returns false.
    if (current.Equals((object) remote))
      return false;
    changed = true;
    return true;
  }

  /// <summary>
  /// Field merge for grocery items. Quantity, ingredient and instruction come from their own keys
  /// when present; otherwise they are parsed from the name text.
  /// </summary>
  private bool MergeIngredientFields(RecipeItem item, JToken json, MethodBodyRewriter parser)
  {
    bool changed = false;
    string name;
    if (this.TryUpdate<string>(item.Name, (string) json[ResourceStrings.Lookup(33723)] ?? "", ref changed, out name))
      item.Name = name;
    long order;
    if (this.TryUpdate<long>(item.OrderFlag, ((long?) json[ResourceStrings.Lookup(38923)]).GetValueOrDefault(), ref changed, out order))
      item.OrderFlag = order;
    string aisleName;
    if (this.TryUpdate<string>(item.AisleName, (string) json[ResourceStrings.Lookup(38955)], ref changed, out aisleName))
      item.AisleName = aisleName;
    bool purchased;
    if (this.TryUpdate<bool>(item.Purchased, ((bool?) json[ResourceStrings.Lookup(38949)]).GetValueOrDefault(), ref changed, out purchased))
      item.Purchased = purchased;
    string recipeName;
    if (this.TryUpdate<string>(item.RecipeName, (string) json[ResourceStrings.Lookup(39131)], ref changed, out recipeName))
      item.RecipeName = recipeName;
    bool separate;
    if (this.TryUpdate<bool>(item.Separate, ((bool?) json[ResourceStrings.Lookup(39115)]).GetValueOrDefault(), ref changed, out separate))
      item.Separate = separate;
    // When neither the quantity key nor the instruction key is present, the name is parsed and all
    // three fields are overwritten. changed is set to true without comparing, so such items are
    // saved on every refresh.
    if ((string) json[ResourceStrings.Lookup(39104)] == null && (string) json[ResourceStrings.Lookup(39161)] == null)
    {
      string text = (string) json[ResourceStrings.Lookup(33723)] ?? "";
      IngredientEntry2 parsed = parser.RewriteMethodBody(text, true);
      item.Quantity = parsed.Quantity;
      item.Ingredient = parsed.FullText;
      item.Instruction = parsed.Instruction;
      changed = true;
    }
    else
    {
      string quantity;
      if (this.TryUpdate<string>(item.Quantity, (string) json[ResourceStrings.Lookup(39104)] ?? "", ref changed, out quantity))
        item.Quantity = quantity;
      string ingredient;
      if (this.TryUpdate<string>(item.Ingredient, (string) json[ResourceStrings.Lookup(39147)] ?? "", ref changed, out ingredient))
        item.Ingredient = ingredient;
      string instruction;
      if (this.TryUpdate<string>(item.Instruction, (string) json[ResourceStrings.Lookup(39161)] ?? "", ref changed, out instruction))
        item.Instruction = instruction;
    }
    return changed;
  }

  /// <summary>
  /// Resolves an item's aisle and list references. Each returns a value from the stores or from a
  /// default that GroceryService creates when missing, so neither stays null.
  /// </summary>
  private static bool MergeRecipeIngredient(RecipeItem item, JToken json)
  {
    bool changed = false;
    string aisleUid = (string) json[ResourceStrings.Lookup(33678)];
    Aisle aisle = Stores.Identities.FindByName(aisleUid);
    // A remote aisle uid that is not stored falls back to the default aisle and changes the item's
    // Status.
    if (!string.IsNullOrEmpty(aisleUid) && aisle == null)
    {
      aisle = GroceryService.Instance.GetOrCreateDefaultAisle();
      item.Status = ResourceStrings.Lookup(39015);
      changed = true;
    }
    // With no remote aisle uid, the item's current AisleName is used as the lookup key before
    // falling back to the default.
    if (aisle == null)
      aisle = Stores.Identities.FindByKey(item.AisleName);
    if (aisle == null)
      aisle = GroceryService.Instance.GetOrCreateDefaultAisle();
    if (item.AisleUid != aisle.Uid)
    {
      item.AisleUid = aisle.Uid;
      item.AisleName = aisle.Name;
      changed = true;
    }
    string listUid = (string) json[ResourceStrings.Lookup(38934)];
    // An unknown list uid is dropped and the Status changed, and the default list is used instead.
    // An empty or missing list uid also gets the default list.
    if (!string.IsNullOrEmpty(listUid) && !Stores.Categories.HasRecord(listUid))
    {
      listUid = null;
      item.Status = ResourceStrings.Lookup(39096);
      changed = true;
    }
    if (listUid == null)
      listUid = GroceryService.Instance.GetOrCreateDefaultList().Uid;
    if (item.ListUid != listUid)
    {
      item.ListUid = listUid;
      changed = true;
    }
    return changed;
  }

  /// <summary>
  /// Clears an aisle tag's aisle reference when the remote uid is not stored, changing its Status.
  /// Unlike grocery items, it falls back to no aisle rather than a default.
  /// </summary>
  private static bool MergeStore(AisleTag tag, JToken json)
  {
    bool changed = false;
    string aisleUid = (string) json[ResourceStrings.Lookup(38781)];
    if (!string.IsNullOrEmpty(aisleUid) && !Stores.Identities.HasRecord(aisleUid))
    {
      aisleUid = null;
      tag.Status = ResourceStrings.Lookup(47659);
      changed = true;
    }
    if (tag.AisleUid != aisleUid)
    {
      tag.AisleUid = aisleUid;
      changed = true;
    }
    return changed;
  }

  /// <summary>
  /// Runs as mergeAfterAll, so every category in the batch is already stored. A parent that is
  /// missing or has the looked-up status is dropped, and the category's own Status is changed.
  /// </summary>
  private static bool MergeCategory(RecipeCategory category, JToken json)
  {
    bool changed = false;
    string parentUid = (string) json[ResourceStrings.Lookup(52451)];
    RecipeCategory parent = Stores.RecipeCategories.FindByName(parentUid);
    if (!string.IsNullOrEmpty(parentUid))
    {
      if (parent == null || parent.Status == ResourceStrings.Lookup(56342))
      {
        parentUid = null;
        category.Status = ResourceStrings.Lookup(56325);
        changed = true;
      }
    }
    if (category.ParentUid != parentUid)
    {
      category.ParentUid = parentUid;
      changed = true;
    }
    // Saves and notifies for itself, and also sends a Custom notification for the parent whenever
    // one was found, even if that parent was just rejected.
    if (changed)
    {
      Stores.RecipeCategories.Save(category);
      MessageBus.Instance.Publish(new ItemAssignment(category, ListKind.Custom, true), typeof(RecipeCategory));
      if (parent != null)
        MessageBus.Instance.Publish(new ItemAssignment(parent, ListKind.Custom, true), typeof(RecipeCategory));
    }
    // Returns false because the save has already happened here, so SyncEntities does not save or
    // publish this category a second time.
    return false;
  }

  /// <summary>
  /// Resolves a meal plan entry's recipe and meal type. A missing reference changes Status, and the
  /// meal type always ends up non-null through the fallbacks.
  /// </summary>
  private static bool MergeMealPlanEntry(MealPlanEntry entry, JToken json)
  {
    bool changed = false;
    string recipeUid = (string) json[ResourceStrings.Lookup(56357)];
    if (!string.IsNullOrEmpty(recipeUid) && !Stores.MealGroupService.HasRecord(recipeUid))
    {
      recipeUid = null;
      entry.Status = ResourceStrings.Lookup(54864);
      changed = true;
    }
    if (entry.RecipeUid != recipeUid)
    {
      entry.RecipeUid = recipeUid;
      changed = true;
    }
    string typeUid = (string) json[ResourceStrings.Lookup(65497)];
    ApiResponse mealType = Stores.Devices.FindByName(typeUid);
    // An unknown meal type uid changes Status but leaves mealType null, so the slot fallbacks
    // below decide the type.
    if (!string.IsNullOrEmpty(typeUid) && mealType == null)
    {
      entry.Status = ResourceStrings.Lookup(54864);
      changed = true;
    }
    // Falls back first to the category for the entry's OriginalType slot, then to Anytime.
    // OriginalType was set just before by MergeMealPlanEntryFields.
    if (mealType == null)
    {
      ApiResponse.SlotTime slot = (ApiResponse.SlotTime) entry.OriginalType;
      mealType = CategoryRegistry.Instance.GetOrCreateCategory(slot);
    }
    if (mealType == null)
      mealType = CategoryRegistry.Instance.GetOrCreateCategory(ApiResponse.SlotTime.Anytime);
    if (entry.TypeUid != mealType.Uid)
    {
      entry.TypeUid = mealType.Uid;
      // OriginalType is rewritten from the chosen meal type's order, so it stays consistent with
      // TypeUid.
      entry.OriginalType = CategoryRegistry.Instance.GetOrder(mealType);
      changed = true;
    }
    return changed;
  }

  /// <summary>
  /// Checks recipe, meal type and menu uids against their stores. Each unknown uid is replaced by
  /// null with a Status change, and no defaults are substituted.
  /// </summary>
  private static bool MergeShoppingItem(MealPlanEntry2 item, JToken json)
  {
    bool changed = false;
    string recipeUid = (string) json[ResourceStrings.Lookup(64629)];
    if (!string.IsNullOrEmpty(recipeUid) && !Stores.MealGroupService.HasRecord(recipeUid))
    {
      recipeUid = null;
      item.Status = ResourceStrings.Lookup(64189);
      changed = true;
    }
    if (item.RecipeUid != recipeUid)
    {
      item.RecipeUid = recipeUid;
      changed = true;
    }
    string typeUid = (string) json[ResourceStrings.Lookup(64178)];
    if (!string.IsNullOrEmpty(typeUid) && !Stores.Devices.HasRecord(typeUid))
    {
      typeUid = null;
      item.Status = ResourceStrings.Lookup(64189);
      changed = true;
    }
    if (item.TypeUid != typeUid)
    {
      item.TypeUid = typeUid;
      changed = true;
    }
    string menuUid = (string) json[ResourceStrings.Lookup(63816)];
    if (!string.IsNullOrEmpty(menuUid) && !Stores.Reminders.HasRecord(menuUid))
    {
      menuUid = null;
      item.Status = ResourceStrings.Lookup(63863);
      changed = true;
    }
    if (item.MenuUid != menuUid)
    {
      item.MenuUid = menuUid;
      changed = true;
    }
    return changed;
  }

  /// <summary>
  /// Same aisle resolution as MergeRecipeIngredient, plus a pantry location that falls back to the
  /// default location from PantryService.
  /// </summary>
  private static bool MergePantryItem(PantryItem item, JToken json)
  {
    bool changed = false;
    string aisleUid = (string) json[ResourceStrings.Lookup(63762)];
    Aisle aisle = Stores.Identities.FindByName(aisleUid);
    if (!string.IsNullOrEmpty(aisleUid) && aisle == null)
    {
      aisle = GroceryService.Instance.GetOrCreateDefaultAisle();
      item.Status = ResourceStrings.Lookup(63749);
      changed = true;
    }
    if (aisle == null)
      aisle = Stores.Identities.FindByKey(item.AisleName);
    if (aisle == null)
      aisle = GroceryService.Instance.GetOrCreateDefaultAisle();
    if (item.AisleUid != aisle.Uid)
    {
      item.AisleUid = aisle.Uid;
      item.AisleName = aisle.Name;
      changed = true;
    }
    string locationUid = (string) json[ResourceStrings.Lookup(63802)];
    if (!string.IsNullOrEmpty(locationUid) && !Stores.Subscriptions.HasRecord(locationUid))
    {
      locationUid = null;
      item.Status = ResourceStrings.Lookup(63791);
      changed = true;
    }
    if (locationUid == null)
      locationUid = PantryService.Instance.GetOrCreateDefaultLocation().Uid;
    if (item.LocationUid != locationUid)
    {
      item.LocationUid = locationUid;
      changed = true;
    }
    return changed;
  }

  /// <summary>
  /// Drops a photo's recipe link when the recipe is not stored, changing Status. This overrides the
  /// RecipeUid that MergePhoto has just set.
  /// </summary>
  private static bool MergePhotoRecipe(RecipePhoto photo, JToken json)
  {
    bool changed = false;
    string recipeUid = (string) json[ResourceStrings.Lookup(63962)];
    if (!string.IsNullOrEmpty(recipeUid) && !Stores.MealGroupService.HasRecord(recipeUid))
    {
      recipeUid = null;
      photo.Status = ResourceStrings.Lookup(63945);
      changed = true;
    }
    if (photo.RecipeUid != recipeUid)
    {
      photo.RecipeUid = recipeUid;
      changed = true;
    }
    return changed;
  }

  /// <summary>
  /// Field merge for grocery lists; missing order and default flags become 0 and false.
  /// </summary>
  private bool MergeGroceryList(ItemList list, JToken json)
  {
    bool changed = false;
    string name;
    if (this.TryUpdate<string>(list.Name, (string) json[ResourceStrings.Lookup(9876)] ?? "", ref changed, out name))
      list.Name = name;
    long order;
    if (this.TryUpdate<long>(list.OrderFlag, ((long?) json[ResourceStrings.Lookup(9868)]).GetValueOrDefault(), ref changed, out order))
      list.OrderFlag = order;
    string remindersList;
    // A missing reminders-list value falls back to a looked-up default rather than null.
    if (this.TryUpdate<string>(list.RemindersList, (string) json[ResourceStrings.Lookup(9859)] ?? ResourceStrings.Lookup(9906), ref changed, out remindersList))
      list.RemindersList = remindersList;
    bool isDefault;
    if (this.TryUpdate<bool>(list.IsDefault, ((bool?) json[ResourceStrings.Lookup(9896)]).GetValueOrDefault(), ref changed, out isDefault))
      list.IsDefault = isDefault;
    return changed;
  }

  /// <summary>
  /// Field merge for aisles: name and order only.
  /// </summary>
  private bool MergeAisle(Aisle aisle, JToken json)
  {
    bool changed = false;
    string name;
    if (this.TryUpdate<string>(aisle.Name, (string) json[ResourceStrings.Lookup(13549)] ?? "", ref changed, out name))
      aisle.Name = name;
    long order;
    if (this.TryUpdate<long>(aisle.OrderFlag, ((long?) json[ResourceStrings.Lookup(13540)]).GetValueOrDefault(), ref changed, out order))
      aisle.OrderFlag = order;
    return changed;
  }

  /// <summary>
  /// Field merge for aisle tags: only the name; the aisle link is handled by MergeStore.
  /// </summary>
  private bool MergeAisleTag(AisleTag tag, JToken json)
  {
    bool changed = false;
    string name;
    if (this.TryUpdate<string>(tag.Name, (string) json[ResourceStrings.Lookup(13458)] ?? "", ref changed, out name))
      tag.Name = name;
    return changed;
  }

  /// <summary>
  /// Field merge for bookmarks; a missing title or URL becomes an empty string.
  /// </summary>
  private bool MergeBookmark(Bookmark bookmark, JToken json)
  {
    bool changed = false;
    string title;
    if (this.TryUpdate<string>(bookmark.Title, (string) json[ResourceStrings.Lookup(19105)] ?? "", ref changed, out title))
      bookmark.Title = title;
    string url;
    if (this.TryUpdate<string>(bookmark.Url, (string) json[ResourceStrings.Lookup(17776)] ?? "", ref changed, out url))
      bookmark.Url = url;
    long order;
    if (this.TryUpdate<long>(bookmark.OrderFlag, ((long?) json[ResourceStrings.Lookup(17772)]).GetValueOrDefault(), ref changed, out order))
      bookmark.OrderFlag = order;
    return changed;
  }

  /// <summary>
  /// Field merge for cookbooks. Shared values may become null, and the owner rule below can change
  /// Status instead of OwnerUid.
  /// </summary>
  private bool MergeCookbook(Cookbook cookbook, JToken json)
  {
    bool changed = false;
    string name;
    if (this.TryUpdate<string>(cookbook.Name, (string) json[ResourceStrings.Lookup(17686)] ?? "", ref changed, out name))
      cookbook.Name = name;
    long order;
    if (this.TryUpdate<long>(cookbook.OrderFlag, ((long?) json[ResourceStrings.Lookup(17819)]).GetValueOrDefault(), ref changed, out order))
      cookbook.OrderFlag = order;
    bool isDefault;
    if (this.TryUpdate<bool>(cookbook.IsDefault, ((bool?) json[ResourceStrings.Lookup(17265)]).GetValueOrDefault(), ref changed, out isDefault))
      cookbook.IsDefault = isDefault;
    string sharedUid;
    if (this.TryUpdate<string>(cookbook.SharedUid, (string) json[ResourceStrings.Lookup(22800)], ref changed, out sharedUid))
      cookbook.SharedUid = sharedUid;
    string sharedName;
    if (this.TryUpdate<string>(cookbook.SharedName, (string) json[ResourceStrings.Lookup(22791)], ref changed, out sharedName))
      cookbook.SharedName = sharedName;
    string ownerUid = (string) json[ResourceStrings.Lookup(22843)];
    DateTime? created;
    // If the remote owner is empty while the local cookbook has one, Status is changed and
    // OwnerUid is kept; otherwise OwnerUid follows the remote value.
    if (string.IsNullOrEmpty(ownerUid) && cookbook.HasOwner)
    {
      cookbook.Status = ResourceStrings.Lookup(22833);
      changed = true;
    }
    else
    {
      string owner;
      if (this.TryUpdate<string>(cookbook.OwnerUid, ownerUid, ref changed, out owner))
        cookbook.OwnerUid = owner;
    }
    // Uses the nullable TryUpdate, so a remote date that parses to no value clears a stored
    // Created.
    if (this.TryUpdate<DateTime>(cookbook.Created, DateHelper.ParseDate((string) json[ResourceStrings.Lookup(22822)]), ref changed, out created))
      cookbook.Created = created;
    return changed;
  }

  /// <summary>
  /// Field merge for saved searches; SortOrder and Rules may become null.
  /// </summary>
  private bool MergeSavedSearch(SavedSearch search, JToken json)
  {
    bool changed = false;
    string name;
    if (this.TryUpdate<string>(search.Name, (string) json[ResourceStrings.Lookup(22994)] ?? "", ref changed, out name))
      search.Name = name;
    long order;
    if (this.TryUpdate<long>(search.OrderFlag, ((long?) json[ResourceStrings.Lookup(22330)]).GetValueOrDefault(), ref changed, out order))
      search.OrderFlag = order;
    long? sortOrder;
    // SortOrder has no default, so a missing key clears it through the nullable TryUpdate.
    if (this.TryUpdate<long>(search.SortOrder, (long?) json[ResourceStrings.Lookup(22321)], ref changed, out sortOrder))
      search.SortOrder = sortOrder;
    string rules;
    if (this.TryUpdate<string>(search.Rules, (string) json[ResourceStrings.Lookup(22308)], ref changed, out rules))
      search.Rules = rules;
    return changed;
  }

  /// <summary>
  /// Field merge for category name and order; the cookbook and parent links are handled by the
  /// other two category merges.
  /// </summary>
  private bool MergeCategoryFields(RecipeCategory category, JToken json)
  {
    bool changed = false;
    string name;
    if (this.TryUpdate<string>(category.Name, (string) json[ResourceStrings.Lookup(22455)] ?? "", ref changed, out name))
      category.Name = name;
    long order;
    if (this.TryUpdate<long>(category.OrderFlag, ((long?) json[ResourceStrings.Lookup(22110)]).GetValueOrDefault(), ref changed, out order))
      category.OrderFlag = order;
    return changed;
  }

  /// <summary>
  /// Cookbook link merge for categories, passed as mergeReferences. It follows the same rules as
  /// the recipe cookbook link in ApplyRecipeDetails but reports whether the link changed.
  /// </summary>
  private bool MergeCategoryCookbook(RecipeCategory category, JToken json)
  {
    bool changed = false;
    string cookbookUid = (string) json[ResourceStrings.Lookup(22101)];
    if (cookbookUid != null)
    {
      if (category.CookbookUid != cookbookUid)
      {
        Cookbook cookbook = Stores.Cookbooks.FindByName(cookbookUid);
        if (cookbook == null)
          this.ReportMissingReference(cookbookUid, ResourceStrings.Lookup(22086), category.Uid);
        category.CookbookUid = Cookbook.NullIfLocalOwner(cookbook?.Uid);
        changed = true;
      }
    }
    else if (category.CookbookUid != null)
    {
      category.CookbookUid = null;
      changed = true;
    }
    return changed;
  }

  /// <summary>
  /// Field merge for meal types; the missing-key defaults differ per field.
  /// </summary>
  private bool MergeMealType(ApiResponse mealType, JToken json)
  {
    bool changed = false;
    string name;
    if (this.TryUpdate<string>(mealType.Name, (string) json[ResourceStrings.Lookup(22143)] ?? "", ref changed, out name))
      mealType.Name = name;
    long order;
    if (this.TryUpdate<long>(mealType.OrderFlag, ((long?) json[ResourceStrings.Lookup(22136)]).GetValueOrDefault(), ref changed, out order))
      mealType.OrderFlag = order;
    string color;
    // A missing color takes a looked-up default. OriginalType below has no default and may become
    // null.
    if (this.TryUpdate<string>(mealType.Color, (string) json[ResourceStrings.Lookup(22034)] ?? ResourceStrings.Lookup(28016), ref changed, out color))
      mealType.Color = color;
    long? originalType;
    if (this.TryUpdate<long>(mealType.OriginalType, (long?) json[ResourceStrings.Lookup(25244)], ref changed, out originalType))
      mealType.OriginalType = originalType;
    bool exportAllDay;
    if (this.TryUpdate<bool>(mealType.ExportAllDay, ((bool?) json[ResourceStrings.Lookup(25230)]).GetValueOrDefault(), ref changed, out exportAllDay))
      mealType.ExportAllDay = exportAllDay;
    long exportTime;
    if (this.TryUpdate<long>(mealType.ExportTime, ((long?) json[ResourceStrings.Lookup(25217)]).GetValueOrDefault(), ref changed, out exportTime))
      mealType.ExportTime = exportTime;
    return changed;
  }

  /// <summary>
  /// Field merge for meal plan entries, run before MergeMealPlanEntry resolves the references.
  /// </summary>
  private bool MergeMealPlanEntryFields(MealPlanEntry entry, JToken json)
  {
    bool changed = false;
    string name;
    if (this.TryUpdate<string>(entry.Name, (string) json[ResourceStrings.Lookup(25060)] ?? "", ref changed, out name))
      entry.Name = name;
    long order;
    if (this.TryUpdate<long>(entry.OrderFlag, ((long?) json[ResourceStrings.Lookup(24976)]).GetValueOrDefault(), ref changed, out order))
      entry.OrderFlag = order;
    long originalType;
    if (this.TryUpdate<long>(entry.OriginalType, ((long?) json[ResourceStrings.Lookup(24967)]).GetValueOrDefault(), ref changed, out originalType))
      entry.OriginalType = originalType;
    // When the date does not parse to a value, today's date is used. The stored Date therefore
    // changes on each day such an entry is refreshed.
    DateTime? parsedDate = DateHelper.ParseDate((string) json[ResourceStrings.Lookup(24960)]);
    DateTime today = parsedDate.HasValue ? parsedDate.GetValueOrDefault() : DateTime.Today;
    DateTime? date;
    if (this.TryUpdate<DateTime>(entry.Date, new DateTime?(today), ref changed, out date))
      entry.Date = date;
    bool isIngredient;
    if (this.TryUpdate<bool>(entry.IsIngredient, ((bool?) json[ResourceStrings.Lookup(25021)]).GetValueOrDefault(), ref changed, out isIngredient))
      entry.IsIngredient = isIngredient;
    string scale;
    if (this.TryUpdate<string>(entry.Scale, (string) json[ResourceStrings.Lookup(25007)], ref changed, out scale))
      entry.Scale = scale;
    return changed;
  }

  /// <summary>
  /// Field merge for menus.
  /// </summary>
  private bool MergeMenu(MealPlan menu, JToken json)
  {
    bool changed = false;
    string name;
    if (this.TryUpdate<string>(menu.Name, (string) json[ResourceStrings.Lookup(24671)] ?? "", ref changed, out name))
      menu.Name = name;
    string notes;
    if (this.TryUpdate<string>(menu.Notes, (string) json[ResourceStrings.Lookup(24601)] ?? "", ref changed, out notes))
      menu.Notes = notes;
    long order;
    if (this.TryUpdate<long>(menu.OrderFlag, ((long?) json[ResourceStrings.Lookup(24633)]).GetValueOrDefault(), ref changed, out order))
      menu.OrderFlag = order;
    long days;
    // A missing day count defaults to 1, not 0.
    if (this.TryUpdate<long>(menu.Days, ((long?) json[ResourceStrings.Lookup(24610)]).GetValueOrDefault(1L), ref changed, out days))
      menu.Days = days;
    return changed;
  }

  /// <summary>
  /// Field merge for menu items; menu, recipe and type links are handled by MergeShoppingItem.
  /// </summary>
  private bool MergeMenuItem(MealPlanEntry2 item, JToken json)
  {
    bool changed = false;
    string name;
    if (this.TryUpdate<string>(item.Name, (string) json[ResourceStrings.Lookup(24799)] ?? "", ref changed, out name))
      item.Name = name;
    long order;
    if (this.TryUpdate<long>(item.OrderFlag, ((long?) json[ResourceStrings.Lookup(99789)]).GetValueOrDefault(), ref changed, out order))
      item.OrderFlag = order;
    long day;
    // A missing day defaults to 1, matching the menu day-count default.
    if (this.TryUpdate<long>(item.Day, ((long?) json[ResourceStrings.Lookup(99776)]).GetValueOrDefault(1L), ref changed, out day))
      item.Day = day;
    bool isIngredient;
    if (this.TryUpdate<bool>(item.IsIngredient, ((bool?) json[ResourceStrings.Lookup(99836)]).GetValueOrDefault(), ref changed, out isIngredient))
      item.IsIngredient = isIngredient;
    string scale;
    if (this.TryUpdate<string>(item.Scale, (string) json[ResourceStrings.Lookup(117106)], ref changed, out scale))
      item.Scale = scale;
    return changed;
  }

  /// <summary>
  /// Field merge for pantry locations: name, order and default flag.
  /// </summary>
  private bool MergePantryLocation(Aisle2 location, JToken json)
  {
    bool changed = false;
    string name;
    if (this.TryUpdate<string>(location.Name, (string) json[ResourceStrings.Lookup(117006)] ?? "", ref changed, out name))
      location.Name = name;
    long order;
    if (this.TryUpdate<long>(location.OrderFlag, ((long?) json[ResourceStrings.Lookup(117213)]).GetValueOrDefault(), ref changed, out order))
      location.OrderFlag = order;
    bool isDefault;
    if (this.TryUpdate<bool>(location.IsDefault, (bool) json[ResourceStrings.Lookup(115388)], ref changed, out isDefault))
      location.IsDefault = isDefault;
    return changed;
  }

  /// <summary>
  /// Field merge for pantry items; aisle and location links are handled afterwards by
  /// MergePantryItem.
  /// </summary>
  private bool MergePantryItemFields(PantryItem item, JToken json)
  {
    bool changed = false;
    string quantity;
    if (this.TryUpdate<string>(item.Quantity, (string) json[ResourceStrings.Lookup(114989)] ?? "", ref changed, out quantity))
      item.Quantity = quantity;
    string ingredient;
    if (this.TryUpdate<string>(item.Ingredient, (string) json[ResourceStrings.Lookup(115126)] ?? "", ref changed, out ingredient))
      item.Ingredient = ingredient;
    string notes;
    if (this.TryUpdate<string>(item.Notes, (string) json[ResourceStrings.Lookup(115117)] ?? "", ref changed, out notes))
      item.Notes = notes;
    string aisleName;
    if (this.TryUpdate<string>(item.AisleName, (string) json[ResourceStrings.Lookup(115111)], ref changed, out aisleName))
      item.AisleName = aisleName;
    DateTime? expirationDate;
    if (this.TryUpdate<DateTime>(item.ExpirationDate, DateHelper.ParseDate((string) json[ResourceStrings.Lookup(115105)]), ref changed, out expirationDate))
      item.ExpirationDate = expirationDate;
    DateTime? purchaseDate;
    if (this.TryUpdate<DateTime>(item.PurchaseDate, DateHelper.ParseDate((string) json[ResourceStrings.Lookup(114769)]), ref changed, out purchaseDate))
      item.PurchaseDate = purchaseDate;
    bool? remoteHasExpiration = (bool?) json[ResourceStrings.Lookup(114755)];
    bool hasExpiration;
    // Without a remote flag, HasExpiration follows whether ExpirationDate has a value. It reads
    // the date merged just above, so a remote item with only an expiration date gets true.
    if (this.TryUpdate<bool>(item.HasExpiration, remoteHasExpiration.HasValue ? remoteHasExpiration.GetValueOrDefault() : item.ExpirationDate.HasValue, ref changed, out hasExpiration))
      item.HasExpiration = hasExpiration;
    bool inStock;
    // A missing in-stock flag defaults to true.
    if (this.TryUpdate<bool>(item.InStock, ((bool?) json[ResourceStrings.Lookup(114802)]).GetValueOrDefault(true), ref changed, out inStock))
      item.InStock = inStock;
    return changed;
  }

  /// <summary>
  /// Upload action for the photo step: it runs UploadPhotoChanges with the section name looked up
  /// here.
  /// </summary>
  private void UploadPendingPhotos() => this.UploadPhotoChanges(ResourceStrings.Lookup(114793));
}
