/*
 * Models a recipe as a syncable entity whose fields are mostly plain strings, and holds its
 * delete, scaling and export logic. Both delete paths first detach meal-plan entries, which keep
 * the recipe's Name as their own, and delete its photos. The synced path then registers the recipe
 * with Store.Recipes, while the unsynced path drops cached images and deletes the row. Scaling
 * parses the Scale string into a Fraction and rewrites ingredient or serving text through
 * PlaceholderRewriter. ToDictionary builds the export map, and ToDictionaryShared trims it and
 * embeds image and photo bytes as Base64.
 */
using StringResources = Recipes.ResourceStrings;

namespace Paprika.Shared.Models
{
    using System;
    using System.Collections.Specialized;
    using System.Linq;
    using System.Collections.Generic;
    using System.Numerics;
    using Database;
    using Ingredients;
    using global::Recipes;

    /// <summary>
    /// Describes a recipe.
    /// </summary>
    public class Recipe : SyncableEntity
    {
        public const string PrimaryKeyField = "id";

        private string _name;
        public string Name
        {
            get => _name;
            set => _name = value;
        }

        private string _ingredients;
        public string Ingredients
        {
            get => _ingredients;
            set => _ingredients = value;
        }

        private string _directions;
        public string Directions
        {
            get => _directions;
            set => _directions = value;
        }

        private string _description;
        public string Description
        {
            get => _description;
            set => _description = value;
        }

        private string _notes;
        public string Notes
        {
            get => _notes;
            set => _notes = value;
        }

        private string _imageUrl;
        public string ImageUrl
        {
            get => _imageUrl;
            set => _imageUrl = value;
        }

        private string _servings;
        public string Servings
        {
            get => _servings;
            set => _servings = value;
        }

        private string _difficulty;
        public string Difficulty
        {
            get => _difficulty;
            set => _difficulty = value;
        }

        private string _prepTime;
        public string PrepTime
        {
            get => _prepTime;
            set => _prepTime = value;
        }

        private string _cookTime;
        public string CookTime
        {
            get => _cookTime;
            set => _cookTime = value;
        }

        private string _totalTime;
        public string TotalTime
        {
            get => _totalTime;
            set => _totalTime = value;
        }

        private long _rating;
        public long Rating
        {
            get => _rating;
            set => _rating = value;
        }

        private bool _inTrash;
        public bool InTrash
        {
            get => _inTrash;
            set => _inTrash = value;
        }

        private bool _isPinned;
        public bool IsPinned
        {
            get => _isPinned;
            set => _isPinned = value;
        }

        private bool _isFavorite;
        public bool IsFavorite
        {
            get => _isFavorite;
            set => _isFavorite = value;
        }

        private string _source;
        public string Source
        {
            get => _source;
            set => _source = value;
        }

        private string _sourceUrl;
        public string SourceUrl
        {
            get => _sourceUrl;
            set => _sourceUrl = value;
        }

        private string _thumbHash;
        public string ThumbHash
        {
            get => _thumbHash;
            set => _thumbHash = value;
        }

        private string _imageHash;
        public string ImageHash
        {
            get => _imageHash;
            set => _imageHash = value;
        }

        private string _imageKey;
        public string ImageKey
        {
            get => _imageKey;
            set => _imageKey = value;
        }

        private string _nutritional;
        public string Nutritional
        {
            get => _nutritional;
            set => _nutritional = value;
        }

        private bool _onlineImageFound;
        public bool OnlineImageFound
        {
            get => _onlineImageFound;
            set => _onlineImageFound = value;
        }

        private bool _onlineImageLocked;
        public bool OnlineImageLocked
        {
            get => _onlineImageLocked;
            set => _onlineImageLocked = value;
        }

        /// <summary>
        /// Kept as text and parsed again on each ScaleValue read; null or empty means no scaling,
        /// and GetScaledIngredients and GetScaledServings then use 1.
        /// </summary>
        private string _scale;
        public string Scale
        {
            get => _scale;
            set => _scale = value;
        }

        private string _tags;
        public string Tags
        {
            get => _tags;
            set => _tags = value;
        }

        private string _nameCanonicalSearch;
        public string NameCanonicalSearch
        {
            get => _nameCanonicalSearch;
            set => _nameCanonicalSearch = value;
        }

        /// <summary>
        /// Nullable: the constructor sets it, but a caller can clear it, and ToDictionary then
        /// exports the current time instead.
        /// </summary>
        private DateTime? _created;
        public DateTime? Created
        {
            get => _created;
            set => _created = value;
        }

        private bool _isRevision;
        public bool IsRevision
        {
            get => _isRevision;
            set => _isRevision = value;
        }

        /// <summary>
        /// Falls back to the ThumbnailFormatText resource when Name is null or HasContent rejects
        /// it; FileName uses the same fallback for a null or empty Name.
        /// </summary>
        public string DisplayName
        {
            get
            {
                if (Name == null || StringExtensions.HasContent(Name) == false)
                    return global::Recipes.Strings.ThumbnailFormatText;

                return Name;
            }
        }

        public Recipe()
        {
            // Stamped with the current local time after TruncateToSecond; a value assigned later
            // replaces it.
            this.Created = DateTimeExtensions.TruncateToSecond(DateTime.Now);
        }

        public override void DeleteEntity()
        {
            // An unsynced recipe takes the local delete path instead. It clears meal links and
            // photos and also drops cached images, but records no sync deletion.
            if (IsSynced == false)
            {
                DeleteEntityFromSync();
                return;
            }

            // Meal entries copy this.Name while it is still set, and photos are removed, before
            // the recipe is handed to Store.Recipes.Register.
            DeleteReferencedInMealPlans();
            DeleteRecipePhotos();

            Store.Recipes.Register(this);
        }

        public override void DeleteEntityFromSync()
        {
            DeleteReferencedInMealPlans();
            DeleteRecipePhotos();

            // Cached images are keyed by Uid. This runs before the row is deleted, while the
            // ID is still at hand.
            ImageService.Instance.DeleteFolderByKey(Uid);

            // The row is deleted last, after every step that still looks things up by Uid or reads
            // Name.
            Store.Recipes.Delete(this);
        }
       
        /// <summary>
        /// Remove the photos that belong to this recipe
        /// </summary>
        private void DeleteRecipePhotos()
        {
            // Each photo found under this Uid goes through its own DeleteEntity, so any sync
            // handling is up to that photo's method.
            foreach (var photo in Stores.PhotoMapper.GetItemsByName(Uid))
            {
                photo.DeleteEntity();
            }
        }

        /// <summary>
        /// Look for any meals referencing this recipe and convert them to use
        /// a custom name instead.
        /// </summary>
        private void DeleteReferencedInMealPlans()
        {
            // Remove the recipe reference from any associated Meals
            foreach (var rm in Stores.Sessions.FindByToken(Uid))
            {
                // Copying Name first keeps the meal's visible text once RecipeUid is cleared; a
                // null Name is copied as null.
                rm.Name = this.Name;
                rm.RecipeUid = null;

                Stores.Sessions.Save(rm, true);
                // Each entry is announced after its save as an Updated assignment under the
                // MealPlanEntry type, one message per entry.
                MessageBus.Instance.Publish(
                    new ItemAssignment(rm, ListKind.Updated, true), typeof(MealPlanEntry));
            }

            // Entries from Stores.Images get the same treatment and are announced under
            // MealPlanEntry2.
            foreach (var mi in Stores.Images.FindByName2(Uid))
            {
                mi.Name = this.Name;
                mi.RecipeUid = null;

                Stores.Images.Save(mi, true);

                MessageBus.Instance.Publish(
                    new ItemAssignment(mi, ListKind.Updated, true), typeof(MealPlanEntry2));
            }
        }

        #region Paprika

        public static string BackupFormatName = StringResources.Get(8157);

        public string FileName
        {
            get
            {
                // Non-empty names have invalid file-name characters removed, are trimmed and
                // passed through Truncate with a limit of 235; null or empty names use the
                // resource fallback.
                if (!string.IsNullOrEmpty(Name))
                    return StringExtensions.Truncate(StringExtensions.RemoveInvalidFileNameChars(Name).Trim(), 235);

                return global::Recipes.Strings.ThumbnailFormatText;
            }
        }

        public Fraction ScaleValue
        {
            get
            {
                // No Scale means no Fraction, and callers treat null as 1. A value such as "1/2"
                // is parsed anew on every read; unparsable text is handled however ParseWithParser
                // handles it.
                if (string.IsNullOrEmpty(Scale))
                    return null;

                return Fraction.ParseWithParser(Scale);
            }
        }

        public string GetScaledIngredients(ImportMode? unitSystem = null)
        {
            // Null or empty ingredients are returned unchanged, so a null stays null.
            if (string.IsNullOrEmpty(this.Ingredients))
                return this.Ingredients;

            var scale = ScaleValue ?? new Fraction(BigInteger.One);
            // Rewriting is skipped only when the scale is exactly 1 and no unit system is asked
            // for. Example: Scale "2" rewrites at 2; Scale null with a unit system still rewrites
            // at 1 to convert units.
            if (scale.ToDouble() == 1d && !unitSystem.HasValue)
                return this.Ingredients;

            var scaler = new PlaceholderRewriter();
            return scaler.RewriteAll(this.Ingredients, scale, unitSystem);
        }

        public string GetScaledServings()
        {
            // Null or empty servings are returned unchanged.
            if (string.IsNullOrEmpty(Servings))
                return Servings;

            var scale = ScaleValue ?? new Fraction(BigInteger.One);
            // Servings are rewritten only when the scale is not 1, and never with a unit system.
            // Example: Scale "1/2" rewrites the servings text at one half.
            if (scale.ToDouble() != 1d)
            {
                var scaler = new PlaceholderRewriter();
                return scaler.RewriteAll(Servings, scale, null);
            }

            return Servings;
        }

        public List<string> GetIngredientLines()
        {
            if (string.IsNullOrEmpty(this.Ingredients))
                return new List<string>();

            // Lines come from the scaled text at the current Scale, with no unit conversion,
            // rendered to plain text before splitting.
            var scaled = GetScaledIngredients(null);
            var cleaner = new DocumentRenderer();
            var text = cleaner.ToPlainText(scaled, RecipeField.Title, true, true);

            var lines = new List<string>();
            foreach (var rawLine in StringExtensions.Split5(text, DisplayMode.Light))
            {
                var line = rawLine.Trim();
                // Lines are trimmed and blank ones are dropped, so the list holds only non-empty
                // entries.
                if (line.Length > 0)
                    lines.Add(line);
            }
            return lines;
        }

        public override OrderedDictionary ToDictionary()
        {
            // Entries keep insertion order. Several keys come from numbered resource strings, and
            // ToDictionaryShared removes some of them by the same lookups, so both must use the
            // same numbers.
            var dict = new OrderedDictionary
            {
                ["uid"] = this.Uid,
                [StringResources.Get(5828)] = this.Status == StringResources.Get(5828),
                [ "created"] = Created.HasValue ? DateHelper.FormatDate(Created.Value, false) : DateHelper.FormatDate(DateTime.Now, false),
                [StringResources.Get(13036)] = this.SyncHash,
                ["name"] = Name,
                ["description"] = Description,
                ["ingredients"] = Ingredients,
                ["directions"] = Directions,
                ["notes"] = Notes,
                ["image_url"] = ImageUrl,
                ["prep_time"] = PrepTime,
                ["cook_time"] = CookTime,
                ["total_time"] = TotalTime,
                ["difficulty"] = Difficulty,
                ["servings"] = Servings,
                ["rating"] = Rating,
                [StringResources.Get(12603)] = Scale,
                ["source"] = Source,
                ["source_url"] = SourceUrl,
                [ "is_favorite"] = IsFavorite,
                ["is_pinned"] = IsPinned,
                ["in_trash"] = InTrash,
                [StringResources.Get(12605)] = ImageHash,
                ["nutritional"] = Nutritional,
                [StringResources.Get(12583)] = ImageKey,
                [StringResources.Get(12766)] = ThumbHash,
                [ "categories"] = Stores.MealGroupService.GetRecipeCategories(Stores.MealGroupService.GetRecipeByUid(Uid))
            };

            // When a stored image has no key yet, the key is computed from the image's bytes in its
            // place. A null result keeps the ImageKey entry null.
            if (ImageHash != null && ImageKey == null)
            {
                // The recipe is fetched again by Uid from MealGroupService to read its source
                // image bytes.
                var dataBytes = ImageService.Instance.ReadSourceBytes(Stores.MealGroupService.GetRecipeByUid(Uid), false);
                if (dataBytes != null)
                    dict[StringResources.Get(12583)] = ImageService.Instance.ComputeSha256Hex(dataBytes);
            }
            
            return dict;
        }

        public OrderedDictionary ToDictionaryShared()
        {
            // Built on ToDictionary, so the image key fill-in there also applies here; removing a
            // key that is absent does nothing.
            var dict = ToDictionary();
            dict.Remove("is_favorite");
            dict.Remove("is_pinned");
            dict.Remove(StringResources.Get(5828));
            dict.Remove(StringResources.Get(12603));
            dict.Remove("in_trash");

            // Categories come from Stores.RecipeCategories for the recipe looked up by Uid.
            var categories = Stores.RecipeCategories.GetCategoriesForIngredient(Stores.MealGroupService.GetRecipeByUid(Uid));
            // In the shared form, categories are replaced by the category display names, not the
            // value from GetRecipeCategories.
            dict["categories"] = categories.Select(c => c.DisplayName).ToList();

            // The image is sent as plain Base64 under photo_thumb, unlike the ImageKey entry, which
            // holds its hash.
            var dataBytes = ImageService.Instance.ReadSourceBytes(Stores.MealGroupService.GetRecipeByUid(Uid), false);
            // With no readable image bytes, photo_thumb is left out entirely rather than set to
            // null.
            if (dataBytes != null )
                dict["photo_thumb"] = Convert.ToBase64String(dataBytes);

            // Provide the associates photo payloads to be embedded
            var photos = new List<OrderedDictionary>();
            foreach (var photo in Stores.PhotoMapper.GetItemsByName(Uid))
            {
                // Only downloaded photos whose cached bytes can be read are embedded; any others
                // are skipped without a note.
                if (photo.IsDownloaded)
                {
                    var photoBytes = ImageService.Instance.ReadCachedBytes(photo);
                    if (photoBytes != null)
                    {
                        var photoDict = new OrderedDictionary();
                        photoDict["name"] = photo.Name;
                        photoDict[StringResources.Get(12795)] = photo.FileName;
                        photoDict[StringResources.Get(13036)] = photo.PhotoHash;
                        // Each embedded photo carries its name, file name, hash and Base64 bytes,
                        // under keys taken from resource-string lookups.
                        photoDict[StringResources.Get(5854)] = Convert.ToBase64String(photoBytes);
                        photos.Add(photoDict);
                    }
                }
            }
            // Always set, so a recipe with no embeddable photos exports an empty list.
            dict[ "photos"] = photos;
            return dict;
        }

        #endregion
    }
}
