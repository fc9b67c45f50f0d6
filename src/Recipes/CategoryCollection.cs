/*
 * Builds and maintains the tree behind the category list from a NameSortKind source. The root list
 * holds the preset filters first, then either cookbook headers or top-level categories, while
 * itemsByUid maps every category Uid to its item. With two or more distinct header keys, top-level
 * categories go into their cookbook header's Subcategories instead of the root. Populate fills
 * everything once, then CollectionChanged events from the source are routed to TryAdd,
 * RemoveModel, ReplaceModel or a full rebuild. PlaceItem and DetachItem move items in and out of
 * the tree and keep each list in comparer order.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using Paprika.Shared.Models;

namespace Recipes
{
    public class CategoryCollection : ObservableCollection<CategoryItem>
    {
        /// <summary>
        /// Holds every category item keyed by its model's Uid, nested ones included; presets and
        /// headers are not stored here.
        /// </summary>
        private Dictionary<string, CategoryItem> itemsByUid;
        private Dictionary<string, CookbookHeader> headersByCookbook = new System.Collections.Generic.Dictionary<string, CookbookHeader>();
        private NameSortKind<RecipeCategory> Categories;
        /// <summary>
        /// Its Count is the number of leading root entries kept for presets; top-level inserts and
        /// root sorting start after them.
        /// </summary>
        private List<RecipeFilter2> presets;

        public bool HasMultipleCookbooks
        {
            get
            {
                return headersByCookbook.Count > 1;
            }
        }

        public List<CookbookHeader> CookbookHeaders
        {
            get
            {
                return !HasMultipleCookbooks ? new List<CookbookHeader>() : this.OfType<CookbookHeader>().ToList();
            }
        }

        public List<CategoryItem> TopLevelCategories
        {
            get
            {
                // In multi-cookbook mode the top level is each header's subcategories joined in
                // root order; otherwise it is the root list past the presets.
                return HasMultipleCookbooks
                    ? this.OfType<CookbookHeader>().SelectMany(header => header.Subcategories).ToList()
                    : System.Linq.Enumerable.Skip((IEnumerable<CategoryItem>) this,  presets.Count).ToList();
            }
        }

        /// <summary>
        /// Cookbooks for which Cookbook.NullIfLocalOwner returns null all share one key read from
        /// ResourceStrings, so they fall under a single header.
        /// </summary>
        private static string HeaderKey(string cookbookUid)
        {
            return Cookbook.NullIfLocalOwner(cookbookUid) ?? ResourceStrings.Lookup(96293);
        }

        public CategoryCollection(NameSortKind<RecipeCategory> categories, List<RecipeFilter2> presets, List<Cookbook> cookbooks = null)
        {
            Categories = categories;
            this.presets = presets;
            itemsByUid = new Dictionary<string, CategoryItem>();

            // Headers are created only for lists of two or more, and null entries are skipped.
            // Cookbooks mapping to the same key overwrite each other, so two cookbooks sharing a
            // key give one header and HasMultipleCookbooks stays false.
            if (cookbooks != null && cookbooks.Count > 1)
            {
                foreach (var cookbook in cookbooks.Where(book => book != null))
                {
                    headersByCookbook[HeaderKey(cookbook.Uid)] = new CookbookHeader(cookbook);
                }
            }

            Categories.CollectionChanged += OnCategoriesCollectionChanged;
            Populate();
        }

        public CategoryItem FindByUid(RecipeCategory category)
        {
            return DictionaryExtensions.GetValueOrNull(itemsByUid, category.Uid);
        }

        public CategoryItem FindByParent(RecipeCategory category)
        {
            return category.ParentUid != null ? DictionaryExtensions.GetValueOrNull(itemsByUid, category.ParentUid) : null;
        }

        public List<CategoryItem> GetCheckedItems()
        {
            // Presets come from the root list and categories from the map, so checked presets come
            // first, then checked categories in map order; headers are in neither source.
            var presetItems = this.Where(item => item.IsPreset).Where(item => item.IsChecked);
            var customs = itemsByUid.Values.Where(item => item.IsChecked);
            return presetItems.Concat(customs).ToList();
        }

        private void Populate()
        {
            foreach (RecipeFilter2 preset in presets)
            {
                CategoryItem item = new CategoryItem(preset);
                Add(item);
            }
            foreach (CookbookHeader header in headersByCookbook.Values)
                Add(header);
            // All items are mapped before any is placed, so a child listed before its parent in
            // Categories still finds the parent in itemsByUid.
            foreach (RecipeCategory category in Categories)
                itemsByUid[category.Uid] = new CategoryItem(category);
            foreach (CategoryItem item in itemsByUid.Values)
                PlaceItem(item);
        }

        public CategoryItem TryAdd(RecipeCategory category)
        {
            // Returns null for a known Uid so a category is never placed twice; callers that need
            // the item then use FindByUid.
            if (itemsByUid.ContainsKey(category.Uid))
                return null;
            CategoryItem item = new CategoryItem(category);
            itemsByUid[category.Uid] = item;
            PlaceItem(item);
            return item;
        }

        public void RemoveModel(RecipeCategory category)
        {
            CategoryItem item = DictionaryExtensions.GetValueOrNull(itemsByUid, category.Uid);
            if (item == null)
                return;
            DetachItem(item);
            itemsByUid.Remove(category.Uid);
        }

        public void ReplaceModel(RecipeCategory category)
        {
            CategoryItem item = DictionaryExtensions.GetValueOrNull(itemsByUid, category.Uid);
            if (item == null)
                return;
            // Detaching before assigning Model matters, because DetachItem uses the old ParentUid
            // and cookbook to find where the item sits, and PlaceItem then uses the new ones. For
            // example, moving a category from parent A to B removes it from A.Subcategories and
            // inserts it sorted into B.Subcategories.
            DetachItem(item);
            item.Model = category;
            PlaceItem(item);
        }

        public System.Collections.Generic.IComparer<object> CreateComparer()
        {
            // With no RecipeFilter on the source the sort key defaults to Name. Name order
            // compares names and breaks ties by OrderFlag; any other key compares OrderFlag first,
            // then names.
            return ((Categories.Filter as RecipeFilter)?.SortKey ?? NameSortKind.Name) == NameSortKind.Name
                ? new CompositeSortComparer(new System.Collections.Generic.IComparer<object>[] { new StringSortComparer<CategoryItem>(item => item.Model.Name, true), new LongSortComparer<CategoryItem>(item => item.Model.OrderFlag, true) })
                : new CompositeSortComparer(new System.Collections.Generic.IComparer<object>[] { new LongSortComparer<CategoryItem>(item => item.Model.OrderFlag, true), new StringSortComparer<CategoryItem>(item => item.Model.Name, true) });
        }

        public void SortAll()
        {
            var comparer = CreateComparer();

            if (HasMultipleCookbooks)
            {
                // Only the first level is sorted: each header's subcategories from index 0, or the
                // root list from presets.Count so presets stay at the head. Nested subcategories
                // keep their order.
                foreach (CookbookHeader subcategories in headersByCookbook.Values)
                    ObservableCollectionExtensions.SortInPlace(subcategories.Subcategories, comparer, 0);
            }
            else
            {
                ObservableCollectionExtensions.SortInPlace(this, comparer, presets.Count);
            }
        }

        private CookbookHeader HeaderFor(RecipeCategory category)
        {
            return !HasMultipleCookbooks ? null : DictionaryExtensions.GetValueOrNull(headersByCookbook, HeaderKey(category.CookbookUid));
        }

        private void PlaceItem(CategoryItem item)
        {
            System.Collections.Generic.IComparer<object> comparer = CreateComparer();
            if (string.IsNullOrEmpty(item.Model.ParentUid))
            {
                var header = HeaderFor(item.Model);

                if (header != null)
                {
                    // The Contains check keeps placement from inserting twice; FindSortedIndex
                    // works on a copy of the list.
                    if (!header.Subcategories.Contains(item))
                    {
                        var index = ListExtensions.FindSortedIndex(header.Subcategories.ToList(), item, comparer);
                        header.Subcategories.Insert(index, item);
                        header.Refresh();
                    }

                    return;
                }

                // The sorted position is found among the root entries after the presets and then
                // offset back. For example, with 3 presets and index 2 among the top levels, the
                // item goes to root index 5.
                var topLevelOffset = presets.Count;
                var topLevels = this.Skip(topLevelOffset).ToList();
                if (!topLevels.Contains(item))
                {
                    var index = ListExtensions.FindSortedIndex(topLevels, item, comparer);
                    Insert(index + topLevelOffset, item);
                }
            }
            else
            {
                // A child whose parent is not mapped is left unplaced and stays only in
                // itemsByUid.
                var t = DictionaryExtensions.GetValueOrNull(itemsByUid, item.Model.ParentUid);
                if (t != null)
                {
                    var list = t.Subcategories.ToList();
                    if (!list.Contains(item))
                    {
                        var index = ListExtensions.FindSortedIndex(list, item, comparer);
                        t.Subcategories.Insert(index, item);
                    }
                }
            }
        }

        private void DetachItem(CategoryItem item)
        {
            // Uses the item's cached ParentUid, so the item is looked for in the list it was
            // placed into.
            if (string.IsNullOrEmpty(item.ParentUid))
            {
                var header = item.Model != null ? HeaderFor(item.Model) : null;

                if (header != null)
                {
                    header.Subcategories.Remove(item);
                    header.Refresh();
                    return;
                }

                Remove(item);
            }
            else
            {
                CategoryItem parent = DictionaryExtensions.GetValueOrNull(itemsByUid, item.ParentUid);
                parent?.Subcategories.Remove(item);
            }
        }

        private void OnCategoriesCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Replace and Move both pass the new items to ReplaceModel, which only updates
            // categories whose Uid is already mapped.
            switch (e.Action)
            {
                default:
                    return;
                case NotifyCollectionChangedAction.Add:
                    foreach (RecipeCategory category in e.NewItems)
                        TryAdd(category);
                    break;
                case NotifyCollectionChangedAction.Remove:
                    foreach (RecipeCategory category in e.OldItems)
                        RemoveModel(category);
                    break;
                case NotifyCollectionChangedAction.Replace:
                case NotifyCollectionChangedAction.Move:
                    foreach (RecipeCategory category in e.NewItems)
                        ReplaceModel(category);
                    break;
                case NotifyCollectionChangedAction.Reset:
                    // Reset rebuilds everything from the source: the list, itemsByUid and the
                    // headers' subcategories are cleared, then repopulated.
                    Clear();
                    itemsByUid.Clear();
                    foreach (CookbookHeader header in headersByCookbook.Values)
                    {
                        header.Subcategories.Clear();
                        header.Refresh();
                    }
                    // Populate adds the presets and the same header objects back to the emptied
                    // root list; headers are reused, not recreated.
                    Populate();
                    break;
            }
        }
    }
}
