/*
 * Loads pantry items that match a StockFilter into a sortable, grouped collection. That same
 * collection is exposed through two wrappers: one of ItemViewModel entries, and one keyed by item
 * Uid for the grid. PerformLoad builds all of it from Configuration, and GetGroupKey reads
 * Configuration.Field on each call, so the filter decides both which items appear and how they
 * group. AddFromText turns each non-empty line of text into a new in-stock item, saves it and
 * publishes an assignment message. CollectionChanged then raises ListChanged once for that import
 * and clears CurrentItem.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;

namespace Recipes
{
    public class ItemListViewModel : CollectionScreen<PantryItem>
    {
        public AppCommands<ItemViewModel> _gridCollection;
        public ViewModelCollection ItemListStore;
        private PantryItem _currentItem;
        /// <summary>
        /// Starts with a default filter, so PerformLoad and GetGroupKey have a filter before any is
        /// assigned.
        /// </summary>
        private StockFilter _configuration = new StockFilter();

        public StockFilter Configuration
        {
            get { return _configuration; }
            set { _configuration = value; }
        }

        public AppCommands<ItemViewModel> GridCollection
        {
            get
            {
                return _gridCollection;
            }

            set
            {
                SetField(ref _gridCollection, value, ResourceStrings.Lookup(85321));
            }
        }

        public ViewModelCollection Items
        {
            get
            {
                return ItemListStore;
            }

            set
            {
                SetField(ref ItemListStore, value, ResourceStrings.Lookup(85259));
            }
        }

        public PantryItem CurrentItem
        {
            get { return _currentItem; }
            set { _currentItem = value; }
        }

        public event EventHandler ListChanged;

        protected override void PerformLoad()
        {
            // The filter is used twice: the store query picks the items, and the sorting
            // collection below is built from the same filter.
            IEnumerable<PantryItem> readItems = Stores.ItemLists.SearchItems(Configuration);
            var orderableCollection = new NameSortKind<PantryItem>(Configuration);
            orderableCollection.GroupKeySelector = GetGroupKey;
            orderableCollection.ProcessResults(readItems);
            // Collection is assigned before the wrappers are built. Items and GridCollection both
            // wrap this same orderableCollection, so they show the same items in its order.
            this.Collection = orderableCollection;

            this.Items = new ViewModelCollection(orderableCollection, i => new ItemViewModel(i));
            // A group's detail text is its item count in the current culture; for example, a group
            // of 3 items shows "3".
            this.Items.DetailFormatter = g => g.Items.Count.ToString(CultureInfo.CurrentCulture);

            GridCollection = new AppCommands<ItemViewModel>(orderableCollection, i => ((PantryItem)i).Uid, i => new ItemViewModel(i));
        }

        public void AddFromText(string raw)
        {
            // Each non-empty line becomes its own item, so three lines of text add three items,
            // saved one at a time.
            foreach (string item in StringExtensions.ToNonEmptyLines(raw))
            {
				AddImportedItem(item);
            }
        }

        private void AddImportedItem(string line)
        {
            IngredientEntry2 parsedItem = MethodBodyRewriter.Instance.RewriteMethodBody(line, true);
            Aisle aisle = GroceryService.Instance.ResolveAisle(parsedItem);

			// CurrentItem stays set after this method returns, and CollectionChanged uses it as
			// the sign that a change came from an import. The aisle from ResolveAisle fills both
			// AisleUid and AisleName, and the location comes from Configuration.Store, so a store
			// must be set on the filter before importing.
			CurrentItem = new PantryItem
			{
				InStock = true,
				Quantity = parsedItem.Quantity,
				Ingredient = parsedItem.FullText,
				Notes = parsedItem.Instruction,
				PurchaseDate = DateTime.Today,
				AisleUid = aisle.Uid,
				AisleName = aisle.Name,
				LocationUid = Configuration.Store.Uid
			};

            Stores.ItemLists.Save(CurrentItem);
            MessageBus.Instance.Publish(new ItemAssignment(CurrentItem, ListKind.Shopping, true), typeof(PantryItem));
        }

        protected override void CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            base.CollectionChanged(sender, e);

            // Only adds, replaces and moves carry NewItems, and the check looks at the first new
            // item only.
            if (e.Action == NotifyCollectionChangedAction.Add || e.Action == NotifyCollectionChangedAction.Replace || e.Action == NotifyCollectionChangedAction.Move)
            {
                // ListChanged fires only while CurrentItem is set, and clearing it keeps later
                // changes silent until the next import.
                if (e.NewItems[0] is PantryItem && CurrentItem != null)
                {
                    ListChanged?.Invoke(this, EventArgs.Empty);
                    CurrentItem = null;
                }
            }
        }

        private string GetGroupKey(object item)
        {
            PantryItem pantryItem = (PantryItem)item;
            // Example: with Field set to StockStatus.Low, items group by PurchaseStatus. Any value
            // outside the four cases returns null as the group key.
            switch (Configuration.Field)
            {
                case StockStatus.Available:
                    return pantryItem.AisleTitle;
                case StockStatus.Low:
                    return pantryItem.PurchaseStatus;
                case StockStatus.Unavailable:
                    return pantryItem.ExpirationStatus;
                case StockStatus.InStock:
                    return pantryItem.InStockTitle;
                default:
                    return null;
            }
        }
    }
}
