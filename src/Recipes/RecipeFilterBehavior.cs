/*
 * Autocomplete filter that ignores the passed items and search settings and asks GroceryService
 * for catalog entries matching the typed text; null or empty text yields an empty list.
 */
using System.Collections;
using System.Collections.Generic;
using Telerik.Windows.Controls;

namespace Recipes
{
    public class RecipeFilterBehavior : FilteringBehavior
    {
        public override IEnumerable<object> FindMatchingItems(string searchText, System.Collections.IList items, IEnumerable<object> escapedItems, string textSearchPath, TextSearchMode textSearchMode)
        {
            if (string.IsNullOrEmpty(searchText))
            {
                return new List<object>();
            }
            return GroceryService.Instance.GetCatalogEntries(searchText);
        }
    }
}
