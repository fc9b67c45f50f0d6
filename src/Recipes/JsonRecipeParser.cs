/*
 * Imports one recipe from a JSON document into the recipe store. ParseJson drives the sequence:
 * read and parse the text, validate the uid and photo filenames, find the stored recipe by uid or
 * create one, overwrite its fields, replace or clear its thumbnail, reconcile its photos, settle
 * its cookbook, assign categories, then save photos. The cookbook must be settled before
 * categories, because changing a stored recipe's cookbook removes its categories and they are then
 * assigned through GetCookbook(recipe). The inherited Cookbook property is shared state: with
 * ImportsCookbook set, each document replaces it.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Newtonsoft.Json.Linq;
using Paprika.Shared.Models;

namespace Recipes;

public class JsonRecipeParser : RecipeImporter
{
    /// <summary>
    /// When true, each document's cookbook object decides the recipe's cookbook and replaces the
    /// importer's current Cookbook; when false, only recipes treated as new are placed in the
    /// current Cookbook, and only if that is not the default one.
    /// </summary>
    public bool ImportsCookbook
    {
        get;
        set;
    }
    /// <summary>
    /// Thumbnail limits: a JPEG thumbnail of up to 1,048,576 bytes whose shorter side is at most
    /// 280 pixels is stored as sent, and anything else is re-encoded. For example, a 240x900 JPEG
    /// of 200 KB passes, since min(240, 900) = 240.
    /// </summary>
    private const int MaxThumbnailDimension = 280;
    private const int ThumbnailSizeLimit = 1024 * 1024;
    /// <summary>
    /// Photo limits use the longer side instead: a JPEG of up to 5,242,880 bytes with both sides at
    /// most 3096 pixels is stored as sent, so a 3000x4000 photo (max 4000) is re-encoded.
    /// </summary>
    private const int MaxPhotoDimension = 3096;
    private const int PhotoSizeLimit = 5 * 1024 * 1024;

    #region methods

    /// <inheritdoc />
    public override int Parse(Stream stream)
    {
        // Each call handles exactly one document and returns the importer's cumulative
        // ImportedCount, not a per-call count.
        ParseJson(stream);

        return ImportedCount;
    }

    /// <summary>
    /// Imports recipe as JSON
    /// </summary>
    /// <param name="stream"></param>
    protected void ParseJson(Stream stream)
    {
        // Validation runs before any lookup or write, so a JSON with a bad uid or photo
        // filename throws ImportFailedException and leaves the store untouched.
        ThrowIfCancelled();
        // The whole stream is read into memory, and malformed JSON throws from JObject.Parse here,
        // before any store access.
        JObject obj = JObject.Parse(ReadText(stream));

        ValidateReferences(obj);

        var recipeUid = ReadImageName(obj);
        // A recipe counts against the import limit only when it will be created, meaning it has no
        // usable uid or its uid is not yet stored. Re-importing an existing recipe does not call
        // CheckLimit.
        if (recipeUid == null || !Stores.MealGroupService.RecipeExists(recipeUid))
        {
            CheckLimit(1);
        }

        var recipe = FindOrCreateRecipe(recipeUid);
        // This is recorded before the fields are overwritten. A recipe with Id 0 has not been
        // persisted, and the Status comparison also treats a stored recipe with that status as
        // new. Only new recipes get the current cookbook in the non-ImportsCookbook branch.
        var newRecipe = recipe.Id == 0L || recipe.Status == ResourceStrings.Lookup(13011);

        ApplyRecipeFields(recipe, obj);
        // A missing, empty or non-Base64 thumbnail decodes to null, which makes UpdateThumbnail
        // remove any thumbnail the recipe already has.
        UpdateThumbnail(recipe, obj, DecodeBase64((string?)obj["thumbnail"]));

        var jPhotos = obj["photos"] as JArray;
        // New photos have their image bytes handled inside CreatePhoto now, but SaveImages runs
        // only after cookbook and categories are settled.
        var photos = ParsePhotos(recipe, jPhotos);

        if (ImportsCookbook)
        {
            Cookbook = ResolveCookbook(obj);
            // The default cookbook is stored as a null CookbookUid on the recipe.
            AssignCookbook(recipe, Cookbook.IsDefault ? null : Cookbook.Uid);
        }
        else if (newRecipe && !Cookbook.IsDefault)
        {
            // Set the cookbook for new recipes
            AssignCookbook(recipe, Cookbook.Uid);
        }

        var cJ = obj["categories"] as JArray;
        // Categories are resolved through GetCookbook(recipe) after the cookbook assignment above,
        // which may already have removed the recipe's previous categories.
        AssignCategories(recipe, cJ, GetCookbook(recipe));

        if (photos != null && photos.Count > 0)
        {
            SaveImages(photos);
        }

        NormalizeRecipe(recipe, false);
        // ImportedCount grows only after every step above has finished; an exception anywhere
        // leaves it unchanged.
        ImportedCount++;
    }

    /// <summary>
    /// Does nothing when the uid is unchanged, so existing categories survive a re-import into the
    /// same cookbook. For a stored recipe (Id not 0), a change strips all its categories, and
    /// AssignCategories then re-adds only those listed in the JSON.
    /// </summary>
    protected void AssignCookbook(Recipe4 recipe, string? cookbookUid)
    {
        if (recipe.CookbookUid == cookbookUid)
            return;

        recipe.CookbookUid = cookbookUid;

        if (recipe.Id != 0L)
        {
            // Manipulate assignments
            Stores.MealGroupService.RemoveAllCategories(recipe);
        }
    }

    /// <summary>
    /// Reads the entire stream into one byte array because both decoders need the same bytes. Any
    /// exception from ByteArrayExtensions.ReadText, not only a format error, selects the UTF-8
    /// fallback.
    /// </summary>
    protected string ReadText(Stream stream)
    {
        var bytes = StreamExtensions.ToByteArray(stream);

        try
        {
            return ByteArrayExtensions.ReadText(bytes);
        }
        catch (Exception)
        {
            // Treat streams that cannot be decompressed as plain text
            return System.Text.Encoding.UTF8.GetString(bytes);
        }
    }

    /// <summary>
    /// Returns the stored recipe for a known uid; otherwise it returns a new Recipe4 that carries
    /// the uid when one was given. Each existing match increments FailedCount, and loadAllFields
    /// only decides whether the InTrash flag is cleared.
    /// </summary>
    protected Recipe4 FindOrCreateRecipe(string? uid, bool loadAllFields = true)
    {
        Recipe4? recipe = null;
        if (uid != null && Stores.MealGroupService.RecipeExists(uid))
        {
            // Get already imported recipe, but reset Trashed flag
            recipe = Stores.MealGroupService.GetRecipeByUid(uid);
            if (loadAllFields) recipe.InTrash = false;
            FailedCount++;
        }
        else
        {
            // Create fresh recipe
            recipe = new Recipe4();
            if (uid != null)
            {
                recipe.Uid = uid;
            }
        }

        return recipe;
    }

    /// <summary>
    /// Overwrites every listed field, so a key missing from the JSON clears the stored value to an
    /// empty string, a rating of 0 or not-favorite, rather than keeping the old value. The key
    /// is_saved maps to OnFavorites.
    /// </summary>
    protected void ApplyRecipeFields(Recipe4 recipe, JObject obj)
    {
        recipe.Name = (string?)obj["name"] ?? "";
        recipe.CookTime = (string?)obj["cook_time"] ?? "";
        recipe.PrepTime = (string?)obj["prep_time"] ?? "";
        recipe.TotalTime = (string?)obj["total_time"] ?? "";
        recipe.Difficulty = (string?)obj["difficulty"] ?? "";
        recipe.Ingredients = (string?)obj["ingredients"] ?? "";
        recipe.Directions = (string?)obj["directions"] ?? "";
        recipe.Description = (string?)obj["description"] ?? "";
        recipe.Notes = (string?)obj["notes"] ?? "";
        recipe.NutritionalInfo = (string?)obj["nutritional_info"] ?? "";
        recipe.Source = (string?)obj["source"] ?? "";
        recipe.Servings = (string?)obj["servings"] ?? "";
        recipe.SourceUrl = (string?)obj["source_url"] ?? "";
        recipe.Rating = (long?)obj["rating"] ?? 0;

        recipe.OnFavorites = (bool?)obj["is_saved"] ?? false;
    }

    /// <summary>
    /// There are three outcomes. Bytes that aren't a readable image are logged and leave the recipe
    /// untouched. Readable bytes replace the thumbnail unless their hash equals the current
    /// PhotoHash, compared case-insensitively, so re-importing the same image does no file work. No
    /// bytes at all clear any existing thumbnail together with its related fields.
    /// </summary>
    protected void UpdateThumbnail(Recipe4 recipe, JObject obj, byte[]? thumbnailData)
    {
        (int, int)? imageSize;
        if (thumbnailData != null)
        {
            imageSize = ImageService.Instance.GetImagePixelSize(thumbnailData);
        }
        else
        {
            imageSize = null;
        }

        if (thumbnailData != null && !imageSize.HasValue)
        {
            // Imported thumbnail could not be deserialized
            TraceLog.LogError(ResourceStrings.Lookup(18244) + recipe.Uid);
            return;
        }
        else if (thumbnailData != null)
        {
            // Try to keep the old thumbnail ID to avoid server side synchronization issues if possible
            var existingImageName = NormalizeImagePath((string?)obj["thumbnail_image_name"]) ?? ImageService.Instance.CreateUniqueName();

            string uploadedImageName;
            // A JPEG within the thumbnail limits keeps its original bytes and is identified by its
            // SHA-256 hex. Any other image goes through SaveThumbnailAsync, whose returned name
            // becomes the hash. Both results are compared with PhotoHash before the old file is
            // deleted.
            bool prevalidated = IsPrevalidatedThumbnail(thumbnailData, imageSize.Value, PhotoKind.Thumbnail);

            if (prevalidated)
            {
                uploadedImageName = ImageService.Instance.ComputeSha256Hex(thumbnailData);
                if (StringExtensions.EqualsIgnoreCase(uploadedImageName, recipe.PhotoHash))
                {
                    return;
                }
            }
            else
            {
                try
                {
                    // Blocks on the async save. A failure is logged and returns with the old
                    // thumbnail still in place.
                    uploadedImageName = ImageService.Instance.SaveThumbnailAsync(thumbnailData, recipe.Uid, existingImageName).GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    TraceLog.LogError(ResourceStrings.Lookup(18233) + recipe.Uid + ": " + ex.Message);
                    return;
                }

                if (StringExtensions.EqualsIgnoreCase(uploadedImageName, recipe.PhotoHash))
                {
                    return;
                }
            }

            if (recipe.Photo != null)
            {
                // Delete existing thumbnail before using the new one
                ImageService.Instance.DeleteFile(recipe.Photo, recipe.Uid, false);
            }
            // Only the prevalidated path stores bytes here, under existingImageName, which also
            // becomes recipe.Photo; the other path handed its bytes to SaveThumbnailAsync above.
            if (prevalidated)
            {
                ImageService.Instance.StoreSourceBytes(thumbnailData, existingImageName, recipe);
            }
            recipe.Photo = existingImageName;
            recipe.PhotoHash = uploadedImageName;
            // thumbnail_hash passes through the same filename checks as photo names, so an
            // unusable value becomes null.
            recipe.PhotoLarge = NormalizeImagePath((string?)obj["thumbnail_hash"]);
            recipe.ImageUrl = (string?)obj["image_url"];
            recipe.PhotoIsDownloaded = true;
            recipe.PhotoIsUploaded = false;
        }
        else
        {
            // Remove existing thumbnail / image association if there is no thumbnail in the JSON data
            if (recipe.Photo != null)
            {
                ImageService.Instance.DeleteFile(recipe.Photo, recipe.Uid, false);
                recipe.Photo = null;
                recipe.PhotoHash = null;
                recipe.PhotoLarge = null;
                recipe.ImageUrl = null;
                recipe.PhotoIsDownloaded = false;
                recipe.PhotoIsUploaded = false;
            }
        }
    }

    /// <summary>
    /// Overload that uses the importer's current Cookbook.
    /// </summary>
    protected void AssignCategories(Recipe4 recipe, JArray? jCategories)
    {
        AssignCategories(recipe, jCategories, Cookbook);
    }

    /// <summary>
    /// Each array element is cast to string and handed on one at a time. A null array leaves the
    /// recipe's categories as they are, while an entry repeated in the array reaches AssignCategory
    /// more than once.
    /// </summary>
    protected void AssignCategories(Recipe4 recipe, JArray? jCategories, Paprika.Shared.Models.Cookbook cookbook)
    {
        if (jCategories == null)
            return;

        foreach (JToken jCategory in jCategories)
        {
            var category = (string?)jCategory!;
            AssignCategory(category, recipe, cookbook);
        }
    }

    /// <summary>
    /// Parses photos
    /// </summary>
    /// <param name="recipe"></param>
    /// <param name="photos"></param>
    /// <returns></returns>
    protected virtual List<RecipePhoto>? ParsePhotos(Recipe4 recipe, JArray? photos)
    {
        // A missing photos array returns null, so ParseJson saves nothing and stored photos are
        // left untouched.
        if (photos == null)
        {
            return null;
        }

        var result = new List<RecipePhoto>();
        // Advances only when a photo is kept, so orders stay contiguous: entries good, bad, good
        // get orders 0 and 1.
        var sortOrder = 0;

        foreach (var photo in photos)
        {
            var fileName = NormalizeImagePath((string?)photo["filename"]);

            if (fileName == null)
            {
                TraceLog.LogError(ResourceStrings.Lookup(17683) + recipe.Uid);
            }
            else
            {
                var imageUid = System.IO.Path.GetFileNameWithoutExtension(fileName);
                // Matching is by base name without extension, so 'abc.jpg' looks up 'abc'. A match
                // is updated in place and its data field is never read.
                var persistedPhoto = Stores.PhotoMapper.FindByName(imageUid);
                if (persistedPhoto != null)
                {
                    // Update photo, since it exists in db
                    UpdatePhoto(persistedPhoto, photo, sortOrder);
                }
                else
                {
                    // Import photo, which is not in db
                    var imageData = DecodeBase64((string?)photo["data"]);
                    if (imageData != null)
                    {
                        persistedPhoto = CreatePhoto(recipe, photo, imageUid, fileName, sortOrder, imageData);
                    }
                    else
                    {
                        TraceLog.LogError(ResourceStrings.Lookup(17874) + recipe.Uid);
                    }
                }

                if (persistedPhoto != null)
                {
                    result.Add(persistedPhoto);
                    sortOrder++;
                }
            }
        }

        // If entries existed but none survived, the empty list is returned before
        // DeleteUnusedPhotos, so an array of broken entries does not wipe the stored photos.
        if (result.Count == 0 && photos.Count > 0)
        {
            TraceLog.LogError(ResourceStrings.Lookup(17806)
                + recipe.Uid + ResourceStrings.Lookup(17839));

            return result;
        }

        // An empty photos array reaches this call with an empty result, so every stored photo of
        // the recipe is deleted.
        DeleteUnusedPhotos(recipe, result);

        return result;
    }

    /// <summary>
    /// Refreshes only the name, order and status of an already stored photo; its image bytes and
    /// hash are kept.
    /// </summary>
    protected void UpdatePhoto(RecipePhoto photo, JToken jPhoto, long sortOrder)
    {
        photo.Name = (string?)jPhoto["name"] ?? "";
        photo.OrderFlag = sortOrder;
        photo.Status = ResourceStrings.Lookup(17372);

        // No data present: photo already imported
    }

    /// <summary>
    /// Builds a new photo from decoded bytes, or logs and returns null when the bytes are not a
    /// readable image or saving throws. A JPEG within the photo limits is saved as sent and hashed
    /// with SHA-256; other images go to SaveImageBytesAsync, whose result becomes the hash.
    /// </summary>
    protected RecipePhoto? CreatePhoto(Recipe4 recipe, JToken jPhoto, string imageUid, string fileName, long sortOrder, byte[] imageData)
    {
        (int, int)? imageSize = ImageService.Instance.GetImagePixelSize(imageData);

        if (!imageSize.HasValue)
        {
            // Imported photo could not be deserialized, skip photo but log error
            TraceLog.LogError(ResourceStrings.Lookup(16783) + recipe.Uid);

            return null;
        }

        RecipePhoto photo = new RecipePhoto();
        photo.Uid = imageUid;
        photo.RecipeUid = recipe.Uid;
        photo.Name = (string?)jPhoto["name"] ?? "";
        photo.FileName = fileName;
        photo.OrderFlag = sortOrder;
        photo.IsDownloaded = true;
        photo.IsUploaded = false;

        try
        {
            if (IsPrevalidatedThumbnail(imageData, imageSize.Value, PhotoKind.Photo))
            {
                ImageService.Instance.SaveBytes(imageData, photo);
                photo.PhotoHash = ImageService.Instance.ComputeSha256Hex(imageData);
            }
            else
            {
                photo.PhotoHash = ImageService.Instance.SaveImageBytesAsync(imageData, recipe.Uid, photo.FileName, ImageService.ExifOrientation.Normal, true).GetAwaiter().GetResult();
            }
        }
        catch (Exception ex)
        {
            TraceLog.LogError(ResourceStrings.Lookup(16452) + photo.FileName + ResourceStrings.Lookup(16493) + recipe.Uid + ": " + ex.Message);

            return null;
        }

        return photo;
    }

    /// <summary>
    /// Falls back to the default cookbook when cookbook access is missing or the JSON cookbook
    /// object has no uid. Otherwise a stored cookbook with that uid is reused. If none exists, a
    /// new one is built from the object's name and order_flag (defaulting to Strings.NewCookbook
    /// and 0), saved and announced on the message bus.
    /// </summary>
    protected Paprika.Shared.Models.Cookbook ResolveCookbook(JObject obj)
    {
        if (!PurchaseAccess.HasAccess(SearchResultKind.Cookbooks))
        {
            return CookbookManager.Instance.GetOrCreateDefaultCookbook();
        }

        JObject? cookbook = obj[ResourceStrings.Lookup(16404)] as JObject;
        string? cookbookUid = (string?)cookbook?["uid"];

        if (string.IsNullOrEmpty(cookbookUid))
        {
            return CookbookManager.Instance.GetOrCreateDefaultCookbook();
        }

        var existing = Stores.Cookbooks.FindByName(cookbookUid);
        if (existing != null)
            return existing;

        var newCookbook = new Paprika.Shared.Models.Cookbook();
        newCookbook.Uid = cookbookUid;
        newCookbook.Name = (string?)cookbook![ResourceStrings.Lookup(16385)] ?? Strings.NewCookbook;
        newCookbook.OrderFlag = (long?)cookbook["order_flag"] ?? 0;
        newCookbook.Created = DateTimeExtensions.TruncateToSecond(DateTime.Now);

        Stores.Cookbooks.Save(newCookbook);
        MessageBus.Instance.Publish(new ItemAssignment(newCookbook, ListKind.Shopping, true), typeof(Paprika.Shared.Models.Cookbook));

        return newCookbook;
    }

    /// <summary>
    /// Maps null, empty and malformed Base64 alike to null, so callers cannot tell an absent value
    /// from a corrupt one.
    /// </summary>
    protected byte[]? DecodeBase64(string? data)
    {
        if (string.IsNullOrEmpty(data))
        {
            return null;
        }

        try
        {
            return Convert.FromBase64String(data);
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Throws ImportFailedException on the first invalid uid or photo filename; missing or blank
    /// values pass.
    /// </summary>
    protected void ValidateReferences(JObject item)
    {
        // Non-string tokens are checked by their text, so a numeric uid 42 is validated as '42'. A
        // JSON null or a whitespace-only string skips the uid check.
        string? recipeUid = GetValidatedJsonString(item["uid"]);
        if (recipeUid != null && !PatternMatcher.Matches(recipeUid, false))
        {
            ThrowInvalidJsonProperty($"uid:{recipeUid}");
        }

        var photos = item["photos"] as JArray;
        if (photos != null)
        {
            foreach (JToken photo in photos)
            {
                var jPhoto = photo as JObject;
                // Entries that are not objects yield a null filename, which NormalizeImagePath
                // then judges like any other value.
                string? filename = jPhoto != null ? GetValidatedJsonString(jPhoto["filename"]) : null;
                if (NormalizeImagePath(filename) == null)
                {
                    ThrowInvalidJsonProperty($"photo:{filename}");
                }
            }
        }
    }

    /// <summary>
    /// Logs before throwing; the exception message carries the 'uid:' or 'photo:' prefix and the
    /// offending value.
    /// </summary>
    private static void ThrowInvalidJsonProperty(string value)
    {
        TraceLog.LogError(ResourceStrings.Lookup(16558) + value);
        throw new ImportFailedException(value);
    }

    /// <summary>
    /// Returns null for a missing token, a JSON null or a blank string, and returns the token's
    /// text for numbers, booleans and other non-string types.
    /// </summary>
    private static string? GetValidatedJsonString(JToken? value)
    {
        if (value == null || value.Type == JTokenType.Null)
        {
            return null;
        }

        if (value.Type != JTokenType.String)
        {
            return value.ToString();
        }

        string? stringValue = (string?)value;
        return !string.IsNullOrWhiteSpace(stringValue) ? stringValue : null;
    }

    /// <summary>
    /// Unlike ValidateReferences, this never throws: an empty or non-matching uid is treated as
    /// absent, so the recipe is imported as new.
    /// </summary>
    protected string? ReadImageName(JObject obj)
    {
        string? recipeUid = (string?)obj["uid"];
        if (string.IsNullOrEmpty(recipeUid))
        {
            // Some exports might not contain the UID, recipe will be imported as new
            return null;
        }

        if (!PatternMatcher.Matches(recipeUid, false))
        {
            TraceLog.LogError(ResourceStrings.Lookup(24345) + recipeUid);
            return null;
        }

        return recipeUid;
    }

    /// <summary>
    /// Reduces a path to its last segment and returns it only if it is a valid file name with a
    /// supported extension and a base name that passes PatternMatcher. For example, 'img/abc.JPG'
    /// becomes 'abc.JPG' when 'abc' matches, and the result keeps its case.
    /// </summary>
    protected string? NormalizeImagePath(string? fileName)
    {
        fileName = ValidateImageFileName(GetLastPathSegment(fileName));
        if (fileName == null)
        {
            return null;
        }

        if (!PatternMatcher.Matches(Path.GetFileNameWithoutExtension(fileName), false))
        {
            return null;
        }

        return fileName;
    }

    /// <summary>
    /// Splits on both kinds of slash and rejects the whole path if any trimmed segment equals
    /// either looked-up value. It also strips a leading drive prefix from the last segment, so
    /// 'C:abc.jpg' gives 'abc.jpg'.
    /// </summary>
    private static string? GetLastPathSegment(string? path)
    {
        if (path == null)
        {
            return null;
        }

        string[] segments = path.Split('/', '\\');
        foreach (string segment in segments)
        {
            if (segment.Trim() == ResourceStrings.Lookup(24364) || segment.Trim() == ResourceStrings.Lookup(24360))
            {
                return null;
            }
        }

        string lastSegment = segments[segments.Length - 1];
        if (lastSegment.Length >= 2 && lastSegment[1] == ':' && char.IsAsciiLetter(lastSegment[0]))
        {
            lastSegment = lastSegment.Substring(2);
        }

        return lastSegment;
    }

    /// <summary>
    /// The extension check lowers the extension and drops its dot. A name like '.jpg' passes that
    /// check but has an empty base name, so it is rejected.
    /// </summary>
    private string? ValidateImageFileName(string? fileName)
    {
        fileName = fileName?.Trim();
        if (!PathHelper.IsValidFileName(fileName))
        {
            return null;
        }

        string extension = Path.GetExtension(fileName)!.ToLower().TrimStart('.');
        if (!SupportedThumbnailExtensions.Contains(extension))
        {
            return null;
        }

        if (string.IsNullOrWhiteSpace(Path.GetFileNameWithoutExtension(fileName)))
        {
            return null;
        }

        return fileName;
    }

    /// <summary>
    /// Decides whether image bytes can be stored unchanged. Only JPEG data qualifies, and then only
    /// within the size and dimension limits of the given kind; any other kind returns false.
    /// </summary>
    private bool IsPrevalidatedThumbnail(byte[] imageData, (int, int) imageSize, PhotoKind usage)
    {
        if (!IsJpeg(imageData))
            return false;

        switch (usage)
        {
            case PhotoKind.Thumbnail:
                // Accept thumbnails only when they already fit limits
                return imageData.Length <= ThumbnailSizeLimit
                    && Math.Min(imageSize.Item1, imageSize.Item2) <= MaxThumbnailDimension;
            case PhotoKind.Photo:
                return imageData.Length <= PhotoSizeLimit
                    && Math.Max(imageSize.Item1, imageSize.Item2) <= MaxPhotoDimension;
            default:
                return false;
        }
    }

    /// <summary>
    /// Checks for the JPEG start-of-image marker FF D8 followed by the FF that begins the next
    /// marker; arrays shorter than three bytes are not JPEG.
    /// </summary>
    private bool IsJpeg(byte[] data)
    {
        return data.Length >= 3
            && data[0] == 0xff
            && data[1] == 0xd8
            && data[2] == 0xff;
    }

    /// <summary>
    /// Deletes every stored photo of the recipe that is not in the given list, as returned by the
    /// mapper's exclusion query.
    /// </summary>
    protected void DeleteUnusedPhotos(Recipe4 recipe, List<RecipePhoto> photos)
    {
        var photosToDelete = Stores.PhotoMapper.GetItemsExcluding(recipe, photos);
        foreach (var photo in photosToDelete)
        {
            photo.DeleteEntity();
        }
    }

    /// <summary>
    /// Lowercase extensions without the dot, matched against the lowered extension of both photos
    /// and thumbnails.
    /// </summary>
    private static readonly HashSet<string> SupportedThumbnailExtensions = new HashSet<string>
    {
        "jpg",
        "img",
        "jpeg",
        "jpe",
    };

    /// <summary>
    /// Selects which pair of size limits IsPrevalidatedThumbnail applies.
    /// </summary>
    private enum PhotoKind
    {
        /// <summary>
        /// The thumbnail of the imported recipe
        /// </summary>
        Thumbnail,
        /// <summary>
        /// An image attached to a recipe
        /// </summary>
        Photo,
    }
    #endregion
}
