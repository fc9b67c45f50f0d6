/*
 * Manages pantry locations and pantry items and answers whether a grocery entry is already in
 * stock. The constructor makes sure a default location exists. EnsureLoaded builds, on first use,
 * a map from each pantry item to its merged ingredient group and subscribes to its collection so
 * later changes keep the map in sync. IsInStockFor matches a grocery group against that map, then
 * checks stock flag, expiry and quantity. AddPurchasedItems turns grocery groups into pantry items
 * and, unless copying, deletes the grocery items they came from.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace Recipes;

internal class PantryService
{
    private static readonly Lazy<PantryService> instance = new(() => new PantryService());
    /// <summary>
    /// Created on first use through the Merger property, not in the constructor.
    /// </summary>
    private IngredientMerger<PantryItem> merger;
    private NameSortKind<PantryItem> Collection;
    /// <summary>
    /// Null until EnsureLoaded runs; after that OnCollectionChanged keeps it matching the pantry
    /// collection.
    /// </summary>
    private Dictionary<PantryItem, IngredientGroup2<PantryItem>> groups;

    public static PantryService Instance
    {
        get
        {
            return instance.Value;
        }
    }

    private IngredientMerger<PantryItem> Merger
    {
        get
        {
            return this.merger ?? (this.merger = new IngredientMerger<PantryItem>());
        }
    }

    private PantryService()
    {
        GetOrCreateDefaultLocation();
    }

    /// <summary>
    /// Unlike the grocery defaults, the default location's Uid comes from a resource string rather
    /// than being derived from its name.
    /// </summary>
    private Aisle2 CreateDefaultLocation()
    {
        Aisle2 location = new Aisle2();
        location.Name = ResourceStrings.Lookup(19796);
        location.Uid = ResourceStrings.Lookup(19831);
        location.OrderFlag = 0L;
        location.IsDefault = true;
        location.Status = ResourceStrings.Lookup(19728);
        Stores.Subscriptions.Save(location);
        return location;
    }

    public Aisle2 GetOrCreateDefaultLocation()
    {
        Aisle2 location = Stores.Subscriptions.FindSubscription();
        if (location == null)
        {
            location = this.CreateDefaultLocation();
        }
        return location;
    }

    public Aisle2 GetSelectedLocation()
    {
        string uid = AppSettings2.LastViewedPantryLocation2;
        if (uid != null)
        {
            Aisle2 location = Stores.Subscriptions.FindByName(uid);
            if (location != null && location.Status != ResourceStrings.Lookup(19720))
            {
                return location;
            }
        }
        return this.GetOrCreateDefaultLocation();
    }

    /// <summary>
    /// Falls back to the default location when no uid is stored, the location is missing or its
    /// status equals the excluded value; otherwise it passes the location and the default-location
    /// getter to PurchaseAccess.ResolveRecipe.
    /// </summary>
    public Aisle2 GetSelectedLocationOrDefault()
    {
        string uid = AppSettings2.LastUsedPantryLocation2;
        if (uid != null)
        {
            Aisle2 location = Stores.Subscriptions.FindByName(uid);
            if (location != null && location.Status != ResourceStrings.Lookup(19712))
            {
                return PurchaseAccess.ResolveRecipe(location, GetOrCreateDefaultLocation);
            }
        }
        return this.GetOrCreateDefaultLocation();
    }

    /// <summary>
    /// Runs only once, while groups is null: one group is made per pantry item, the collection is
    /// seeded with the same items, and the change handler is attached last.
    /// </summary>
    private void EnsureLoaded()
    {
        if (this.groups == null)
        {
            StockFilter filter = new StockFilter();
            IEnumerable<PantryItem> items = Stores.ItemLists.SearchItems(filter);
            this.groups = new Dictionary<PantryItem, IngredientGroup2<PantryItem>>();
            foreach (PantryItem item in items)
            {
                IngredientGroup2<PantryItem> group = this.Merger.CreateGroup(item);
                this.groups[item] = group;
            }
            this.Collection = new NameSortKind<PantryItem>(filter);
            this.Collection.ProcessResults(items);
            this.Collection.RegisterListener();
            this.Collection.CollectionChanged += this.OnCollectionChanged;
        }
    }

    /// <summary>
    /// Handles only the first new and first old item of each event. Add and Replace build a fresh
    /// group for the new item, Remove drops the old one, Reset empties the map, and Move leaves it
    /// unchanged.
    /// </summary>
    private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        PantryItem newItem = e.NewItems?.Cast<PantryItem>().FirstOrDefault();
        PantryItem oldItem = e.OldItems?.Cast<PantryItem>().FirstOrDefault();
        switch (e.Action)
        {
            case NotifyCollectionChangedAction.Add:
                this.groups[newItem] = this.Merger.CreateGroup(newItem);
                break;
            case NotifyCollectionChangedAction.Remove:
                this.groups.Remove(oldItem);
                break;
            case NotifyCollectionChangedAction.Replace:
                this.groups.Remove(oldItem);
                this.groups[newItem] = this.Merger.CreateGroup(newItem);
                break;
            case NotifyCollectionChangedAction.Reset:
                this.groups.Clear();
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// Returns the first compatible pantry item and group in the dictionary's enumeration order, or
    /// null if none is compatible.
    /// </summary>
    private (PantryItem, IngredientGroup2<PantryItem>)? FindMatch(IngredientGroup2<RecipeItem> items)
    {
        this.EnsureLoaded();
        foreach (KeyValuePair<PantryItem, IngredientGroup2<PantryItem>> pair in this.groups)
        {
            PantryItem item = pair.Key;
            IngredientGroup2<PantryItem> group = pair.Value;
            if (group.IsCompatibleWith(items, false))
            {
                return (item, group);
            }
        }
        return null;
    }

    /// <summary>
    /// True only when a match exists, it is marked in stock, it has no expiry date or one that is
    /// today or later, and HasEnoughQuantity agrees.
    /// </summary>
    public bool IsInStockFor(IngredientGroup2<RecipeItem> items)
    {
        (PantryItem, IngredientGroup2<PantryItem>)? match = this.FindMatch(items);
        if (match != null)
        {
            (PantryItem item, IngredientGroup2<PantryItem> group) = match.Value;
            if (!item.InStock)
            {
                return false;
            }
            DateTime? expirationDate = item.ExpirationDate;
            if (expirationDate.HasValue && expirationDate.Value < DateTime.Today)
            {
                return false;
            }
            if (!this.HasEnoughQuantity(group, items))
            {
                return false;
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// Leans toward "enough": it returns true whenever a comparison can't be made, that is when
    /// either quantity is missing, the units don't match loosely, or a needed conversion returns
    /// null.
    /// </summary>
    private bool HasEnoughQuantity(IngredientGroup2<PantryItem> stock, IngredientGroup2<RecipeItem> items)
    {
        Fraction required = items.Unit?.Quantity;
        if (required == null)
        {
            return true;
        }
        Fraction available = stock.Unit?.Quantity;
        if (available == null)
        {
            return true;
        }
        if (!stock.Unit.MatchesLoosely(items.Unit))
        {
            return true;
        }
        Fraction compared = available;
        string stockUnit = stock.Unit.EffectiveSingular;
        string requiredUnit = items.Unit.EffectiveSingular;
        // When both units resolve to different names, the available amount is converted into the
        // required unit before comparing; for example 3 of the stock unit converting to 1.5 falls
        // short of a required 2.
        if (stockUnit != null && requiredUnit != null)
        {
            string fromUnit = ConversionCatalog.Instance.ResolveName(stockUnit);
            string toUnit = ConversionCatalog.Instance.ResolveName(requiredUnit);
            if (fromUnit != toUnit)
            {
                Fraction converted = ConversionCatalog.Instance.ConvertQuantity(available, fromUnit, toUnit);
                if (converted == null)
                {
                    return true;
                }
                compared = converted;
            }
        }
        // Compared as doubles, so equal amounts count as enough.
        return compared.ToDouble() >= required.ToDouble();
    }

    /// <summary>
    /// Gathers the list's items with the same presence filter used by
    /// GroceryService.RemoveItemsFromList and merges them into groups through EntityListModel
    /// before adding them to the pantry.
    /// </summary>
    public void AddPurchasedItems(ItemList list, Aisle2 location, bool purchased, bool copy, bool withQuantity)
    {
        IngredientFilter filter = new IngredientFilter();
        filter.Unit = list;
        filter.Presence = (purchased ? ConflictPolicy.KeepRemote : ConflictPolicy.Merge);
        IEnumerable<RecipeItem> items = Stores.RecipeEntries.Search(filter);
        EntityListModel model = new EntityListModel(filter);
        model.ProcessResults(items);
        List<IngredientGroup2<RecipeItem>> groups = model.GetAllEntries();
        this.AddPurchasedItems(groups, location, copy, withQuantity);
    }

    /// <summary>
    /// Saves one pantry item per group, marked in stock and purchased today, at the given location.
    /// When copy is false, the group's grocery items are deleted afterwards, each with its own
    /// published assignment.
    /// </summary>
    public void AddPurchasedItems(List<IngredientGroup2<RecipeItem>> groups, Aisle2 location, bool copy, bool withQuantity)
    {
        foreach (IngredientGroup2<RecipeItem> group in groups)
        {
            PantryItem item = new PantryItem();
            // Without withQuantity the quantity is stored as an empty string, not null.
            item.Quantity = (withQuantity ? group.Quantity : "");
            item.InStock = true;
            item.Ingredient = group.IngredientName;
            item.PurchaseDate = DateTime.Today;
            item.AisleUid = group.FirstAisleUid;
            item.AisleName = group.FirstAisleName;
            item.LocationUid = location.Uid;
            item.Notes = group.Instruction;
            Stores.ItemLists.Save(item);
            MessageBus.Instance.Publish<ItemAssignment>(new ItemAssignment(item, ListKind.Shopping, true), typeof(PantryItem));
            if (!copy)
            {
                foreach (RecipeItem member in group.Members)
                {
                    member.DeleteEntity();
                    MessageBus.Instance.Publish<ItemAssignment>(new ItemAssignment(member, ListKind.Pantry, true), typeof(RecipeItem));
                }
            }
        }
    }
}
