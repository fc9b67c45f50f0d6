/*
 * Provides the shared state and steps that concrete importers build on. A subclass implements
 * Parse, and for each recipe it calls ThrowIfCancelled and CheckLimit, fills a Recipe4, adds
 * images and categories, and finishes with NormalizeRecipe. NormalizeRecipe cleans the fields,
 * saves the recipe and publishes an ItemAssignment. Progress reaches an optional IImportProgress
 * through the ImportedCount and TotalCount setters. Categories and cookbooks resolved during an
 * import are cached in dictionaries that last as long as the importer. The static helpers format
 * counts for display and unwrap AggregateException.
 */
namespace Recipes {
    public abstract class RecipeImporter {
        private int importedCount;
        private System.Nullable<int> totalCount;
        private int failedCount;
        private RecipeImporter.IImportProgress progressReporter;
        private System.Threading.CancellationToken cancelToken;
        /// <summary>
        /// Keyed by cookbook Uid, a looked-up separator and the trimmed category name, so the same
        /// name in two cookbooks makes two entries.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, RecipeCategory> Categories = new System.Collections.Generic.Dictionary<string, RecipeCategory>();
        /// <summary>
        /// Caches every resolved cookbook, including misses mapped to the default cookbook, so the
        /// store is asked about each Uid at most once.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, Paprika.Shared.Models.Cookbook> cookbooksByUid = new System.Collections.Generic.Dictionary<string, Paprika.Shared.Models.Cookbook>();
        private Paprika.Shared.Models.Cookbook defaultCookbook;
        /// <summary>
        /// Captured when the importer is constructed. Later changes to the current cookbook
        /// elsewhere are not seen unless Cookbook is set.
        /// </summary>
        private Paprika.Shared.Models.Cookbook currentCookbook = CookbookManager.Instance.GetCurrentCookbook();
        /// <summary>
        /// By default this asks SubscriptionManager whether quota remains for the given count. The
        /// internal LimitCheck setter can replace it.
        /// </summary>
        private System.Func<int, bool> limitCheck = (int count) => {
            return SubscriptionManager.Instance.HasQuotaFor(count);
        };
        
        public abstract int Parse(System.IO.Stream stream);
        
        public int ImportedCount {
            get {
                return this.importedCount;
            }
            // Every set, including ImportedCount++, reports the new count together with the
            // current total, which may still be null.
            set {
                this.importedCount = value;
                this.ProgressReporter?.ImportProgress(this.importedCount, this.totalCount);
            }
        }
        
        public System.Nullable<int> TotalCount {
            get {
                return this.totalCount;
            }
            set {
                // Setting the total also reports, so a reporter sees the total as soon as a parser
                // assigns it.
                this.totalCount = value;
                this.ProgressReporter?.ImportProgress(this.importedCount, this.totalCount);
            }
        }
        
        /// <summary>
        /// Not sent to the progress reporter. CheckLimit only copies it into
        /// ImportCanceledException.
        /// </summary>
        public int FailedCount {
            get {
                return this.failedCount;
            }
            set {
                this.failedCount = value;
            }
        }
        
        public RecipeImporter.IImportProgress ProgressReporter {
            get {
                return this.progressReporter;
            }
            set {
                this.progressReporter = value;
            }
        }
        
        public System.Threading.CancellationToken CancelToken {
            get {
                return this.cancelToken;
            }
            set {
                this.cancelToken = value;
            }
        }
        
        internal System.Func<int, bool> LimitCheck {
            get {
                return this.limitCheck;
            }
            set {
                this.limitCheck = value;
            }
        }
        
        /// <summary>
        /// Fetched or created on first use, then kept for the life of the importer.
        /// </summary>
        private Paprika.Shared.Models.Cookbook DefaultCookbook {
            get {
                if (this.defaultCookbook == null) {
                    Paprika.Shared.Models.Cookbook created = CookbookManager.Instance.GetOrCreateDefaultCookbook();
                    this.defaultCookbook = created;
                }
                return this.defaultCookbook;
            }
        }
        
        public Paprika.Shared.Models.Cookbook Cookbook {
            get {
                // When access to the current cookbook is refused, recipes and categories go to the
                // default cookbook instead. The Uid passed is null when there is no current
                // cookbook.
                if (!PurchaseAccess.CanUseCookbook(this.currentCookbook?.Uid, null)) {
                    return this.DefaultCookbook;
                }
                return this.currentCookbook;
            }
            set {
                this.currentCookbook = value;
            }
        }
        
        /// <summary>
        /// Short fields go through ToCleanText and long text fields through StripMarkup. A null
        /// field, or a null result from either helper, becomes an empty string, so every listed
        /// field is non-null afterwards.
        /// </summary>
        protected void NormalizeRecipe(Recipe4 recipe, bool assignCookbook = true) {
            string CleanText(string value) {
                return value == null ? "" : StringExtensions.ToCleanText(value) ?? "";
            }
            string StripText(string value) {
                return value == null ? "" : StringExtensions.StripMarkup(value) ?? "";
            }
            recipe.Name = CleanText(recipe.Name);
            recipe.CookTime = CleanText(recipe.CookTime);
            recipe.PrepTime = CleanText(recipe.PrepTime);
            recipe.TotalTime = CleanText(recipe.TotalTime);
            recipe.Difficulty = CleanText(recipe.Difficulty);
            recipe.Servings = CleanText(recipe.Servings);
            recipe.Source = CleanText(recipe.Source);
            recipe.SourceUrl = CleanText(recipe.SourceUrl);
            recipe.ImageUrl = CleanText(recipe.ImageUrl);
            recipe.Ingredients = StripText(recipe.Ingredients);
            recipe.Directions = StripText(recipe.Directions);
            recipe.Notes = StripText(recipe.Notes);
            recipe.NutritionalInfo = StripText(recipe.NutritionalInfo);
            recipe.Description = StripText(recipe.Description);
            // A recipe with Id 0 has its scale and selections cleared. A recipe with an Id keeps
            // its existing values and only has nulls replaced by empty strings.
            if (recipe.Id == 0L) {
                recipe.Scale = "";
                recipe.SelectedDirection = "";
                recipe.SelectedIngredients = "";
            } else {
                if (recipe.Scale == null) {
                    recipe.Scale = "";
                }
                if (recipe.SelectedDirection == null) {
                    recipe.SelectedDirection = "";
                }
                if (recipe.SelectedIngredients == null) {
                    recipe.SelectedIngredients = "";
                }
            }
            recipe.Status = ResourceStrings.Lookup(13003);
            // The hash is computed after the text fields are cleaned and the status is set.
            recipe.SyncHash = recipe.GenerateSyncHash();
            if (recipe.Photo != null) {
                ImageService.Instance.CommitSource(recipe);
            }
            // The default cookbook leaves CookbookUid as it is, and any other cookbook stamps its
            // own Uid. Passing assignCookbook as false skips this step entirely.
            if (assignCookbook && !this.Cookbook.IsDefault) {
                recipe.CookbookUid = this.Cookbook.Uid;
            }
            recipe.NormalizeTimes();
            // The kind is taken from Id before Save runs: Custom for a recipe that already had a
            // positive Id, Shopping otherwise.
            ListKind kind = recipe.Id > 0 ? ListKind.Custom : ListKind.Shopping;
            Stores.MealGroupService.Save(recipe);
            MessageBus.Instance.Publish<ItemAssignment>(new ItemAssignment(recipe, kind, true), typeof(Recipe4));
        }
        
        protected RecipeCategory GetOrCreateCategory(string name) {
            return this.GetOrCreateCategory(name, this.Cookbook);
        }
        
        protected RecipeCategory GetOrCreateCategory(string name, Paprika.Shared.Models.Cookbook cookbook) {
            // A null or blank name returns null without touching the cache or the store. Example:
            // " Soup " in a cookbook with Uid U gives the key U, then the separator, then "Soup".
            string trimmedName = name?.Trim() ?? "";
            if (trimmedName.Length == 0) {
                return null;
            }
            string key = cookbook.Uid + ResourceStrings.Lookup(12706) + trimmedName;
            RecipeCategory category = DictionaryExtensions.GetValueOrNull<string, RecipeCategory>(this.Categories, key);
            if (category != null) {
                return category;
            }
            // On a cache miss the store is searched by name within the cookbook. Only when that
            // search fails is a category created: it gets an OrderFlag from NextId, is tied to the
            // cookbook if that cookbook is not the default, and is saved and announced.
            category = Stores.RecipeCategories.GetCategoryByName(trimmedName, cookbook);
            if (category == null) {
                category = new RecipeCategory();
                category.Name = trimmedName;
                category.OrderFlag = Stores.RecipeCategories.NextId();
                if (!cookbook.IsDefault) {
                    category.CookbookUid = cookbook.Uid;
                }
                Stores.RecipeCategories.Save(category);
                MessageBus.Instance.Publish<ItemAssignment>(new ItemAssignment(category, ListKind.Shopping, true), typeof(RecipeCategory));
            }
            // Both found and created categories are cached, so a second recipe with the same name
            // in the same cookbook skips the store.
            this.Categories[key] = category;
            return category;
        }
        
        protected RecipeCategory AssignCategory(string name, Recipe4 recipe) {
            return this.AssignCategory(name, recipe, this.Cookbook);
        }
        
        /// <summary>
        /// A blank name yields no category, and then the recipe is left unchanged and null is
        /// returned.
        /// </summary>
        protected RecipeCategory AssignCategory(string name, Recipe4 recipe, Paprika.Shared.Models.Cookbook cookbook) {
            RecipeCategory category = this.GetOrCreateCategory(name, cookbook);
            if (category != null) {
                Stores.MealGroupService.SetRecipeField(recipe, category.Uid);
            }
            return category;
        }
        
        protected Paprika.Shared.Models.Cookbook GetCookbook(Recipe4 recipe) {
            // Local-owner Uids map to null, and so to the default cookbook.
            string cookbookUid = Paprika.Shared.Models.Cookbook.NullIfLocalOwner(recipe.CookbookUid);
            if (cookbookUid == null) {
                return this.DefaultCookbook;
            }
            Paprika.Shared.Models.Cookbook cookbook;
            if (!this.cookbooksByUid.TryGetValue(cookbookUid, out cookbook)) {
                // The Uid is passed to FindByName. A miss falls back to the default cookbook, and
                // that result is cached too, so the store is not asked again for this Uid.
                cookbook = Stores.Cookbooks.FindByName(cookbookUid) ?? this.DefaultCookbook;
                this.cookbooksByUid[cookbookUid] = cookbook;
            }
            return cookbook;
        }
        
        protected void ThrowIfCancelled() {
            // Throws OperationCanceledException once the token is cancelled. A default token is
            // never cancelled.
            this.CancelToken.ThrowIfCancellationRequested();
        }
        
        protected void CheckLimit(int count = 1) {
            // count is the number of recipes about to be added. The thrown exception records how
            // many were imported and how many failed before the refusal.
            if (!this.LimitCheck.Invoke(count)) {
                throw new ImportCanceledException {
                    ImportedCount = this.ImportedCount,
                    FailedCount = this.FailedCount
                };
            }
        }
        
        /// <summary>
        /// Photos are numbered after the last photo's order flag. The first photo gets order flag 0
        /// and name "1", the second flag 1 and name "2". The file is saved even when the photo is
        /// then skipped as a duplicate.
        /// </summary>
        protected RecipePhoto AddImage(byte[] data, Recipe4 recipe, System.Collections.Generic.List<RecipePhoto> photos, ImageService.ExifOrientation orientation = ImageService.ExifOrientation.Normal, bool skipDuplicates = false) {
            // Example: if the list's last photo has order flag 2, the new photo gets flag 3 and
            // name "4". The flag follows the last element, not the list's count.
            long orderFlag;
            if (photos.Count > 0) {
                orderFlag = System.Linq.Enumerable.Last<RecipePhoto>(photos).OrderFlag + 1L;
            } else {
                orderFlag = 0L;
            }
            string name = $"{orderFlag + 1L}";
            RecipePhoto photo = new RecipePhoto();
            photo.RecipeUid = recipe.Uid;
            photo.IsDownloaded = true;
            photo.IsUploaded = false;
            photo.OrderFlag = orderFlag;
            photo.Name = name;
            // The async save is waited on synchronously. The hash it returns is stored on the
            // photo and used for duplicate detection.
            string hash = ImageService.Instance.SaveImageBytesAsync(data, photo.RecipeUid, photo.FileName, orientation, true).GetAwaiter().GetResult();
            photo.PhotoHash = hash;
            // With skipDuplicates set, a photo whose hash matches one already in the list,
            // ignoring case, is not added but is still returned.
            if (!(skipDuplicates && System.Linq.Enumerable.Any<RecipePhoto>(photos, (RecipePhoto existing) => {
                return StringExtensions.EqualsIgnoreCase(existing.PhotoHash, hash);
            }))) {
                photos.Add(photo);
            }
            // While the recipe has no Photo, TryDownloadSourceAsync is called with each new photo.
            if (recipe.Photo == null) {
                ImageService.Instance.TryDownloadSourceAsync(photo, recipe).GetAwaiter().GetResult();
            }
            return photo;
        }
        
        protected void AddThumbnail(byte[] data, Recipe4 recipe) {
            // The thumbnail is saved under a new unique name. Its hash and file name become the
            // recipe's photo fields, it is marked downloaded and not uploaded, and ImageUrl is
            // cleared.
            string fileName = ImageService.Instance.CreateUniqueName();
            recipe.PhotoHash = ImageService.Instance.SaveThumbnailAsync(data, recipe.Uid, fileName).GetAwaiter().GetResult();
            recipe.Photo = fileName;
            recipe.PhotoIsDownloaded = true;
            recipe.PhotoIsUploaded = false;
            recipe.ImageUrl = null;
        }
        
        protected void SaveImages(System.Collections.Generic.List<RecipePhoto> photos) {
            foreach (RecipePhoto photo in photos) {
                // Only photos not yet stored (Id 0) are committed to the image service. Every
                // photo is then saved through PhotoMapper.
                if (photo.Id == 0L) {
                    ImageService.Instance.CommitItem(photo);
                }
                Stores.PhotoMapper.Save(photo);
            }
        }
        
        public static string FormatTime(int importedCount, System.Nullable<int> totalCount) {
            // With a known total, the count is formatted against that total. Without one, only the
            // count is formatted.
            if (totalCount.HasValue) {
                return Strings.FormatTimeCount(importedCount, totalCount.Value);
            }
            return Strings.FormatServingCount(importedCount);
        }
        
        public static string FormatTimeSpan(int count, int failedCount) {
            string text = "";
            // Example: count 5 and failedCount 2 give the text for 3 succeeded, the looked-up
            // separator, then the text for 2 failed. When both parts are skipped, as for 0 and 0,
            // the text for zero is returned.
            int succeeded = count - failedCount;
            if (succeeded > 0) {
                text = text + Strings.FormatStockCount(succeeded) + ResourceStrings.Lookup(20389);
            }
            if (failedCount > 0) {
                text += Strings.FormatUnitCount(failedCount);
            }
            if (text.Length == 0) {
                text = Strings.FormatStockCount(0);
            }
            return text;
        }
        
        public static string FormatTimeOrNull(int count, int failedCount) {
            // A zero or negative count gives null. Otherwise the formatted counts are trimmed and
            // joined to a looked-up separator and Strings.TableText.
            if (count <= 0) {
                return null;
            }
            return RecipeImporter.FormatTimeSpan(count, failedCount).Trim() + ResourceStrings.Lookup(20052) + Strings.TableText;
        }
        
        public static System.Exception UnwrapException(System.Exception exception) {
            // An exception that is not an AggregateException is returned unchanged. An
            // AggregateException is replaced by what its GetBaseException returns.
            if (!(exception is System.AggregateException)) {
                return exception;
            }
            return exception.GetBaseException();
        }
        
        public static string AppendIfPositive(string text, int count) {
            if (count > 0) {
                // A positive count appends a looked-up separator and
                // Strings.ShareInstructionsText. Zero or a negative count returns the text
                // unchanged.
                return text + ResourceStrings.Lookup(20107) + Strings.ShareInstructionsText;
            }
            return text;
        }
        
        /// <summary>
        /// Called synchronously from the ImportedCount and TotalCount setters, on whatever thread
        /// the parser runs.
        /// </summary>
        public interface IImportProgress {
            void ImportProgress(int importedCount, System.Nullable<int> totalCount);
        }
    }
}
