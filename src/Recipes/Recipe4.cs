/*
 * Recipe4 is a syncable recipe entity whose free-text, numeric and flag properties map to named
 * columns. On top of those fields it derives display values, detaches referencing records on
 * deletion, and builds ordered dictionaries for sync and export. It also scales ingredient and
 * servings text through PlaceholderRewriter. Finally, it turns free-text times and servings into
 * numeric minute and serving-range fields. MetadataVersion ties that last group together: it
 * decides whether ToDictionary emits those fields, whether NormalizeTimes recomputes them, and
 * whether ApplyJson trusts server values or derives them locally.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Recipes
{
    /// <summary>
    /// Each column-mapped property is a plain get/set over its own backing field, with no
    /// validation; the derived members further down only read these fields.
    /// </summary>
    public class Recipe4 : SyncableEntity
    {
        private string _name;
        [global::System.ComponentModel.DataAnnotations.Schema.Column("name")]
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        private string _ingredients;
        [global::System.ComponentModel.DataAnnotations.Schema.Column("ingredients")]
        public string Ingredients
        {
            get { return _ingredients; }
            set { _ingredients = value; }
        }

        private string _directions;
        [global::System.ComponentModel.DataAnnotations.Schema.Column("directions")]
        public string Directions
        {
            get { return _directions; }
            set { _directions = value; }
        }

        private string _description;
        [global::System.ComponentModel.DataAnnotations.Schema.Column("description")]
        public string Description
        {
            get { return _description; }
            set { _description = value; }
        }

        public const string IdFieldName = "id";

        private string _notes;
        /// <summary>
        /// Some notes the cook may have entered about the recipe.
        /// </summary>
        [global::System.ComponentModel.DataAnnotations.Schema.Column("notes")]
        public string Notes
        {
            get { return _notes; }
            set { _notes = value; }
        }

        private string _nutritionalInfo;
        /// <summary>
        /// If the cook has entered nutritional information, it will be stored here.
        /// </summary>
        [global::System.ComponentModel.DataAnnotations.Schema.Column("nutritional_info")]
        public string NutritionalInfo
        {
            get { return _nutritionalInfo; }
            set { _nutritionalInfo = value; }
        }

        private string _servings;
        [global::System.ComponentModel.DataAnnotations.Schema.Column("servings")]
        public string Servings
        {
            get { return _servings; }
            set { _servings = value; }
        }

        private string _difficulty;
        [global::System.ComponentModel.DataAnnotations.Schema.Column("difficulty")]
        public string Difficulty
        {
            get { return _difficulty; }
            set { _difficulty = value; }
        }

        private string _prepTime;
        /// <summary>
        /// Preparation time
        /// </summary>
        [global::System.ComponentModel.DataAnnotations.Schema.Column("prep_time")]
        public string PrepTime
        {
            get { return _prepTime; }
            set { _prepTime = value; }
        }

        private string _cookTime;
        /// <summary>
        /// Cooking time
        /// </summary>
        [global::System.ComponentModel.DataAnnotations.Schema.Column("cook_time")]
        public string CookTime
        {
            get { return _cookTime; }
            set { _cookTime = value; }
        }

        private string _totalTime;
        /// <summary>
        /// Total time required for the recipe, if the cook has entered that information.
        /// </summary>
        [global::System.ComponentModel.DataAnnotations.Schema.Column("total_time")]
        public string TotalTime
        {
            get { return _totalTime; }
            set { _totalTime = value; }
        }

        private long _rating;
        [global::System.ComponentModel.DataAnnotations.Schema.Column("rating")]
        public long Rating
        {
            get { return _rating; }
            set { _rating = value; }
        }

        private bool _inTrash;
        [global::System.ComponentModel.DataAnnotations.Schema.Column("in_trash")]
        public bool InTrash
        {
            get { return _inTrash; }
            set { _inTrash = value; }
        }

        private bool _isPinned;
        [global::System.ComponentModel.DataAnnotations.Schema.Column("is_pinned")]
        public bool IsPinned
        {
            get { return _isPinned; }
            set { _isPinned = value; }
        }

        private bool _onFavorites;
        [global::System.ComponentModel.DataAnnotations.Schema.Column("on_favorites")]
        public bool OnFavorites
        {
            get { return _onFavorites; }
            set { _onFavorites = value; }
        }

        private string _source;
        /// <summary>
        /// If the cook has entered the source in the recipe, it will be stored here.
        /// </summary>
        [global::System.ComponentModel.DataAnnotations.Schema.Column("source")]
        public string Source
        {
            get { return _source; }
            set { _source = value; }
        }

        private string _sourceUrl;
        /// <summary>
        /// If the cook has entered a URL where the recipe came from, it will be stored here.
        /// </summary>
        [global::System.ComponentModel.DataAnnotations.Schema.Column("source_url")]
        public string SourceUrl
        {
            get { return _sourceUrl; }
            set { _sourceUrl = value; }
        }

        private string _imageUrl;
        /// <summary>
        /// URL where the photo came from, if provided by cook.
        /// </summary>
        [global::System.ComponentModel.DataAnnotations.Schema.Column("image_url")]
        public string ImageUrl
        {
            get { return _imageUrl; }
            set { _imageUrl = value; }
        }

        private string _photo;
        /// <summary>
        /// File name of the photo.
        /// </summary>
        [global::System.ComponentModel.DataAnnotations.Schema.Column("photo")]
        public string Photo
        {
            get { return _photo; }
            set { _photo = value; }
        }

        /// <summary>
        /// When this is null but Photo is set, ToDictionary writes a SHA-256 hex of the photo bytes
        /// into its output; it does not store that hash back into this field.
        /// </summary>
        private string _photoHash;

        [global::System.ComponentModel.DataAnnotations.Schema.Column("photo_hash")]
        public string PhotoHash
        {
            get { return _photoHash; }
            set { _photoHash = value; }
        }

        private string _photoLarge;
        /// <summary>
        /// Large photo
        /// </summary>
        [global::System.ComponentModel.DataAnnotations.Schema.Column("photo_large")]
        public string PhotoLarge
        {
            get { return _photoLarge; }
            set { _photoLarge = value; }
        }

        private bool _photoIsDownloaded;
        [global::System.ComponentModel.DataAnnotations.Schema.Column("photo_is_downloaded")]
        public bool PhotoIsDownloaded
        {
            get { return _photoIsDownloaded; }
            set { _photoIsDownloaded = value; }
        }

        private bool _photoIsUploaded;
        [global::System.ComponentModel.DataAnnotations.Schema.Column("photo_is_uploaded")]
        public bool PhotoIsUploaded
        {
            get { return _photoIsUploaded; }
            set { _photoIsUploaded = value; }
        }

        /// <summary>
        /// Free text that ScaleAmount parses into a Fraction; when it is empty or cannot be parsed,
        /// scaling treats the factor as absent.
        /// </summary>
        private string _scale;
        [global::System.ComponentModel.DataAnnotations.Schema.Column("scale")]
        public string Scale
        {
            get { return _scale; }
            set { _scale = value; }
        }

        private string _selectedIngredients;
        [global::System.ComponentModel.DataAnnotations.Schema.Column("selected_ingredients")]
        public string SelectedIngredients
        {
            get { return _selectedIngredients; }
            set { _selectedIngredients = value; }
        }

        private string _selectedDirection;
        [global::System.ComponentModel.DataAnnotations.Schema.Column("selected_direction")]
        public string SelectedDirection
        {
            get { return _selectedDirection; }
            set { _selectedDirection = value; }
        }

        /// <summary>
        /// Nullable, but the constructor always fills it; ToDictionary substitutes the current time
        /// if it has since been set to null.
        /// </summary>
        private System.DateTime? _created;
        [global::System.ComponentModel.DataAnnotations.Schema.Column("created")]
        public System.DateTime? Created
        {
            get { return _created; }
            set { _created = value; }
        }

        private string _cookbookUid;
        [global::System.ComponentModel.DataAnnotations.Schema.Column("cookbook_uid")]
        public string CookbookUid
        {
            get { return _cookbookUid; }
            set { _cookbookUid = value; }
        }

        /// <summary>
        /// CookMinutes, PrepMinutes and TotalMinutes are either derived by ComputeTimes from
        /// CookTime, PrepTime and TotalTime, or copied from server JSON in ApplyJson; null means
        /// the text could not be parsed.
        /// </summary>
        private long? _cookMinutes;
        [global::System.ComponentModel.DataAnnotations.Schema.Column("cook_minutes")]
        public long? CookMinutes
        {
            get { return _cookMinutes; }
            set { _cookMinutes = value; }
        }

        private long? _prepMinutes;
        [global::System.ComponentModel.DataAnnotations.Schema.Column("prep_minutes")]
        public long? PrepMinutes
        {
            get { return _prepMinutes; }
            set { _prepMinutes = value; }
        }

        private long? _totalMinutes;
        [global::System.ComponentModel.DataAnnotations.Schema.Column("total_minutes")]
        public long? TotalMinutes
        {
            get { return _totalMinutes; }
            set { _totalMinutes = value; }
        }

        /// <summary>
        /// ServingsMin and ServingsMax come from ParseServingsRange, which orders them so that min
        /// never exceeds max when both are set.
        /// </summary>
        private double? _servingsMin;
        [global::System.ComponentModel.DataAnnotations.Schema.Column("servings_min")]
        public double? ServingsMin
        {
            get { return _servingsMin; }
            set { _servingsMin = value; }
        }

        private double? _servingsMax;
        [global::System.ComponentModel.DataAnnotations.Schema.Column("servings_max")]
        public double? ServingsMax
        {
            get { return _servingsMax; }
            set { _servingsMax = value; }
        }

        /// <summary>
        /// Read through Version, which treats null as 0; ToDictionary only writes the minute and
        /// servings keys when this is positive.
        /// </summary>
        private long? _metadataVersion;
        [global::System.ComponentModel.DataAnnotations.Schema.Column("metadata_version")]
        public long? MetadataVersion
        {
            get { return _metadataVersion; }
            set { _metadataVersion = value; }
        }

        /// <summary>
        /// Threshold used by NormalizeTimes and ApplyJson: any stored or received version below it
        /// causes the times and servings to be recomputed locally.
        /// </summary>
        public const long MinMetadataVersion = 2;

        public Recipe4()
        {
            // Drops the sub-second part of local time, so 10:15:42.873 becomes 10:15:42.
            Created = DateTimeExtensions.TruncateToSecond(System.DateTime.Now);
        }

        /// <summary>
        /// When true, GetOriginal fetches the stored copy by Id instead of returning this instance.
        /// </summary>
        private bool _isDerived;
        public bool IsDerived
        {
            get { return _isDerived; }
            set { _isDerived = value; }
        }

        public string DisplayName
        {
            // Falls back to Strings.ThumbnailFormatText when Name is null or
            // StringExtensions.HasContent rejects it.
            get { return Name is { } && StringExtensions.HasContent(Name) ? Name : Strings.ThumbnailFormatText; }
        }

        /// <summary>
        /// An explicitly set value wins; while it stays null, every read queries the category store
        /// again and joins the display names.
        /// </summary>
        private string _categories;
        public string Categories
        {
            get
            {
                return _categories ?? RecipeCategory.JoinDisplayNames(Stores.RecipeCategories.GetCategoriesForIngredient(this));
            }
            set { _categories = value; }
        }

        private string _cookbookName;
        public string CookbookName
        {
            get
            {
                // An explicitly assigned name skips the store lookup entirely.
                if (_cookbookName != null)
                {
                    return _cookbookName;
                }

                // With no CookbookUid, or a uid that finds nothing, the default cookbook is used;
                // the result is null only if that call itself yields null.
                var cookbook = CookbookUid == null ? null : Stores.Cookbooks.FindByName(CookbookUid);
                if (cookbook == null)
                {
                    cookbook = CookbookManager.Instance.GetOrCreateDefaultCookbook();
                }

                return cookbook?.DisplayName;
            }
            set { _cookbookName = value; }
        }

        /// <summary>
        /// A synced recipe has its local references detached and is passed to
        /// MealGroupService.Register rather than removed. An unsynced one goes through the full
        /// DeleteEntityFromSync path.
        /// </summary>
        public override void DeleteEntity()
        {
            if (IsSynced)
            {
                DeleteLocalReferencingBookmarks();
                DeleteLocalReferencingPhotos();
                Stores.MealGroupService.Register(this);
            }
            else
            {
                DeleteEntityFromSync();
            }
        }

        /// <summary>
        /// References are detached first, then the image folder and the setting keyed by Uid are
        /// removed, and the entity is deleted last through MealGroupService.
        /// </summary>
        public override void DeleteEntityFromSync()
        {
            DeleteLocalReferencingBookmarks();
            DeleteLocalReferencingPhotos();
            ImageService.Instance.DeleteFolderByKey(Uid);
            Stores.Settings.DeleteSetting(Uid);
            Stores.MealGroupService.Delete(this);
        }

        /// <summary>
        /// Each photo found by this recipe's Uid deletes itself through its own DeleteEntity.
        /// </summary>
        private void DeleteLocalReferencingPhotos()
        {
            var photos = Stores.PhotoMapper.GetItemsByName(Uid);
            foreach (var photo in photos)
            {
                photo.DeleteEntity();
            }
        }

        /// <summary>
        /// Records in the Sessions and Images stores that point at this Uid are kept but unlinked.
        /// Each is saved with the flag true, and an ItemAssignment is published for MealPlanEntry
        /// or MealPlanEntry2 respectively.
        /// </summary>
        private void DeleteLocalReferencingBookmarks()
        {
            var bookmarks = Stores.Sessions.FindByToken(Uid);
            foreach (var bookmark in bookmarks)
            {
                // Name is copied before RecipeUid is cleared, so the record still carries a
                // readable title after losing its link.
                bookmark.Name = Name;
                bookmark.RecipeUid = null;
                Stores.Sessions.Save(bookmark, true);
                MessageBus.Instance.Publish(new ItemAssignment(bookmark, ListKind.Custom, true), typeof(MealPlanEntry));
            }

            // Same unlink, save and publish sequence as above, applied to the Images store.
            var localRecipesReferencingThis = Stores.Images.FindByName2(Uid);
            foreach (var localRecipeReferencingThis in localRecipesReferencingThis)
            {
                localRecipeReferencingThis.Name = Name;
                localRecipeReferencingThis.RecipeUid = null;
                Stores.Images.Save(localRecipeReferencingThis, true);
                MessageBus.Instance.Publish(new ItemAssignment(localRecipeReferencingThis, ListKind.Custom, true), typeof(MealPlanEntry2));
            }
        }

        /// <summary>
        /// Strips invalid file-name characters, trims, then truncates to 235 characters. A Name
        /// made only of invalid characters yields an empty string, not the fallback, because the
        /// emptiness check runs before stripping.
        /// </summary>
        public string FileTitle
        {
            get
            {
                return !string.IsNullOrEmpty(Name)
                    ? StringExtensions.Truncate(StringExtensions.RemoveInvalidFileNameChars(Name).Trim(), 235)
                    : Strings.ThumbnailFormatText;
            }
        }

        /// <summary>
        /// OrderedDictionary keeps insertion order, so keys appear exactly in the order added here;
        /// every key comes from ResourceStrings.Lookup. The Status entry is a bool: whether Status
        /// equals the same looked-up string used as its key.
        /// </summary>
        public override OrderedDictionary ToDictionary()
        {
            var ret = new OrderedDictionary
            {
                { ResourceStrings.Lookup(804), Uid },
                { ResourceStrings.Lookup(987), Status == ResourceStrings.Lookup(987) },
                { ResourceStrings.Lookup(979), DateHelper.FormatDate(Created ?? DateTime.Now, false) },
                { ResourceStrings.Lookup(971), SyncHash },
                { ResourceStrings.Lookup(964), Name },
                { ResourceStrings.Lookup(961), Description },
                { ResourceStrings.Lookup(1013), Ingredients },
                { ResourceStrings.Lookup(1001), Directions },
                { ResourceStrings.Lookup(913), Notes },
                { ResourceStrings.Lookup(907), NutritionalInfo },
                { ResourceStrings.Lookup(948), PrepTime },
                { ResourceStrings.Lookup(11397), CookTime },
                { ResourceStrings.Lookup(11451), TotalTime },
            };

            // A null or zero MetadataVersion leaves these six keys out entirely rather than
            // writing nulls.
            if (MetadataVersion.HasValue && MetadataVersion.Value > 0)
            {
                ret.Add(ResourceStrings.Lookup(11438), CookMinutes);
                ret.Add(ResourceStrings.Lookup(8238), PrepMinutes);
                ret.Add(ResourceStrings.Lookup(8415), TotalMinutes);
                ret.Add(ResourceStrings.Lookup(8401), ServingsMin);
                ret.Add(ResourceStrings.Lookup(8352), ServingsMax);
                ret.Add(ResourceStrings.Lookup(16206), MetadataVersion);
            }

            ret.Add(ResourceStrings.Lookup(18979), Difficulty);
            ret.Add(ResourceStrings.Lookup(18407), Servings);
            ret.Add(ResourceStrings.Lookup(18331), Rating);
            ret.Add(ResourceStrings.Lookup(18311), Scale);
            ret.Add(ResourceStrings.Lookup(18305), Source);
            ret.Add(ResourceStrings.Lookup(18346), SourceUrl);
            ret.Add(ResourceStrings.Lookup(18337), OnFavorites);
            ret.Add(ResourceStrings.Lookup(18002), IsPinned);
            ret.Add(ResourceStrings.Lookup(23599), InTrash);
            ret.Add(ResourceStrings.Lookup(23588), Photo);
            ret.Add(ResourceStrings.Lookup(23774), PhotoLarge);
            ret.Add(ResourceStrings.Lookup(23784), PhotoHash);
            ret.Add(ResourceStrings.Lookup(23412), ImageUrl);
            ret.Add(ResourceStrings.Lookup(23181), Stores.MealGroupService.GetRecipeCategories(this));

            // The hash entry added above is overwritten only when photo bytes can be read;
            // otherwise it keeps the null PhotoHash.
            if (Photo is {} && PhotoHash == null)
            {
                var photo = ImageService.Instance.ReadSourceBytes(this, false);
                if (photo != null)
                {
                    ret[ResourceStrings.Lookup(23784)] = ImageService.Instance.ComputeSha256Hex(photo);
                }
            }

            // CookbookUid is filtered through Cookbook.NullIfLocalOwner before being written.
            ret.Add(ResourceStrings.Lookup(23168), Paprika.Shared.Models.Cookbook.NullIfLocalOwner(CookbookUid));

            // The extra entry is added only when a setting keyed by this Uid exists.
            var recipeExtraPhotoInfo = Stores.Settings.FindSettingByKey(Uid);
            if (recipeExtraPhotoInfo != null)
            {
                ret.Add(ResourceStrings.Lookup(23221), recipeExtraPhotoInfo.ToValueMap());
            }

            return ret;
        }

        /// <summary>
        /// Starts from ToDictionary, removes several keys, and drops one key when its value is
        /// null. The indexer assignments below then add or replace entries.
        /// OrderedDictionary.Remove ignores keys that are not present, so removing keys
        /// ToDictionary never added is harmless.
        /// </summary>
        public OrderedDictionary ToExportDictionary()
        {

            var ret = ToDictionary();
            ret.Remove(ResourceStrings.Lookup(22891));
            ret.Remove(ResourceStrings.Lookup(22810));
            ret.Remove(ResourceStrings.Lookup(24590));
            ret.Remove(ResourceStrings.Lookup(24582));
            ret.Remove(ResourceStrings.Lookup(24576));
            if (ret.Contains(ResourceStrings.Lookup(24620)))
            {
                // The key is removed only when it is present and its value is null; a non-null
                // value is kept.
                if (ret[ResourceStrings.Lookup(24620)] == null)
                    ret.Remove(ResourceStrings.Lookup(24620));
            }

            // Replaces any existing entry with a plain list of category display names from the
            // category store.
            IEnumerable<RecipeCategory> rs = Stores.RecipeCategories.GetCategoriesForIngredient(this);
            ret[ResourceStrings.Lookup(24792)] = rs.Select(x => x.DisplayName).ToList();

            // Cookbook details are nested only when the uid resolves to a cookbook that is not the
            // default one.
            if (CookbookUid != null)
            {
                var cookbook = Stores.Cookbooks.FindByName(CookbookUid);
                if (cookbook != null && !cookbook.IsDefault)
                {
                    ret[ResourceStrings.Lookup(24827)] = new OrderedDictionary
                        {
                            { ResourceStrings.Lookup(24783), cookbook.Uid },
                            { ResourceStrings.Lookup(24779), cookbook.Name },
                            { ResourceStrings.Lookup(24772), cookbook.OrderFlag }
                        };
                }
            }

            // The main photo is embedded as Base64 only when source bytes could be read.
            var bytes = ImageService.Instance.ReadSourceBytes(this,false);
            if (bytes is { })
            {
                ret[ResourceStrings.Lookup(24816)] = System.Convert.ToBase64String(bytes);
            }

            // Only photos marked downloaded whose cached bytes can be read are included; others
            // are skipped silently. The list key is always written, even when the list is empty.
            var oanImages = new List<OrderedDictionary>();
            foreach (var photo in Stores.PhotoMapper.GetItemsByName(Uid))
            {
                if (photo.IsDownloaded)
                {
                    var photoBytes = ImageService.Instance.ReadCachedBytes(photo);
                    if (photoBytes is { })
                    {
                        var oanImage = new OrderedDictionary
                        {
                            { ResourceStrings.Lookup(24779), photo.Name },
                            { ResourceStrings.Lookup(24807), photo.FileName },
                            { ResourceStrings.Lookup(24732), photo.PhotoHash },
                            { ResourceStrings.Lookup(24729), System.Convert.ToBase64String(photoBytes) },
                        };

                        oanImages.Add(oanImage);
                    }
                }
            }

            ret[ResourceStrings.Lookup(110075)] = oanImages;

            return ret;
        }

        /// <summary>
        /// Returns null for an empty Scale or when ParseWithParser yields null; callers treat null
        /// as a factor of 1.
        /// </summary>
        public Fraction ScaleAmount
        {
            get
            {
                if (!string.IsNullOrEmpty(Scale) && Fraction.ParseWithParser(Scale) is {} factor)
                {
                    return factor;
                }
                return null;
            }
        }

        public string ScaledIngredients(ImportMode? mode = null)
        {
            return ScaledIngredients(ScaleAmount, mode);
        }

        /// <summary>
        /// A null or empty Ingredients is returned unchanged. Because &amp;&amp; binds tighter than
        /// ||, rewriting happens when (factor ≠ 1 and factor ≤ 1,000,000) or when a mode is given.
        /// For example, scale "2" rewrites; "2000000" with no mode returns the original text;
        /// factor 1 with a mode still rewrites.
        /// </summary>
        private string ScaledIngredients(Fraction scale, ImportMode? mode)
        {
            if (string.IsNullOrEmpty(Ingredients))
            {
                return Ingredients;
            }

            var factor = scale ?? new Fraction(1);

            var val = factor.ToDouble();
            if (val != 1 && val <= 1000000 || mode != null)
            {
                return new PlaceholderRewriter().RewriteAll(Ingredients, factor, mode);
            }
            else
            {
                return Ingredients;
            }
        }

        public string ScaledServings(bool asHtml)
        {
            // A null Servings is treated as empty, so the method never returns null.
            string servings = Servings ?? "";
            var factor = ScaleAmount;
            // No suffix and no rewrite happen when there is no scale or the scale equals 1.
            if (factor is { } && factor.ToDouble() != 1)
            {
                if (!string.IsNullOrEmpty(servings))
                {
                    servings = new PlaceholderRewriter().RewriteAll(servings, factor, null);
                }

                // Both branches append a marker built from lookup strings and
                // Strings.DislikesText; only the HTML branch includes the factor, rendered by
                // ToMixedString.
                if (asHtml)
                {
                    var value = factor.ToMixedString();
                    servings += $"{ResourceStrings.Lookup(108109)}{Strings.DislikesText}{ResourceStrings.Lookup(108101)}{value}{ResourceStrings.Lookup(108099)}";
                }
                else
                {
                    servings += ResourceStrings.Lookup(108109) + Strings.DislikesText + ResourceStrings.Lookup(117016);
                }
            }

            // Trim removes leading or trailing whitespace left by the rewrite or by appending the
            // suffix to an empty servings string.
            return servings.Trim();
        }

        /// <summary>
        /// Returns an empty list, not null, when there are no ingredients. The text is scaled,
        /// rendered to plain text, split, trimmed, and blank lines are dropped.
        /// </summary>
        public List<string> ParseIngredientLines(string scale = null)
        {
            if (string.IsNullOrEmpty(Ingredients))
            {
                return new List<string>();
            }

            // A non-empty scale argument that fails to parse falls back to the stored ScaleAmount,
            // as does a null or empty argument.
            var factor = !string.IsNullOrEmpty(scale) ? Fraction.ParseWithParser(scale) ?? ScaleAmount : ScaleAmount;

            var scaledText = ScaledIngredients(factor, null);
            var renderer = new DocumentRenderer();
            var final = renderer.ToPlainText(scaledText, RecipeField.Title, true, true);

            var ingredients = new List<string>();
            foreach (var item in StringExtensions.Split5(final, DisplayMode.Light))
            {
                var ing = item.Trim();
                if (ing.Length > 0)
                {
                    ingredients.Add(ing);
                }
            }

            return ingredients;
        }

        /// <summary>
        /// Non-derived instances return themselves; derived ones are replaced by whatever
        /// MealGroupService returns for the same Id.
        /// </summary>
        public Recipe4 GetOriginal()
        {
            if (!IsDerived)
            {
                return this;
            }

            var recipeWithUid = Stores.MealGroupService.GetById(Id);
            return recipeWithUid;
        }

        public long Version => MetadataVersion ?? 0;

        /// <summary>
        /// Builds a new snapshot on every read, mapping cook, prep and total minutes to KeyOne,
        /// KeyTwo and KeyThree. NormalizeTimes compares it against ComputeTimes with Equals.
        /// </summary>
        public NutritionFilter Times => new NutritionFilter
        {
            KeyOne = CookMinutes,
            KeyTwo = PrepMinutes,
            KeyThree = TotalMinutes,
            ServingsMin = ServingsMin,
            ServingsMax = ServingsMax
        };

        /// <summary>
        /// The inverse of Times; all five values are copied, nulls included, so missing parsed
        /// values clear the stored ones.
        /// </summary>
        public void ApplyTimes(NutritionFilter times)
        {
            CookMinutes = times.KeyOne;
            PrepMinutes = times.KeyTwo;
            TotalMinutes = times.KeyThree;
            ServingsMin = times.ServingsMin;
            ServingsMax = times.ServingsMax;
        }

        /// <summary>
        /// Parses each time text separately. A total is synthesized only when the total text fails
        /// to parse and both others succeed: cook 30 and prep 15 give total 45. A parsed total is
        /// kept even if it differs from cook plus prep.
        /// </summary>
        public NutritionFilter ComputeTimes()
        {
            var parsedCook = ParseMinutes(CookTime);
            var parsedPrep = ParseMinutes(PrepTime);
            var parsedTotal = ParseMinutes(TotalTime);
            if (parsedTotal == null && parsedCook != null && parsedPrep != null)
            {
                parsedTotal = parsedCook + parsedPrep;
            }

            var (parsedServingsMin, parsedServingsMax) = ParseServingsRange(Servings);

            return new NutritionFilter
            {
                KeyOne = parsedCook,
                KeyTwo = parsedPrep,
                KeyThree = parsedTotal,
                ServingsMin = parsedServingsMin,
                ServingsMax = parsedServingsMax
            };
        }

        #region Recipe Times and Serving Extraction

        public static string LegacyKey = ResourceStrings.Lookup(119585);

        /// <summary>
        /// Extract integer minutes from one time-text blob ("25 minutes", "1 hr 30 mins", etc).
        /// Returns null when the input can't be parsed.
        /// </summary>
        private static long? ParseMinutes(string text)
        {
            // Null or content-free text yields null without calling the parser.
            if (text is not { } || !StringExtensions.HasContent(text))
            {
                return null;
            }

            // The parser returns seconds, or null when it cannot read the text.
            var seconds = DurationParser.Instance.ParseExtendedDuration(text);
            if (seconds == null)
            {
                return null;
            }

            // Rounds to the nearest minute with midpoints away from zero: 90 s gives 1.5, which
            // becomes 2; 89 s gives 1; 30 s gives 1.
            return (long)Math.Round(seconds.Value / 60.0, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Pull (min, max) serving counts out of free text. Min and max diverge for ranges like
        /// "12-18 servings" or "6 to 8". Delegates tokenization to <see cref="ServingsExtractor.ExtractServings"/>.
        /// </summary>
        internal static (double? min, double? max) ParseServingsRange(string text)
        {
            // Null or content-free text yields (null, null) without calling the extractor.
            if (text is not { } || !StringExtensions.HasContent(text))
            {
                return (null, null);
            }

            // No extracted quantity also yields (null, null).
            var parsed = ServingsExtractor.Instance.ExtractServings(text);
            if (parsed?.Quantity is not { } amount)
            {
                return (null, null);
            }

            var lo = amount.ToDouble();
            // Without a Margin, min and max are both the quantity. Min and Max order the pair, so
            // quantity 8 with margin 6 gives (6, 8).
            var hi = parsed.Margin?.ToDouble() ?? lo;
            return (Math.Min(lo, hi), Math.Max(lo, hi));
        }

        /// <summary>
        /// A version above 2 is left untouched. A version of exactly 2 is rewritten only if
        /// recomputation differs from the stored values. A version below 2 is always rewritten and
        /// raised to 2, even when the values already match.
        /// </summary>
        public void NormalizeTimes()
        {
            const long cur = MinMetadataVersion;
            if (Version > cur)
            {
                return;
            }

            var recomputed = ComputeTimes();
            if (!recomputed.Equals(Times) || Version < cur)
            {
                ApplyTimes(recomputed);
                MetadataVersion = cur;
            }
        }

        /// <summary>
        /// Prefer denormalized values the server already shipped; only fall
        /// back to local derivation when the server didn't include a version number.
        /// </summary>
        public void ApplyJson(JToken apply)
        {
            // A missing or null version field becomes 0, which sends the recipe down the local
            // NormalizeTimes path.
            var pulled = apply[ResourceStrings.Lookup(117054)]?.ToObject<long?>() ?? 0;
            if (pulled < MinMetadataVersion)
            {
                NormalizeTimes();
                return;
            }

            // Newtonsoft's explicit casts turn a missing key or a JSON null into a null value, so
            // absent fields clear the stored ones.
            CookMinutes = (long?)apply[ResourceStrings.Lookup(119651)];
            PrepMinutes = (long?)apply[ResourceStrings.Lookup(119572)];
            TotalMinutes = (long?)apply[ResourceStrings.Lookup(119561)];
            ServingsMin = (double?)apply[ResourceStrings.Lookup(119611)];
            ServingsMax = (double?)apply[ResourceStrings.Lookup(119596)];
            // The received version is stored as-is; a value above 2 makes later NormalizeTimes
            // calls leave these fields alone.
            MetadataVersion = pulled;
        }

        #endregion
    }
}
