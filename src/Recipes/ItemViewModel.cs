/*
 * Wraps a PantryItem for display, passing name, quantity, notes and the stock flag straight
 * through to the item and exposing both dates read-only. Two derived values are rebuilt on each
 * read: a flag for items that need attention, and a list of text runs describing purchase, expiry
 * and stock state.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Documents;

namespace Recipes
{
    public class ItemViewModel : BoolSortComparer
    {
        public ItemViewModel(object item)
        {
            // The cast throws InvalidCastException for anything other than a PantryItem; the
            // ItemListViewModel factories pass items from its collection here.
            Item = (PantryItem)item;
        }

        internal PantryItem Item { get; set; }

        public string Ingredient
        {
            get { return Item.Ingredient; }
            set { Item.Ingredient = value; }
        }

        public string Quantity
        {
            get { return Item.Quantity; }
            set { Item.Quantity = value; }
        }

        public string Notes
        {
            get { return Item.Notes; }
            set { Item.Notes = value; }
        }

        public bool InStock
        {
            get { return Item.InStock; }
            set { Item.InStock = value; }
        }

        public DateTime? PurchaseDate
        {
            get { return Item.PurchaseDate; }
        }

        public DateTime? ExpirationDate
        {
            get { return Item.ExpirationDate; }
        }

        public bool NeedsAttention
        {
            get
            {
                // With neither date set, the flag follows stock alone: an in-stock item gives
                // false and an out-of-stock one gives true. Any date being set gives true whatever
                // the stock flag says.
                if (!Item.PurchaseDate.HasValue && !Item.ExpirationDate.HasValue)
                {
                    return !Item.InStock;
                }

                return true;
            }
        }

        public List<Inline> StatusInlines
        {
            get
            {
                List<Inline> inlines = new List<Inline>();

                if (Item.PurchaseDate.HasValue)
                {
                    inlines.Add(new Run(Strings.CounterText + ResourceStrings.Lookup(85253) + Item.PurchaseDate.Value.ToShortDateString()));
                }

                if (Item.ExpirationDate.HasValue)
                {
                    // The separator run is added only when an earlier run exists, so an item with
                    // just an expiration date starts with the date text.
                    if (inlines.Count > 0)
                    {
                        inlines.Add(new Run(ResourceStrings.Lookup(85248)));
                    }

                    // An expiration date before today uses the low-stock text; today or later uses
                    // the shelf-life text.
                    if (Item.ExpirationDate.Value < DateTime.Today)
                    {
                        inlines.Add(new Run(Strings.LowStockText + ResourceStrings.Lookup(85253) + Item.ExpirationDate.Value.ToShortDateString()));
                    }
                    else
                    {
                        inlines.Add(new Run(Strings.ShelfLifeText + ResourceStrings.Lookup(85253) + Item.ExpirationDate.Value.ToShortDateString()));
                    }
                }

                if (!Item.InStock)
                {
                    if (inlines.Count > 0)
                    {
                        inlines.Add(new Run(ResourceStrings.Lookup(85248)));
                    }

                    Run outOfStock = new Run(Strings.OutOfStockText);
                    // Only the out-of-stock run gets a style, set as a resource reference so it
                    // follows later changes to that resource.
                    outOfStock.SetResourceReference(FrameworkContentElement.StyleProperty, ResourceStrings.Lookup(85311));
                    inlines.Add(outOfStock);
                }

                return inlines;
            }
        }
    }
}
