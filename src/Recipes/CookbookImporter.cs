/*
 * Imports a shared recipe list or a whole shared cookbook from the API into the local stores,
 * using the JSON recipe handling inherited from JsonRecipeParser. Import picks the path from the
 * share's kind. A recipe list fetches each recipe by uid. A cookbook first fetches its recipe
 * uids, creates or revives the local cookbook, saves its categories, and then fetches each recipe.
 * Every API call blocks on its task, and a recipe whose fetch reports the service-unavailable code
 * is logged and skipped. Both paths call CheckLimit on the number of distinct new recipes before
 * fetching any recipe, and ImportRecipe checks again for each recipe.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Paprika.Shared.Models;

namespace Recipes;

internal class CookbookImporter : JsonRecipeParser
{
	/// <summary>
	/// Website shares go through ImportRecipes with the caller's list, not source.Recipes, and
	/// Cookbook shares go through source.Cookbook. Any other kind throws before any API call.
	/// </summary>
	public void Import(SharedItem source, List<UidNamePair> recipes)
	{
		switch (source.ItemKind)
		{
		case SourceKind.Website:
			ImportRecipes(source, recipes);
			break;
		case SourceKind.Cookbook:
			ImportCookbook(source);
			break;
		default:
			throw new Exception(Strings.EmptyListMessageText);
		}
	}

	private void ImportCookbook(SharedItem source)
	{
		// A cookbook share without its cookbook record throws before any request is made.
		if (source.Cookbook == null)
		{
			throw new Exception(Strings.WelcomeMessageText);
		}
		JArray recipeUids;
		try
		{
			// Blocking on Result wraps failures in AggregateException. Only the maintenance error
			// code becomes a plain exception here, and other failures propagate. A null response
			// becomes an empty array, so an empty cookbook still gets its cookbook and categories
			// saved.
			recipeUids = ApiClient.Instance.GetEvents(source.Uid, source.Cookbook.SharedUid).Result ?? new JArray();
		}
		catch (AggregateException aggregate) when (aggregate.GetBaseException() is ApiErrorException apiError && apiError.ErrorCode == ApiErrorException.MaintenanceCode)
		{
			throw new Exception(Strings.WelcomeMessageText);
		}
		// This count is taken before anything is saved, so a limit failure leaves no partial
		// cookbook. Duplicates count once: uids [a, b, a, c] with b already stored give 2.
		CheckLimit(CountNewRecipes(recipeUids.Select((JToken token) => (string)token)));
		// The local cookbook is looked up by the shared uid, which also becomes the Uid of a new
		// one, so repeated imports of the same share find it again.
		Cookbook cookbook = Stores.Cookbooks.FindByName(source.Cookbook.SharedUid);
		if (cookbook == null)
		{
			// Name prefers the shared name and falls back to the record's own name when the shared
			// name is null or empty. OrderFlag takes the next id from the cookbook store.
			cookbook = new Cookbook
			{
				Name = (string.IsNullOrEmpty(source.Cookbook.SharedName) ? source.Cookbook.Name : source.Cookbook.SharedName),
				SharedName = source.Cookbook.SharedName,
				Uid = source.Cookbook.SharedUid,
				OwnerUid = source.Cookbook.OwnerUid,
				OrderFlag = Stores.Cookbooks.NextId(),
				Created = DateHelper.ParseDate(source.Cookbook.Created)
			};
			Stores.Cookbooks.Save(cookbook);
			MessageBus.Instance.Publish(new ItemAssignment(cookbook, ListKind.Shopping, true), typeof(Cookbook));
		}
		else if (cookbook.Status == ResourceStrings.Lookup(15095))
		{
			// An existing cookbook whose status equals this looked-up value gets a fresh
			// OrderFlag, is saved with true and is announced like a new one. Any other existing
			// cookbook is left unchanged.
			cookbook.OrderFlag = Stores.Cookbooks.NextId();
			Stores.Cookbooks.Save(cookbook, true);
			MessageBus.Instance.Publish(new ItemAssignment(cookbook, ListKind.Shopping, true), typeof(Cookbook));
		}
		// Categories arrive as one flat array with parent links by uid. All uids are therefore
		// gathered in a first pass, so a parent is kept whether it appears before or after its
		// child.
		JArray categoryTokens = ApiClient.Instance.GetHistory(source.Uid, source.Cookbook.SharedUid).Result ?? new JArray();
		Dictionary<string, RecipeCategory> categories = new Dictionary<string, RecipeCategory>();
		HashSet<string> knownUids = new HashSet<string>();
		foreach (JToken token in categoryTokens)
		{
			string uid = (string)token[ResourceStrings.Lookup(15079)];
			if (!string.IsNullOrEmpty(uid))
			{
				knownUids.Add(uid);
			}
		}
		foreach (JToken token in categoryTokens)
		{
			string categoryUid = (string)token[ResourceStrings.Lookup(15079)];
			if (string.IsNullOrEmpty(categoryUid))
			{
				continue;
			}
			RecipeCategory category = Stores.RecipeCategories.FindByName(categoryUid);
			// This is decided before a missing category is created. The kind is Custom only for a
			// category that already existed and whose status differs from the looked-up value;
			// otherwise it is Shopping.
			ListKind kind = ((category != null && !(category.Status == ResourceStrings.Lookup(15095))) ? ListKind.Custom : ListKind.Shopping);
			if (category == null)
			{
				category = new RecipeCategory
				{
					Uid = categoryUid
				};
			}
			string parentUid = (string)token[ResourceStrings.Lookup(15075)];
			// A missing name becomes an empty string and a missing order becomes 0. The category
			// is re-pointed at this cookbook on every import.
			category.Name = (string)token[ResourceStrings.Lookup(14998)] ?? "";
			category.OrderFlag = (long?)token[ResourceStrings.Lookup(14995)] ?? 0;
			category.CookbookUid = cookbook.Uid;
			// A parent uid with no token of its own in this response is dropped to null.
			category.ParentUid = ((parentUid != null && knownUids.Contains(parentUid)) ? parentUid : null);
			Stores.RecipeCategories.Save(category, true);
			MessageBus.Instance.Publish(new ItemAssignment(category, kind, true), typeof(RecipeCategory));
			// The map is keyed by category uid for ImportRecipe. A uid that repeats in the array
			// is saved twice, and its later entry wins here.
			categories[categoryUid] = category;
		}
		foreach (JToken token in recipeUids)
		{
			// GetResult returns null for a service-unavailable reply, and that recipe is skipped
			// without being counted. assignCookbook is true, so existing recipes are also passed
			// to AssignCookbook.
			JObject recipeJson = GetResult(ApiClient.Instance.PostEvent(source.Uid, source.Cookbook.SharedUid, (string)token), (string)token);
			if (recipeJson != null)
			{
				ImportRecipe(recipeJson, cookbook.Uid, true, categories);
			}
		}
	}

	private void ImportRecipes(SharedItem source, List<UidNamePair> recipes)
	{
		if (recipes == null)
		{
			// A website share without a recipe list throws before any request is made.
			throw new Exception(Strings.PrintInstructionsText);
		}
		Cookbook current = CookbookManager.Instance.GetCurrentCookbook();
		// Recipes go to the current cookbook, or get a null cookbook uid when the current cookbook
		// is the default.
		string cookbookUid = (current.IsDefault ? null : current.Uid);
		CheckLimit(CountNewRecipes(recipes.Select((UidNamePair pair) => pair.Uid)));
		foreach (UidNamePair pair in recipes)
		{
			JObject recipeJson = GetResult(ApiClient.Instance.SendMessage(source.Uid, pair.Uid), pair.Uid);
			if (recipeJson != null)
			{
				// assignCookbook false means only new recipes receive the cookbook uid. Null
				// categories make ImportRecipe assign categories by name.
				ImportRecipe(recipeJson, cookbookUid, false, null);
			}
		}
	}

	private JObject GetResult(Task<JObject> task, string uid)
	{
		try
		{
			// Only the service-unavailable error code is caught, logged with the uid and turned
			// into null, so one failing recipe does not stop the batch. Every other failure
			// propagates.
			return task.Result;
		}
		catch (AggregateException aggregate) when (aggregate.GetBaseException() is ApiErrorException apiError && apiError.ErrorCode == ApiErrorException.ServiceUnavailableCode)
		{
			TraceLog.LogInfo(ResourceStrings.Lookup(14367) + uid + ResourceStrings.Lookup(14371) + apiError.Message);
			return null;
		}
	}

	private int CountNewRecipes(IEnumerable<string> uids)
	{
		// Distinct runs first, so a uid listed twice counts once. Each remaining uid costs one
		// RecipeExists lookup.
		return uids.Distinct().Count((string uid) => !Stores.MealGroupService.RecipeExists(uid));
	}

	protected void ImportRecipe(JObject recipeJson, string cookbookUid, bool assignCookbook = false, Dictionary<string, RecipeCategory> categories = null)
	{
		// Checked once per recipe, so cancellation stops the batch between recipes.
		ThrowIfCancelled();
		string uid = ReadImageName(recipeJson);
		// ReadImageName yields the recipe's uid here. Without it the recipe cannot be matched, so
		// it is logged and dropped and not counted.
		if (uid == null)
		{
			TraceLog.LogError(ResourceStrings.Lookup(14553));
			return;
		}
		// Only recipes not yet stored count against the limit. Re-importing an existing recipe
		// does not call CheckLimit.
		if (!Stores.MealGroupService.RecipeExists(uid))
		{
			CheckLimit(1);
		}
		Recipe4 recipe = FindOrCreateRecipe(uid, false);
		// A recipe counts as new when it has no database id or its status equals the looked-up
		// value. New recipes always get the cookbook uid; existing ones get it only when
		// assignCookbook is set.
		bool isNew = recipe.Id == 0L || recipe.Status == ResourceStrings.Lookup(14561);
		if (assignCookbook || isNew)
		{
			AssignCookbook(recipe, cookbookUid);
		}
		ApplyRecipeFields(recipe, recipeJson);
		string photoUrl = (string)recipeJson[ResourceStrings.Lookup(14489)];
		// With a photo URL, the thumbnail is updated only if the download returns data, so a
		// failed download leaves the current thumbnail. Without a URL, UpdateThumbnail gets null.
		if (photoUrl != null)
		{
			byte[] photoData = DownloadPhoto(photoUrl);
			if (photoData != null)
			{
				UpdateThumbnail(recipe, recipeJson, photoData);
			}
		}
		else
		{
			UpdateThumbnail(recipe, recipeJson, null);
		}
		JArray photoTokens = recipeJson[ResourceStrings.Lookup(14479)] as JArray;
		// Photos are parsed here but saved only after categories are set, and only when at least
		// one was kept.
		List<RecipePhoto> photos = ParsePhotos(recipe, photoTokens);
		if (categories != null)
		{
			// Cookbook imports match category uids against the categories just saved, and uids
			// missing from that map are ignored. Other imports assign categories by name within
			// the recipe's cookbook.
			if (recipeJson[ResourceStrings.Lookup(14526)] is JArray categoryUids)
			{
				foreach (JToken token in categoryUids)
				{
					string categoryUid = (string)token;
					if (categoryUid != null && categories.TryGetValue(categoryUid, out var category))
					{
						Stores.MealGroupService.SetRecipeField(recipe, category.Uid);
					}
				}
			}
		}
		else
		{
			JArray categoryNames = recipeJson[ResourceStrings.Lookup(14517)] as JArray;
			AssignCategories(recipe, categoryNames, GetCookbook(recipe));
		}
		if (photos != null && photos.Count > 0)
		{
			SaveImages(photos);
		}
		NormalizeRecipe(recipe, false);
		// The count grows only after normalising, so a recipe that throws earlier is not counted.
		ImportedCount++;
	}

	protected override List<RecipePhoto> ParsePhotos(Recipe4 recipe, JArray photoTokens)
	{
		// A missing photo array returns null before DeleteUnusedPhotos runs, so stored photos are
		// kept. An empty array passes an empty list on.
		if (photoTokens == null)
		{
			return null;
		}
		List<RecipePhoto> result = new List<RecipePhoto>();
		foreach (JToken token in photoTokens)
		{
			string uid = (string)token[ResourceStrings.Lookup(14179)];
			long orderFlag = (long)token[ResourceStrings.Lookup(14096)];
			string photoUrl = (string)token[ResourceStrings.Lookup(14297)];
			// A token whose uid fails the pattern check is logged with the recipe uid and skipped.
			if (!PatternMatcher.Matches(uid, false))
			{
				TraceLog.LogError(ResourceStrings.Lookup(14287) + recipe.Uid);
				continue;
			}
			RecipePhoto photo = Stores.PhotoMapper.FindByName(uid);
			// A photo already stored under this uid is updated in place without a download. A new
			// photo needs a URL and a usable file name, and is created only if the download
			// returns data.
			if (photo != null)
			{
				UpdatePhoto(photo, token, orderFlag);
			}
			else if (photoUrl != null)
			{
				string fileName = NormalizeImagePath((string)token[ResourceStrings.Lookup(14217)]);
				if (fileName == null)
				{
					TraceLog.LogError(ResourceStrings.Lookup(14252) + recipe.Uid);
					continue;
				}
				byte[] photoData = DownloadPhoto(photoUrl);
				if (photoData != null)
				{
					photo = CreatePhoto(recipe, token, uid, fileName, orderFlag, photoData);
				}
			}
			if (photo != null)
			{
				result.Add(photo);
			}
		}
		// Only kept photos are in this list, so skipped tokens and failed downloads are absent
		// from what DeleteUnusedPhotos receives.
		DeleteUnusedPhotos(recipe, result);
		return result;
	}

	protected virtual byte[] DownloadPhoto(string url)
	{
		try
		{
			return ImageService.Instance.DownloadBytesAsync(url, base.CancelToken).GetAwaiter().GetResult();
		}
		catch (Exception ex)
		{
			// ThrowIfCancelled runs before logging, so a cancelled run can end here instead of
			// being recorded as a failed download. Other errors are logged with the URL and return
			// null.
			ThrowIfCancelled();
			TraceLog.LogError(ResourceStrings.Lookup(13927) + url + ResourceStrings.Lookup(13866) + ex.Message);
			return null;
		}
	}
}

/// <summary>
/// Recipes or a cookbook shared with this account, as CookbookImporter reads them: the share's uid,
/// its kind and, for a cookbook, the shared cookbook's record or, for a recipe list, its recipes.
/// </summary>
public class SharedItem
{
	/// <summary>
	/// Import dispatches on this value; only Website and Cookbook are handled.
	/// </summary>
	public SourceKind ItemKind { get; set; }

	public string Uid { get; set; }

	/// <summary>
	/// Required for cookbook shares. Its SharedUid keys both the API calls and the local cookbook.
	/// </summary>
	public SharedCookbookRecord Cookbook { get; set; }

	public List<UidNamePair> Recipes { get; set; }

	/// <summary>
	/// Shown in the sharing list: the cookbook's name, or the names of the shared recipes.
	/// </summary>
	public string Name => Cookbook?.Name ?? string.Join(", ", Recipes?.Select(recipe => recipe.Name) ?? []);

	/// <summary>
	/// When the item was shared; the sharing list pages by it.
	/// </summary>
	public string Date { get; set; }
}
