/*
 * Loads items from Stores.Devices using the MealSource filter, processes them into a NameSortKind
 * built from that same filter, and only then publishes it as Collection.
 */
using System.Collections.Generic;

namespace Recipes;

/// <summary>
/// 加载条目树的数据并按筛选条件生成集合。
/// </summary>
public class TreeItemLoader : CollectionScreen<ApiResponse>
{
    public AisleOrderFilter MealSource { get; set; } = new AisleOrderFilter();

    protected override void PerformLoad()
    {
        List<ApiResponse> items = Stores.Devices.Fetch(MealSource);
        var collection = new NameSortKind<ApiResponse>(MealSource);
        collection.ProcessResults(items);
        Collection = collection;
    }
}
