/*
 * Holds an editable working copy of a recipe with its photo entries, categories, tags and
 * nutrition, and moves that state between the stores, a JSON snapshot and the image service. The
 * constructor loads from the stores by id, and ToJson and FromJson round-trip the editor state
 * through ordered dictionaries with fixed keys. HasChanges compares the working copy with the
 * stored recipe field by field. SaveAsync runs a fixed pipeline: fill defaults, clean text, order
 * and diff categories, persist entries, commit the thumbnail, store nutrition, then save the
 * recipe and publish a bus message. The image methods keep ThumbnailPending, ThumbnailPath and
 * ThumbnailIsCached consistent, so the commit step knows which old file to delete and which new
 * one to keep.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;

using Newtonsoft.Json;

namespace Recipes
{
  /// <summary>
  /// Its state lives in public fields that the save and image methods read and rewrite, so direct
  /// edits to Data, Entries, Categories or Tags take effect at the next SaveAsync.
  /// </summary>
  public class RecipeEditor
  {
    #region Properties

    /// <summary>
    /// The recipe being edited. When it was never stored, its Id is 0, and many methods branch on
    /// that to tell an unsaved recipe from a stored one.
    /// </summary>
    public Recipe4 Data;

    /// <summary>
    /// Includes entries flagged IsPendingDeletion. They stay in this list until SaveAsync deletes
    /// them, which is why SortedEntries filters them out.
    /// </summary>
    public List<RecipePhoto> Entries;

    /// <summary>
    /// May hold categories that are not yet stored (CategoryUtils.IsUnordered). ToJson writes those
    /// by uid, name and cookbook uid, and writes stored ones by id.
    /// </summary>
    public List<RecipeCategory> Categories;

    /// <summary>
    /// Set by ChangeCookbook and CreateCopy. While it is false on an unsaved recipe, Cookbook and
    /// SaveAsync fall back to the landing cookbook.
    /// </summary>
    public bool CookbookSelected;

    /// <summary>
    /// Name of a replaced photo that was not self-owned, so its deletion was deferred.
    /// UpdateThumbnail deletes it at save unless it equals the current Data.Photo.
    /// </summary>
    public string ThumbnailPath;

    /// <summary>
    /// Decides whether a replaced photo is deleted at once (true) or deferred through ThumbnailPath
    /// (false).
    /// </summary>
    public bool ThumbnailPending; // True if the recipe's image is self-owned.

    /// <summary>
    /// Passed as the last argument to DeleteFile for ThumbnailPath and written as
    /// skip_image_upload. ReleaseThumbnail and RestoreThumbnailAsync reset it to false whenever
    /// they record a path.
    /// </summary>
    public bool ThumbnailIsCached;
    /// <summary>
    /// An unsaved recipe with no explicit choice reports the landing cookbook. Otherwise
    /// Data.CookbookUid is looked up, and the default cookbook is used when the lookup yields null.
    /// </summary>
    public Paprika.Shared.Models.Cookbook Cookbook => Data.Id == 0 && !CookbookSelected ? (LandingCookbook) : Stores.Cookbooks.FindByName(Data.CookbookUid) ?? CookbookManager.Instance.GetOrCreateDefaultCookbook();

    /// <summary>
    /// Null when no nutrition setting exists for the recipe. SaveAsync compares it with
    /// originalNutrition to decide whether to write.
    /// </summary>
    public NutrientSet Nutrition;
    /// <summary>
    /// Baseline loaded from settings. Nutrition starts as a Clone() of it, and SaveAsync writes the
    /// setting only when NutrientSet.AreEqual reports a difference, then takes a new baseline.
    /// </summary>
    private NutrientSet originalNutrition;

    /// <summary>
    /// Uses the current cookbook only when PurchaseAccess allows that uid; otherwise it uses the
    /// default cookbook, created if needed. It is static and reads manager state on each access.
    /// </summary>
    private static Paprika.Shared.Models.Cookbook LandingCookbook {
      get
      {
        Paprika.Shared.Models.Cookbook current = CookbookManager.Instance.GetCurrentCookbook();
        return (PurchaseAccess.CanUseCookbook(current.Uid, null) ? current : CookbookManager.Instance.GetOrCreateDefaultCookbook());
      }
    }

    /// <summary>
    /// Orders by OrderFlag and breaks ties by Uid, so entries sharing a flag keep a stable order.
    /// It builds a new list on every access.
    /// </summary>
    public List<RecipePhoto> SortedEntries => Entries
    .Where(a => !a.IsPendingDeletion)  // Don't return "deleted" steps
    .OrderBy(a => a.OrderFlag)
    .ThenBy(a => a.Uid)
    .ToList();

    /// <summary>
    /// One past the last visible entry's OrderFlag, or 0 when none is visible. Example: flags 0, 1
    /// and 4 give 5.
    /// </summary>
    public long NextOrder => SortedEntries.Count > 0 ? SortedEntries.Last().OrderFlag + 1 : 0L;

    /// <summary>
    /// One-based label: with NextOrder 5 the name is "6", and with no entries it is "1".
    /// </summary>
    public string NextEntryName => $"{NextOrder + 1}";

    /// <summary>
    /// AddPhotoAsync and AddStreamAsync use this to make the first photo added to an empty recipe
    /// its thumbnail.
    /// </summary>
    public bool HasNoContent => Data.Photo == null && SortedEntries.Count == 0;

    public bool IsExisting => Data.Id == 0;
    #endregion

    #region Variables
    /// <summary>
    /// Extra folder keys handed to the image service. ShareWithTags spreads a file across them
    /// before it is deleted, and ToJson writes them as image_urls. AddTag keeps the list free of
    /// nulls and duplicates.
    /// </summary>
    public List<string> Tags = new();
    #endregion

    /// <summary>
    /// With an argument, only its Id is used: Data is reloaded through MealGroupService.GetById.
    /// Without one, Data is a new Recipe4 whose Id is 0.
    /// </summary>
    public RecipeEditor(Recipe4 a = null)
    {
      Data = a != null ? Stores.MealGroupService.GetById(a.Id) : new();
      // An unsaved recipe has nothing stored to load, so it gets empty lists and Nutrition stays
      // null.
      if (Data.Id == 0)
      {
        Categories = new();
        Entries = new();
        return;
      }
      // Categories come from the recipe record, and entries are looked up by Data.Uid.
      Categories = Stores.RecipeCategories.GetCategoriesForIngredient(Data).ToList();
      Entries = Stores.PhotoMapper.GetItemsByName(Data.Uid).ToList();
      LoadNutrition();
    }

    /// <summary>
    /// The nutrition setting is keyed by recipe uid. When none exists, the null-conditional Clone
    /// leaves Nutrition null as well.
    /// </summary>
    private void LoadNutrition()
    {
      originalNutrition = Stores.Settings.GetSettingValue(Data.Uid);
      Nutrition = originalNutrition?.Clone();
    }

    /// <summary>
    /// Uses OrderedDictionary so keys serialize in insertion order. Recipe fields come from
    /// Data.ToDictionary with some keys added or overwritten, and editor state is added at the top
    /// level for FromJson to read.
    /// </summary>
    public string ToJson()
    {
      var a = new OrderedDictionary();
      // The assignments below add or replace keys on the dictionary from Data.ToDictionary.
      var b = Data.ToDictionary();
      b["recipe_uid"] = Data.Id;
      b["note"] = Data.IsSynced;
      b["cookbook"] = Data.PhotoIsUploaded;
      b["cookbook_id"] = Data.PhotoIsDownloaded;
      b["cookbook_name"] = Data.SelectedIngredients;
      b["cookbook_full"] = Data.SelectedDirection;
      b["type"] = Data.Status;
      a["recipe"] = b;
      // FromJson reads this back as CookbookSelected, defaulting to false when it is missing.
      a["image"] = CookbookSelected;
      // Written only while a replaced photo awaits deletion. When absent, FromJson leaves
      // ThumbnailPath null and ThumbnailIsCached false.
      if (ThumbnailPath != null)
      {
        a["image_filename"] = ThumbnailPath;
        a["skip_image_upload"] = ThumbnailIsCached;
      }
      // The top-level graphic key carries ThumbnailPending only when there is a photo; otherwise
      // FromJson reads false.
      if (Data.Photo != null)
        a["graphic"] = ThumbnailPending;
      // Adds steps only when there are entries. Entries pending deletion are included, so that
      // flag survives the round-trip.
      WriteEntries(a);
      // Omitted when there are no tags, and FromJson then keeps an empty list.
      if (Tags.Count > 0)
        a["image_urls"] = Tags;
      // Stored categories go out as ids, which FromJson resolves through FindCategoriesById.
      // Unstored ones are rebuilt from the uid, name and cookbook uid written below.
      a["categories"] = Categories.Where(a => !CategoryUtils.IsUnordered(a)).Select(a => a.Id).ToList();
      a["new_categories"] = Categories
        .Where(new Func<RecipeCategory, bool>(CategoryUtils.IsUnordered))
        .Select(a => new OrderedDictionary()
        {
          ["uid"] = a.Uid,
          ["name"] = a.Name,
          ["cookbook_uid"] = a.CookbookUid
        })
        .ToList();
      // Omitted when Nutrition is null. Nutrient keys use IngredientUnits.GetName so
      // ParseNutrition can map each name back to its NutritionField.
      if (Nutrition != null)
        a["nutritional_info"] = new OrderedDictionary()
        {
          ["nutritions"] = Nutrition.NutrientValues.ToDictionary(p => IngredientUnits.GetName(p.Key), p => p.Value),
          ["calories"] = Nutrition.ServingSize,
          ["serving_number"] = Nutrition.ServingGrams,
          ["serving_size"] = Nutrition.Servings,
          ["serving"] = Nutrition.Overrides
        };
      return JsonConvert.SerializeObject(a);
    }

    /// <summary>
    /// Writes every entry in list order, flagged ones included. It writes nothing when the list is
    /// null or empty, and FromJson then yields an empty list.
    /// </summary>
    private void WriteEntries(OrderedDictionary a)
    {
      if (Entries == null || Entries.Count <= 0)
        return;
      List<OrderedDictionary> ordictList = new List<OrderedDictionary>();
      foreach (RecipePhoto entry in Entries)
      {
        var ordict = EntryToDictionary(entry);
        ordictList.Add(ordict);
      }
      a["steps"] = ordictList;
    }

    /// <summary>
    /// Starts from the entry's own ToDictionary and adds or overwrites keys that ParseEntry reads.
    /// </summary>
    private static OrderedDictionary EntryToDictionary(RecipePhoto a)
    {
      var ordict = a.ToDictionary();
      ordict["step_uid"] = a.Id;
      ordict["graphic"] = a.Status;
      ordict["ingredients"] = a.DownloadError;
      ordict["is_section"] = a.IsDownloaded;
      ordict["is_header"] = a.IsDownloadErrored;
      ordict["optional"] = a.IsUploaded;
      ordict["owned"] = a.IsPendingDeletion;
      ordict["note"] = a.IsSynced;

      return ordict;
    }

    /// <summary>
    /// Same shape as one element of steps. ParseEntryJson reverses it.
    /// </summary>
    public static string SerializeEntry(RecipePhoto a) => JsonConvert.SerializeObject(EntryToDictionary(a));

    /// <summary>
    /// Serving fields use nullable casts, so a missing key gives null rather than an exception.
    /// Nutrient names are matched back by scanning IngredientUnits.AllUnits.
    /// </summary>
    private static NutrientSet ParseNutrition(Newtonsoft.Json.Linq.JObject a)
    {
      NutrientSet result = new()
      {
        ServingSize = (string)a["calories"],
        ServingGrams = (double?)a["serving_number"],
        Servings = (double?)a["serving_size"],
        Overrides = (string)a["serving"]
      };
      if (a["nutritions"] is Newtonsoft.Json.Linq.JObject nutritions)
      {
        foreach (var prop in nutritions.Properties())
        {
          // Casting to a nullable makes FirstOrDefault return null, rather than the enum's default
          // member, when no unit has this name, so unknown names are skipped.
          NutritionField? indgr = IngredientUnits.AllUnits.Where(u => IngredientUnits.GetName(u) == prop.Name).Cast<NutritionField?>().FirstOrDefault();

          if (!indgr.HasValue)
            continue;

          // A nutrient written as null is left out of the parsed set.
          var value = (double?)prop.Value;
          if (value.HasValue)
            result.NutrientValues[indgr.Value] = value.Value;
        }
      }
      return result;
    }

    /// <summary>
    /// The non-nullable casts (recipe_uid, rating, note, graphic, cookbook) throw when their key is
    /// missing or null, so a snapshot must contain them.
    /// </summary>
    public static RecipeEditor FromJson(string a)
    {
      var b = Newtonsoft.Json.Linq.JObject.Parse(a);
      // The parameterless constructor gives a blank Recipe4, so no store lookup happens for the
      // recipe, and both lists start empty.
      RecipeEditor result = new();
      var f = b["recipe"];
      Recipe4 recipe = new()
      {
        Id = (long)f["recipe_uid"],
        Name = (string)f["name"],
        Uid = (string)f["uid"],
        SyncHash = (string)f["custom_uid"],
        Status = (string)f["type"],
        PrepTime = (string)f["prep_time"],
        CookTime = (string)f["cook_time"],
        TotalTime = (string)f["total_time"],
        Servings = (string)f["servings"],
        Difficulty = (string)f["difficulty"],
        Description = (string)f["properties"],
        Ingredients = (string)f["nutrition"],
        Directions = (string)f["nutritional_info"],
        Notes = (string)f["notes"],
        NutritionalInfo = (string)f["directions"],
        Source = (string)f["source"],
        SourceUrl = (string)f["source_url"],
        Rating = (long)f["rating"],
        IsSynced = (bool)f["note"],
        InTrash = ((bool?)f["created_hint"]).GetValueOrDefault(),
        IsPinned = ((bool?)f["created_first"]).GetValueOrDefault(),
        OnFavorites = ((bool?)f["created_last"]).GetValueOrDefault(),
        Scale = (string)f["photo_filename"],
        SelectedIngredients = (string)f["cookbook_name"],
        SelectedDirection = (string)f["cookbook_full"],
        Photo = (string)f["photo_hash"],
        PhotoHash = (string)f["photo_hash_md5"],
        PhotoLarge = (string)f["photo"],
        ImageUrl = (string)f["photo_url"],
        PhotoIsDownloaded = (bool)f["graphic"],
        PhotoIsUploaded = (bool)f["cookbook"],
        CookbookUid = (string)f["cookbook_uid"]
      };
      // Created is set only when the snapshot has it.
      var str = (string)f["created"];
      if (str != null)
        recipe.Created = DateHelper.ParseDate(str);
      result.Data = recipe;
      // For a stored recipe, the baseline comes from settings so that HasChanges and SaveAsync
      // compare against what is stored. The snapshot's nutrition below replaces only Nutrition,
      // not that baseline.
      if (recipe.Id != 0L)
        result.LoadNutrition();
      // When the snapshot has no nutrition, Nutrition keeps what LoadNutrition set, or null for an
      // unsaved recipe.
      if (b["nutritional_info"] is Newtonsoft.Json.Linq.JObject a1)
        result.Nutrition = ParseNutrition(a1);
      result.CookbookSelected = ((bool?)b["image"]).GetValueOrDefault();
      // The categories key must be present, because ToObject is called on it directly.
      var list = b["categories"].ToObject<List<long>>();
      result.Categories = Stores.RecipeCategories.FindCategoriesById(list.ToArray()).ToList();
      if (b["new_categories"] is Newtonsoft.Json.Linq.JArray jarray)
      {
        foreach (var jtoken in jarray)
        {
          RecipeCategory category = new();
          var uID = (string)jtoken["uid"];
          // The uid is assigned only when present, so a missing one leaves whatever a new
          // RecipeCategory starts with.
          if (uID != null)
            category.Uid = uID;
          category.Name = (string)jtoken["name"];
          category.CookbookUid = (string)jtoken["cookbook_uid"];
          result.Categories.Add(category);
        }
      }

      var list2 = new List<RecipePhoto>();
      // A missing steps key leaves Entries as an empty list.
      var jToken = b["steps"];
      if (jToken != null)
        list2 = ParseEntries(jToken);
      result.Entries = list2;

      // Tags are replaced only when image_urls is an array.
      if (b["image_urls"] is Newtonsoft.Json.Linq.JArray jArray)
        result.Tags = jArray.ToObject<List<string>>();

      result.ThumbnailPath = (string)b["image_filename"];
      result.ThumbnailPending = ((bool?)b["graphic"]).GetValueOrDefault();
      result.ThumbnailIsCached = ((bool?)b["skip_image_upload"]).GetValueOrDefault();
      return result;
    }

    /// <summary>
    /// Enumerates the token's children, so steps is read as an array of entry objects.
    /// </summary>
    private static List<RecipePhoto> ParseEntries(Newtonsoft.Json.Linq.JToken a)
    {
      var stepList = new List<RecipePhoto>();
      foreach (var jtoken in (IEnumerable<Newtonsoft.Json.Linq.JToken>)a)
      {
        var step = ParseEntry(jtoken);
        stepList.Add(step);
      }
      return stepList;
    }

    /// <summary>
    /// step_uid, sort_order and the boolean keys use non-nullable casts and must be present.
    /// </summary>
    private static RecipePhoto ParseEntry(Newtonsoft.Json.Linq.JToken a) =>
      new()
      {
        Id = (long)a["step_uid"],
        Uid = (string)a["recipe_uid"],
        RecipeUid = (string)a["direction_uid"],
        Status = (string)a["graphic"],
        FileName = (string)a["custom_uid"],
        Name = (string)a["name"],
        OrderFlag = (long)a["sort_order"],
        PhotoHash = (string)a["step_group"],
        DownloadError = (string)a["ingredients"],
        IsDownloaded = (bool)a["is_section"],
        IsDownloadErrored = (bool)a["is_header"],
        IsUploaded = (bool)a["optional"],
        IsPendingDeletion = (bool)a["owned"],
        IsSynced = (bool)a["note"]
      };

    public static RecipePhoto ParseEntryJson(string a) => ParseEntry(Newtonsoft.Json.Linq.JObject.Parse(a));

    /// <summary>
    /// Returns true if the recipe has any content.
    /// </summary>
    public bool HasData => ((IEnumerable<string>)new List<string>()
    {
      // A field counts when it is non-null and non-empty, so whitespace alone counts. Source and
      // SourceUrl are not listed, so a recipe holding only a source reports false.
      Data.Name,
      Data.Description,
      Data.Ingredients,
      Data.Directions,
      Data.NutritionalInfo,
      Data.Notes,
      Data.PrepTime,
      Data.CookTime,
      Data.TotalTime,
      Data.Servings,
      Data.Difficulty
    }).Any(a => !string.IsNullOrEmpty(a)) || Data.Rating > 0L || Data.Photo != null || SortedEntries.Count > 0 || Categories.Count > 0;

    /// <summary>
    /// Called prior to Save to determine if a save is required.
    /// </summary>
    /// <returns></returns>
    public bool HasChanges()
    {
      // When Data.Id is 0 nothing is loaded, b stays null, and fields are compared with a blank
      // Recipe4, so any non-empty field on a new recipe counts as a change.
      var b = IsExisting ? null : Stores.MealGroupService.GetById(Data.Id);
      var c = b ?? new Recipe4();
      
      // Short fields are compared after ToCleanText with null read as "", so null and "" are
      // equal, and anything ToCleanText strips does not count.
      if (new (string, string)[]
      {
        (Data.Name, c.Name),
        (Data.PrepTime, c.PrepTime),
        (Data.CookTime, c.CookTime),
        (Data.TotalTime, c.TotalTime),
        (Data.Servings, c.Servings),
        (Data.Difficulty, c.Difficulty),
        (Data.Source, c.Source),
        (Data.SourceUrl, c.SourceUrl)
      }.Any(((string x, string y) a) => StringExtensions.ToCleanText((string)(a.Item1 ?? (string) "")) != StringExtensions.ToCleanText((string)(a.Item2 ?? (string) ""))))
        return true;
      // Long fields go through NormalizeText. Example: "Salt\r", "Salt\n" and "Salt" all become
      // "Salt" and compare equal.
      if (new (string, string)[]
      {
        (Data.Description, c.Description),
        (Data.Ingredients, c.Ingredients),
        (Data.Directions, c.Directions),
        (Data.Notes, c.Notes),
        (Data.NutritionalInfo, c.NutritionalInfo)
      }.Any(((string x, string y) a) => NormalizeText(a.Item1) != NormalizeText(a.Item2)))
        return true;
      if (Data.Rating != c.Rating)
        return true;
      // The cookbook is compared only against a stored recipe.
      if (b != null && NormalizeText(Data.CookbookUid) != NormalizeText(b.CookbookUid))
        return true;
      // Categories are compared as sets of uids, so order and duplicates do not matter. An unsaved
      // recipe compares with an empty set, so any category counts as a change.
      var source = Categories.Select(a => a.Uid);
      var enumerable = b == null ? Enumerable.Empty<string>() : Stores.MealGroupService.GetRecipeCategories(b);
      if (!new HashSet<string>(source).SetEquals(enumerable)) {
        return true;
      }
      // An unsaved recipe compares with null, so any nutrition counts as a change.
      var vQ = b != null ? Stores.Settings.GetSettingValue(b.Uid) : null;
      if (!NutrientSet.AreEqual(Nutrition, vQ)) {
        return true;
      }
      // A pending self-owned thumbnail counts as a change without comparing files.
      if (ThumbnailPending || Data.Photo != c.Photo) {
        return true;
      }
      return HasEntryChanges(b);
    }

    private static string NormalizeText(string a)
    {
      return (a ?? "").Replace("\r", "\n").Trim();
    }

    /// <summary>
    /// An entry missing from the store is a change only if it is new (Id 0) and not flagged. A
    /// stored entry is a change if it is flagged, renamed, or its PhotoHash differs ignoring case.
    /// </summary>
    private bool HasEntryChanges(Recipe4 a)
    {
      var list = a != null ? Stores.PhotoMapper.GetItemsByName(a.Uid).ToList() : new();
      foreach (var entry in this.Entries)
      {
        var indir = list.Find(a => a.Uid == entry.Uid);
        if (indir == null)
        {
          if (entry.Id == 0L && !entry.IsPendingDeletion)
            return true;
        }
        else if (entry.IsPendingDeletion || (entry.Name ?? "") != (indir.Name ?? "") || !string.Equals(entry.PhotoHash, indir.PhotoHash, StringComparison.OrdinalIgnoreCase))
          return true;
      }
      // Order check: the visible entries that are also stored, in editor order, are compared with
      // those same entries in stored order. Example: stored A(0), B(1); the editor has B at 0 and
      // A at 1; the sequences B,A and A,B differ, so it returns true.
      var uids = new HashSet<string>(Entries.Select(q => q.Uid));
      var fdbCached = SortedEntries.Select(a => a.Uid).Where(a => list.Any(a2 => a2.Uid == a));
      var fdbNew =
        (from q in list
        where uids.Contains(q.Uid)
        orderby q.OrderFlag, q.Uid
        select q.Uid);
      return !fdbCached.SequenceEqual(fdbNew);
    }

    /// <summary>
    /// Return the error message if there is a duplicate. Return null if no problem.
    /// </summary>
    /// <returns></returns>
    public string GetCopyLabel()
    {
      // The duplicate lookup runs only when Data.Id is 0; otherwise the result is null. It matches
      // name and source, excluding Data.Uid, and formats a resource string with the found recipe's
      // name.
      if (!IsExisting)
        return null;
      var indq = Stores.MealGroupService.FindRecipeByNameAndSource(Data.Name, Data.Source, Data.Uid);
      return indq == null ? null : string.Format(Strings.CookbookSummaryText, indq.Name);
    }

    /// <summary>
    /// Builds a new unsaved editor. A derived recipe is reloaded by id first, so the fields below
    /// come from the stored record.
    /// </summary>
    public static RecipeEditor CreateCopy(Recipe4 a)
    {
      RecipeEditor result = new RecipeEditor();
      if (a.IsDerived)
        a = Stores.MealGroupService.GetById(a.Id);
      result.Data.Name = string.Format(Strings.ProcessingText, a.Name);
      result.Data.Description = a.Description;
      result.Data.Ingredients = a.Ingredients;
      result.Data.Directions = a.Directions;
      result.Data.Notes = a.Notes;
      result.Data.NutritionalInfo = a.NutritionalInfo;
      result.Nutrition = Stores.Settings.GetSettingValue(a.Uid);
      result.Data.PrepTime = a.PrepTime;
      result.Data.CookTime = a.CookTime;
      result.Data.TotalTime = a.TotalTime;
      result.Data.Servings = a.Servings;
      result.Data.Difficulty = a.Difficulty;
      result.Data.Rating = a.Rating;
      result.Data.Source = a.Source;
      result.Data.SourceUrl = a.SourceUrl;
      // CookbookSelected is set so SaveAsync keeps this cookbook instead of applying the landing
      // one. When the mapped cookbook differs from the source's, categories are re-created in the
      // default cookbook.
      result.Data.CookbookUid = PurchaseAccess.GetCookbookName(a.CookbookUid);
      result.CookbookSelected = true;
      result.Categories = Stores.RecipeCategories.GetCategoriesForIngredient(a).ToList();
      if (!Paprika.Shared.Models.Cookbook.SameCookbook(result.Data.CookbookUid, a.CookbookUid))
      {
        var cookbook = CookbookManager.Instance.GetOrCreateDefaultCookbook();
        result.Categories = result.Categories.Select(a => CookbookManager.Instance.GetOrCreateCategory(a, cookbook)).ToList();
      }
      // Only downloaded entries are copied. Each copy has Id 0, the new recipe's uid and the
      // upload flag cleared, so SaveAsync treats it as new. copy.FileName is read after CopyFile
      // to relink PhotoLarge.
      foreach (var entry in Stores.PhotoMapper.GetItemsByName(a.Uid))
      {
        if (entry.IsDownloaded)
        {
          RecipePhoto copy = new()
          {
            IsDownloaded = true,
            IsUploaded = false,
            RecipeUid = result.Data.Uid,
            OrderFlag = entry.OrderFlag,
            Name = entry.Name,
            PhotoHash = entry.PhotoHash
          };
          ImageService.Instance.CopyFile(entry, copy);
          if (a.PhotoLarge != null && entry.FileName == a.PhotoLarge)
            result.Data.PhotoLarge = copy.FileName;
          result.Entries.Add(copy);
        }
      }
      // The main photo is copied only when present and downloaded. It gets a fresh unique name and
      // ThumbnailPending, so the new recipe owns that file.
      if (a.Photo != null && a.PhotoIsDownloaded)
      {
        result.ThumbnailPending = true;
        result.Data.ImageUrl = a.ImageUrl;
        result.Data.PhotoIsDownloaded = true;
        result.Data.PhotoIsUploaded = false;
        result.Data.PhotoHash = a.PhotoHash;
        result.Data.Photo = ImageService.Instance.CreateUniqueName();
        ImageService.Instance.CopySourceFile(a, result.Data);
      }
      return result;
    }

    /// <summary>
    /// The default cookbook is stored as a null uid. When b is true, categories are adapted to the
    /// new cookbook; otherwise they are cleared.
    /// </summary>
    public void ChangeCookbook(Paprika.Shared.Models.Cookbook a, bool b)
    {
      Data.CookbookUid = a.IsDefault ? null : a.Uid;
      CookbookSelected = true;
      if (b)
        Categories = Categories.Select(d => AdaptCategory(d, a)).ToList();
      else
        Categories = new();
    }

    /// <summary>
    /// Adjust the category to the given cookbook.
    /// </summary>
    private RecipeCategory AdaptCategory(RecipeCategory a, Paprika.Shared.Models.Cookbook b)
    {
      // Stored categories are mapped with GetOrCreateCategory. An unstored one is matched by
      // cleaned name in the target cookbook; failing that, the same object is retargeted in place.
      if (!CategoryUtils.IsUnordered(a))
        return CookbookManager.Instance.GetOrCreateCategory(a, b);
      var ind = Stores.RecipeCategories.FindCategory(StringExtensions.ToCleanText(a.Name), null, b);
      if (ind != null)
        return ind;
      a.CookbookUid = (b.IsDefault ? null : b.Uid);
      return a;
    }

    public void NormalizeCategories() => CategoryUtils.AssignOrderFlags(Categories);

    /// <summary>
    /// Stored recipes (Id &gt; 0) publish as Custom, and new ones as the default kind. New recipes
    /// get Created truncated to the second and, without an explicit choice, the landing cookbook's
    /// uid, with the default cookbook left as null.
    /// </summary>
    public async Task SaveAsync()
    {
      ListKind kind = Data.Id > 0L ? ListKind.Custom : default;
      if (kind == default)
      {
        Data.Created = new DateTime?(DateTimeExtensions.TruncateToSecond(DateTime.Now));
        if (!CookbookSelected)
        {
          Paprika.Shared.Models.Cookbook landingCookbook = LandingCookbook;
          if (!landingCookbook.IsDefault)
          {
            Data.CookbookUid = landingCookbook.Uid;
          }
        }
      }

      // FillEmptyFields runs first so CleanFields receives strings, not nulls. NormalizeCategories
      // runs before UpdateCategories so the stored links follow the assigned order.
      FillEmptyFields();
      CleanFields();
      NormalizeCategories();
      UpdateCategories();
      // Entries are saved before the recipe because SaveEntriesAsync can clear Data.PhotoLarge
      // when a new entry's file is missing, and that change must reach the Save below.
      await SaveEntriesAsync();
      UpdateThumbnail();
      // Only a stored recipe has a saved upload state to restore.
      if (kind == ListKind.Custom)
        RestorePhotoUploadState();
      Data.NormalizeTimes();

      if (!NutrientSet.AreEqual(Nutrition, originalNutrition))
      {
        Stores.Settings.SetSetting(Data.Uid, Nutrition);
        originalNutrition = Nutrition?.Clone();
      }
      
      Stores.MealGroupService.Save(Data, true);
      MessageBus.Instance.Publish<ItemAssignment>(new(Data, kind, true), typeof(Recipe4));
      // Runs last, after UpdateThumbnail has committed the photo.
      ImageService.Instance.DeleteItemFolder(Data.Uid);
    }

    /// <summary>
    /// Keeps the stored upload flag when name and hash match the stored photo. It skips self-owned
    /// pending photos and recipes with no photo, whose flags the image methods already set.
    /// </summary>
    private void RestorePhotoUploadState()
    {
      if (ThumbnailPending || Data.Photo == null)
        return;
      Recipe4 saved = Stores.MealGroupService.GetRecipeByUid(Data.Uid);
      if (saved != null && saved.Photo == Data.Photo && saved.PhotoHash == Data.PhotoHash)
        Data.PhotoIsUploaded = saved.PhotoIsUploaded;
    }

    /// <summary>
    /// Same folder cleanup that SaveAsync does last.
    /// </summary>
    public void MarkCookbookDirty()
    {
      ImageService.Instance.DeleteItemFolder(Data.Uid);
    }

    /// <summary>
    /// Only the short fields are cleaned; long text keeps its formatting. When NormalizeUrl returns
    /// null, the cleaned text is kept.
    /// </summary>
    private void CleanFields()
    {
      Data.Name = StringExtensions.ToCleanText(Data.Name);
      Data.PrepTime = StringExtensions.ToCleanText(Data.PrepTime);
      Data.CookTime = StringExtensions.ToCleanText(Data.CookTime);
      Data.TotalTime = StringExtensions.ToCleanText(Data.TotalTime);
      Data.Servings = StringExtensions.ToCleanText(Data.Servings);
      Data.Difficulty = StringExtensions.ToCleanText(Data.Difficulty);
      Data.Source = StringExtensions.ToCleanText(Data.Source);
      Data.SourceUrl = StringExtensions.ToCleanText(Data.SourceUrl);
      Data.SourceUrl = StringExtensions.NormalizeUrl(Data.SourceUrl) ?? Data.SourceUrl;
    }

    /// <summary>
    /// Replaces nulls with "" in every text field, so the saved recipe holds empty strings.
    /// </summary>
    private void FillEmptyFields()
    {
      Data.Name = Data.Name ?? "";
      Data.PrepTime = Data.PrepTime ?? "";
      Data.CookTime = Data.CookTime ?? "";
      Data.TotalTime = Data.TotalTime ?? "";
      Data.Servings = Data.Servings ?? "";
      Data.Difficulty = Data.Difficulty ?? "";
      Data.Source = Data.Source ?? "";
      Data.SourceUrl = Data.SourceUrl ?? "";
      Data.Ingredients = Data.Ingredients ?? "";
      Data.Directions = Data.Directions ?? "";
      Data.Description = Data.Description ?? "";
      Data.Notes = Data.Notes ?? "";
      Data.NutritionalInfo = Data.NutritionalInfo ?? "";
    }

    /// <summary>
    /// Walks entries by OrderFlag, then Uid, and renumbers the kept ones from 0. Example: flags 0,
    /// 3 and 7 with the middle one flagged become 0 and 1. A stored-looking entry (Id non-zero)
    /// that is not found in the store is skipped and gets no number.
    /// </summary>
    private async Task SaveEntriesAsync()
    {
      var saved = Stores.PhotoMapper.GetItemsByName(Data.Uid).ToList();
      int order = 0;
      foreach (var entry in Entries.OrderBy(e => e.OrderFlag).ThenBy(e => e.Uid))
      {
        bool isNew = entry.Id == 0L;
        var existing = saved.Find(s => entry.Uid == s.Uid);
        if (!isNew && existing == null)
          continue;
        // A flagged entry is deleted and published with ListKind.Pantry, and it uses no order
        // number.
        if (entry.IsPendingDeletion)
        {
          entry.DeleteEntity();
          MessageBus.Instance.Publish<ItemAssignment>(new(entry, ListKind.Pantry, true), typeof(RecipePhoto));
          continue;
        }
        // The hash counts as changed only when both files exist and a stored record has a
        // different hash.
        bool hashChanged = ImageService.Instance.HasBothFiles(entry) && existing != null && entry.PhotoHash != existing.PhotoHash;
        // A new entry without a cached file is logged and skipped. If it was the thumbnail source,
        // PhotoLarge is cleared so the recipe does not point at it.
        if (isNew && ImageService.Instance.FindCachedFilePath(entry) == null)
        {
          TraceLog.LogError($"WARNING: Photo file missing '{entry.Uid}' for '{Data.Uid}'");
          if (Data.PhotoLarge == entry.FileName)
            Data.PhotoLarge = null;
          continue;
        }
        if (isNew || hashChanged)
          entry.PhotoHash = await ImageService.Instance.ReencodeStoredFileAsync(entry);
        // A changed image must upload again. Otherwise the stored flag is carried over.
        if (hashChanged)
          entry.IsUploaded = false;
        else if (existing != null)
          entry.IsUploaded = existing.IsUploaded;
        entry.OrderFlag = order;
        // When isNew is false, existing is non-null because such entries were skipped above.
        // Unchanged stored entries are neither saved nor published.
        if (isNew || entry.OrderFlag != existing.OrderFlag || entry.Name != existing.Name || hashChanged)
        {
          Stores.PhotoMapper.Save(entry, true);
          MessageBus.Instance.Publish<ItemAssignment>(new(entry, isNew ? default : ListKind.Custom, true), typeof(RecipePhoto));
        }
        order++;
      }
    }
    #region Image Stuff

    /// <summary>
    /// The photo is released first so its file is deleted or deferred before the fields are
    /// cleared.
    /// </summary>
    public void DeleteThumbnail()
    {
      ReleaseThumbnail();
      Data.Photo = null;
      Data.PhotoHash = null;
      Data.ImageUrl = null;
      Data.PhotoLarge = null;
      Data.PhotoIsDownloaded = false;
      Data.PhotoIsUploaded = false;
      ThumbnailPending = false;
    }

    /// <summary>
    /// A self-owned photo is shared with the tag folders and then deleted at once. Otherwise its
    /// name is recorded in ThumbnailPath, and UpdateThumbnail deletes it at save.
    /// </summary>
    private void ReleaseThumbnail()
    {
      if (this.Data.Photo == null)
        return;
      if (ThumbnailPending)
      {
        ShareWithTags(this.Data.Uid, this.Data.Photo);
        ImageService.Instance.DeleteFile(this.Data.Photo, this.Data.Uid, true);
      }
      else
      {
        this.ThumbnailPath = this.Data.Photo;
        this.ThumbnailIsCached = false;
      }
    }

    // Copies the entries and image state from another editor.
    public void CopyFrom(RecipeEditor a)
    {
      this.Entries = a.Entries;
      this.Data.Photo = a.Data.Photo;
      this.Data.PhotoHash = a.Data.PhotoHash;
      this.Data.ImageUrl = a.Data.ImageUrl;
      this.Data.PhotoLarge = a.Data.PhotoLarge;
      this.Data.PhotoIsDownloaded = a.Data.PhotoIsDownloaded;
      this.Data.PhotoIsUploaded = a.Data.PhotoIsUploaded;
      this.ThumbnailPath = a.ThumbnailPath;
      this.ThumbnailIsCached = a.ThumbnailIsCached;
      this.ThumbnailPending = a.ThumbnailPending;
      this.Tags = a.Tags;
    }

    /// <summary>
    /// Only flags the entry; SaveAsync deletes it. PhotoLarge is cleared when it named this entry's
    /// file, so the thumbnail link does not outlive the entry.
    /// </summary>
    public void MarkEntryDeleted(RecipePhoto a)
    {
      a.IsPendingDeletion = true;
      if (!(a.FileName == this.Data.PhotoLarge))
        return;
      this.Data.PhotoLarge = null;
    }

    /// <summary>
    /// The new image is written under a fresh name before the old one is released. The hash
    /// argument is stored in PhotoLarge, and the new photo is marked self-owned.
    /// </summary>
    public async Task AddThumbnailAsync(byte[] imageBytes, string url = null, string hash = null)
    {
      var indid = ImageService.Instance.CreateUniqueName();
      var str = await ImageService.Instance.SaveThumbnailAsync(imageBytes, Data.Uid, indid);
      ReleaseThumbnail();
      ThumbnailPending = true;
      Data.ImageUrl = url;
      Data.PhotoLarge = hash;
      Data.PhotoIsDownloaded = true;
      Data.PhotoIsUploaded = false;
      Data.Photo = indid;
      Data.PhotoHash = str;
    }

    /// <summary>
    /// True only when the entry's file is PhotoLarge and the image service finds the recipe's
    /// source file.
    /// </summary>
    public bool IsThumbnailOf(RecipePhoto step)
    {
      return step?.FileName != null && Data.Photo != null && Data.PhotoLarge == step.FileName && ImageService.Instance.FindSourceFilePath(Data, ThumbnailPending) != null;
    }

    public async Task ClearThumbnailAsync(RecipePhoto step)
    {
      if (!IsThumbnailOf(step))
      {
        await RestoreThumbnailAsync(step);
      }
    }

    /// <summary>
    /// Makes the entry's image the recipe photo. If the download fails, it throws
    /// FileNotFoundException with a resource message and the file name before any field changes.
    /// The old photo is then deleted or deferred, the same way ReleaseThumbnail does it.
    /// </summary>
    public async Task RestoreThumbnailAsync(RecipePhoto step)
    {
      var oldCuid = this.Data.Photo;
      var wasMyThumbnail = this.ThumbnailPending;

      if (!await ImageService.Instance.TryDownloadSourceAsync(step, Data))
        throw new FileNotFoundException(Strings.YouTubeText, step?.FileName);

      if (oldCuid != null)
      {
        if (wasMyThumbnail)
        {
          ShareWithTags(Data.Uid, oldCuid);
          ImageService.Instance.DeleteFile(oldCuid, Data.Uid, true);
        }
        else
        {
          this.ThumbnailPath = oldCuid;
          this.ThumbnailIsCached = false;
        }
      }

      ThumbnailPending = true;
    }

    // Confirm and update the thumbnail logic as required.
    private void UpdateThumbnail()
    {
      // A photo whose source file is missing is dropped when it is self-owned or the recipe is
      // unsaved. Its fields and the pending flag are cleared.
      if (Data.Photo != null && (ThumbnailPending || Data.Id == 0L) && ImageService.Instance.FindSourceFilePath(Data, ThumbnailPending) == null)
      {
        TraceLog.LogError($"WARNING: Graphic missing '{Data.Photo}' for '{Data.Uid}'");
        Data.Photo = null;
        Data.PhotoHash = null;
        Data.PhotoLarge = null;
        Data.PhotoIsDownloaded = false;
        Data.PhotoIsUploaded = false;
        ThumbnailPending = false;
        
      }
      // Nothing to commit or delete when the deferred path equals the current photo, including
      // when both are null.
      if (ThumbnailPath == Data.Photo)
        return;
      if (ThumbnailPath != null)
        ImageService.Instance.DeleteFile(ThumbnailPath, Data.Uid, ThumbnailIsCached);
      if (Data.Photo != null)
        ImageService.Instance.CommitSource(Data);
      // Local file URLs are not kept as the image URL.
      if (Data.ImageUrl?.Contains("file://") ?? false)
        Data.ImageUrl = null;
    }

    // Stores the image (bitmap or bytes) as a new entry.
    public async Task<RecipePhoto> AddPhotoAsync(object bemp, ImageService.ExifOrientation sizeMode = ImageService.ExifOrientation.Normal, bool addToList = true)
    {
      // The new entry is appended at NextOrder with label NextEntryName. Only BitmapSource and
      // byte[] inputs are saved here.
      RecipePhoto iwNew = null;
      if (bemp != null) {
        iwNew = new()
        {
          IsDownloaded = true,
          IsUploaded = false,
          RecipeUid = Data.Uid,
          OrderFlag = NextOrder,
          Name = NextEntryName
        };
        // Computed before Entries.Add, because the added entry itself would make HasNoContent
        // false.
        var stepAdded = HasNoContent && addToList;
        string str = null;
        if (bemp is BitmapSource src)
          str = await ImageService.Instance.SaveImageBitmapAsync(src, iwNew.RecipeUid, iwNew.FileName, sizeMode);
        else if (bemp is byte[] bytes1)
          str = await ImageService.Instance.SaveImageBytesAsync(bytes1, iwNew.RecipeUid, iwNew.FileName, sizeMode, true);
        iwNew.PhotoHash = str;
        Entries.Add(iwNew);
        if (stepAdded)
          await RestoreThumbnailAsync(iwNew);
      }
      return iwNew;
    }

    /// <summary>
    /// A caller whose argument is typed as BitmapSource binds to this overload instead of the
    /// object one.
    /// </summary>
    public async Task<RecipePhoto> AddPhotoAsync(BitmapSource bemp, ImageService.ExifOrientation sizeMode = ImageService.ExifOrientation.Normal, bool addToList = true)
    {
      RecipePhoto iwNew = null;
      if (bemp != null)
      {
        iwNew = new()
        {
          IsDownloaded = true,
          IsUploaded = false,
          RecipeUid = Data.Uid,
          OrderFlag = NextOrder,
          Name = NextEntryName
        };
        var stepAdded = HasNoContent && addToList;
        var s = await ImageService.Instance.SaveImageBitmapAsync(bemp, iwNew.RecipeUid, iwNew.FileName, sizeMode);
        iwNew.PhotoHash = s;
        Entries.Add(iwNew);
        if (stepAdded)
          await RestoreThumbnailAsync(iwNew);
      }
      return iwNew;
    }

    /// <summary>
    /// The hash comes from SaveStreamAndHashAsync, which receives the whole entry.
    /// </summary>
    public async Task<RecipePhoto> AddStreamAsync(Stream stream, bool addToList = true)
    {
      RecipePhoto iwNew = null;
      if (stream != null)
      {
        iwNew = new()
        {
          IsDownloaded = true,
          IsUploaded = false,
          RecipeUid = Data.Uid,
          OrderFlag = NextOrder,
          Name = NextEntryName
        };
        var stepAdded = HasNoContent && addToList;
        var s = await ImageService.Instance.SaveStreamAndHashAsync(stream, iwNew);
        iwNew.PhotoHash = s;
        Entries.Add(iwNew);
        if (stepAdded)
          await RestoreThumbnailAsync(iwNew);
      }
      return iwNew;
    }

    // Replaces the entry's image when its hash changes.
    public async Task SetEntryPhotoAsync(RecipePhoto step, byte[] bytes)
    {
      // Null or empty input is ignored. The hash is compared ignoring case; when it differs, the
      // old file is shared with tag folders before being overwritten. If this entry is the
      // thumbnail source, the thumbnail is refreshed.
      if (step != null && bytes != null && bytes.Length != 0)
      {
        var hash = ImageService.Instance.ComputeSha256Hex(bytes);
        if (!StringExtensions.EqualsIgnoreCase(hash, step.PhotoHash))
        {
          ShareWithTags(step.RecipeUid, step.FileName);
          ImageService.Instance.SaveBytes(bytes, step);
          step.PhotoHash = hash;
          if (Data.PhotoLarge == step.FileName)
            await RestoreThumbnailAsync(step);
        }
      }
    }

    #endregion

    private void UpdateCategories()
    {
      // Uids are diffed as sets. Example: stored {A,B} and editor {B,C} call SetRecipeValue for A
      // and SetRecipeField for C.
      HashSet<string> oldcat = new HashSet<string>(Stores.MealGroupService.GetRecipeCategories(Data));
      HashSet<string> newcat = new HashSet<string>(Categories.Select(a => a.Uid));

      if (oldcat != newcat)
      {
        foreach (var irn in oldcat.Except(newcat))
          Stores.MealGroupService.SetRecipeValue(Data, irn);
        foreach (var irn in newcat.Except(oldcat))
          Stores.MealGroupService.SetRecipeField(Data, irn);
      }
    }

    /// <summary>
    /// Uses HasContent rather than IsNullOrEmpty, and looks at fewer fields than HasData.
    /// </summary>
    public bool HasBasicInfo => new[] { Data.Name, Data.PrepTime, Data.CookTime, Data.TotalTime, Data.Servings, Data.Ingredients, Data.Directions }
      .Any(a => StringExtensions.HasContent(a));

    /// <summary>
    /// Uses only the first imported recipe. Archived means replace; otherwise existing text is kept
    /// and imported lines are appended.
    /// </summary>
    public void ApplyImport(RecipeCollection collection, ItemState state = ItemState.Active)
    {
      var b = collection?.Recipes?.FirstOrDefault();
      if (b == null)
        return;
      bool replace = state == ItemState.Archived;
      Data.Name = MergeText(Data.Name, b.Name, replace);
      Data.PrepTime = MergeText(Data.PrepTime, b.PrepTime, replace);
      Data.CookTime = MergeText(Data.CookTime, b.CookTime, replace);
      Data.TotalTime = MergeText(Data.TotalTime, b.TotalTime, replace);
      Data.Servings = MergeText(Data.Servings, b.Servings, replace);
      Data.Ingredients = MergeLines(Data.Ingredients, b.Ingredients, Environment.NewLine, replace);
      Data.Directions = MergeLines(Data.Directions, b.Instructions, Environment.NewLine, replace);
    }

    private static string MergeText(string a, string b, bool c)
    {
      // Example: with c false, a "Soup" and b "Stew" returns "Soup". With a empty, it returns
      // cleaned "Stew". Without content in b, it returns a unchanged.
      return !c && StringExtensions.HasContent(a) || !StringExtensions.HasContent(b) ? a : StringExtensions.ToCleanText(b);
    }

    private static string MergeLines(string a, IEnumerable<string> b, string c, bool d)
    {
      // Example: a "x", lines [" y ", "", "z"], c a newline, d false: cleaned lines "y" and "z"
      // are appended, giving "x", "y", "z" on separate lines. With no usable lines, a is returned.
      var list = (b ?? System.Linq.Enumerable.Empty<string>())
        .Select(d => StringExtensions.ToCleanText(d))
        .Where(d => StringExtensions.HasContent(d))
        .ToList();
      if (list.Count == 0)
        return a;
      var str = string.Join(c, (IEnumerable<string>)list);
      return !d && StringExtensions.HasContent(a) ? (a + c + str).Trim() : str;
    }

    public void AddTag(string a)
    {
      // Null and duplicate tags are ignored.
      if (a == null)
        return;
      if (Tags.Contains(a))
        return;
      Tags.Add(a);
    }

    public void UnlinkTag(string a)
    {
      // Files in the tag's folder are resolved before the tag is dropped.
      if (a == null)
        return;
      ImageService.Instance.ResolveFolderFiles(Data.Uid, a);
      Tags.Remove(a);
    }

    public void DeleteTag(string a)
    {
      // Deletes the tag's folder for this recipe, then drops the tag.
      if (a == null)
        return;
      ImageService.Instance.DeleteItemDirectory(Data.Uid, a);
      Tags.Remove(a);
    }

    /// <summary>
    /// Called before a file is deleted or overwritten. It does nothing when there are no tags.
    /// </summary>
    private void ShareWithTags(string a, string b)
    {
      if (Tags.Count <= 0)
        return;
      ImageService.Instance.ShareFileAcrossFolders(a, b, Tags);
    }
  }
}
