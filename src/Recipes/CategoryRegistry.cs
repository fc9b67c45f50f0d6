/*
 * Maps meal plan entries to category records (ApiResponse), creating and saving one per SlotTime
 * when none exists, and groups entries by category or by date and then category. Instance builds
 * the registry once. Its constructor makes sure the four default slot categories exist and then
 * loads a filtered cache. ResolveCategory checks an entry's TypeUid against the cache first, then
 * the store, and MealPlanEntry falls back to its OriginalType slot. The grouping methods use
 * OrderedDictionary, so groups keep the order in which they were first seen.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace Recipes;

internal class CategoryRegistry
{
    /// <summary>
    /// Filled by LoadCache and queried by key in ResolveCategory(string) before the store is asked.
    /// </summary>
    private NameSortKind<ApiResponse> categoryCache;

    public static CategoryRegistry Instance => lazyInstance.Value;
    /// <summary>
    /// Lazy's default mode runs the factory once, even when the first calls to Instance are
    /// concurrent.
    /// </summary>
    private static readonly Lazy<CategoryRegistry> lazyInstance =
        new Lazy<CategoryRegistry>(() => new CategoryRegistry());
    public CategoryRegistry()
        : base()
    {
        // Add default flags
        GetOrCreateCategory(ApiResponse.SlotTime.Morning);
        GetOrCreateCategory(ApiResponse.SlotTime.Midday);
        GetOrCreateCategory(ApiResponse.SlotTime.Evening);
        GetOrCreateCategory(ApiResponse.SlotTime.Anytime);
        LoadCache();
    }

    private void LoadCache()
    {
        AisleOrderFilter filter = new AisleOrderFilter();
        // The same filter drives both the fetch and the cache, so the cache starts out matching
        // what was fetched.
        List<ApiResponse> categories = Stores.Devices.Fetch(filter);
        categoryCache = new NameSortKind<ApiResponse>(filter);
        categoryCache.ProcessResults(categories);
        categoryCache.RegisterListener();
    }
    public ApiResponse ResolveCategory(MealPlanEntry item)
    {
        // This overload never returns null. An unresolved or missing TypeUid falls through to
        // GetOrCreateCategory, which either finds or saves a category. That matters for the
        // grouping methods, whose keys must be non-null.
        ApiResponse.SlotTime slot;
        if (item.TypeUid != null)
        {
            ApiResponse category = ResolveCategory(item.TypeUid);
            if (category != null) return category;
        }

        slot = (ApiResponse.SlotTime)item.OriginalType;
        return GetOrCreateCategory(slot);
    }

    /// <summary>
    /// Unlike the MealPlanEntry overload, there is no slot fallback here, so a null or unknown
    /// TypeUid yields null.
    /// </summary>
    public ApiResponse ResolveCategory(MealPlanEntry2 item)
    {
        if (item.TypeUid != null)
        {
            return ResolveCategory(item.TypeUid);
        }

        return null;
    }

    private ApiResponse ResolveCategory(string uid)
    {
        // The cache lookup comes first, and FindByName in the store is used only on a cache miss.
        var cached = categoryCache.FindByKey(uid);
        if(cached != null) return cached;

        return Stores.Devices.FindByName(uid);
    }

    public ApiResponse GetOrCreateCategory(ApiResponse.SlotTime itemType)
    {
        // An existing category for the slot is reused, so repeated calls save at most one record
        // per slot.
        var existing = Stores.Devices.FindByKind(itemType);
        if (existing != null) return existing;

        var flag = new ApiResponse();
        flag.Name = MealSlotExtensions.GetName(itemType);
        flag.OriginalType = (long)itemType;
        flag.OrderFlag = (long)itemType;
        // Uid is the SHA-256 hex of the slot name, so the same slot always gets the same Uid
        // across runs.
        flag.Uid = StringExtensions.ComputeSha256Hex(MealSlotExtensions.GetName(itemType));
        
        flag.Color = MealSlotExtensions.GetKey(itemType);
        flag.ExportTime = MealSlotExtensions.GetStartTimeSeconds(itemType);
        flag.ExportAllDay = MealSlotExtensions.IsAnytime(itemType);
        
        flag.Status = ResourceStrings.Lookup(7216);
        Stores.Devices.Save(flag);

        return flag;
    }


    /// <summary>
    /// Returns the order of the given category, or 3 when there is none.
    /// </summary>
    /// <param name="category"></param>
    /// <returns></returns>
    public long GetOrder(ApiResponse category)
    {
        // For categories made by GetOrCreateCategory, OriginalType and OrderFlag both hold the
        // slot's numeric value.
        return category?.OriginalType ?? 3L;
    }

    /// <summary>
    /// Returns the stored default category, falling back to the morning slot.
    /// </summary>
    /// <returns></returns>
    public ApiResponse GetDefaultCategory()
    {
        // The fallback can save a new morning category when none exists yet.
        return Stores.Devices.FindCurrent()
               ?? GetOrCreateCategory(ApiResponse.SlotTime.Morning);
    }

    public OrderedDictionary GroupByCategory(IEnumerable<MealPlanEntry> recipeItems)
    {
        // EntityUidComparer matches keys by Id, so two separately loaded objects with Id 5 share
        // one list, and the first object seen stays the key.
        var primaryGroups = new OrderedDictionary(new EntityUidComparer());

        foreach (var item in recipeItems)
        {
            var noteCategoryObj = ResolveCategory(item);

            // Contains followed by indexer assignment adds a group only once, and groups come out
            // in first-appearance order.
            if (!primaryGroups.Contains(noteCategoryObj))
                primaryGroups[noteCategoryObj] = new List<MealPlanEntry>();

            ((List<MealPlanEntry>)primaryGroups[noteCategoryObj]).Add(item);
        }

        return primaryGroups;
    }

    public OrderedDictionary GroupByDateAndCategory(IEnumerable<MealPlanEntry> recipeItems)
    {
        var primaryGroups = new OrderedDictionary();

        foreach (var item in recipeItems)
        {
            // Every entry must have a Date, or .Value throws. Truncating to the day puts 08:00 and
            // 19:30 on the same date into one group.
            var dateAccessed = DateTimeExtensions.TruncateToDate(item.Date.Value);

            if (!primaryGroups.Contains(dateAccessed))
                primaryGroups[dateAccessed] = new OrderedDictionary(new EntityUidComparer());

            var secondaryGroups = (System.Collections.Specialized.OrderedDictionary)primaryGroups[dateAccessed];

            var noteCategoryObj = ResolveCategory(item);

            if (!secondaryGroups.Contains(noteCategoryObj))
                secondaryGroups[noteCategoryObj] = new List<MealPlanEntry>();

            ((List<MealPlanEntry>)secondaryGroups[noteCategoryObj]).Add(item);
        }

        return primaryGroups;
    }
}
