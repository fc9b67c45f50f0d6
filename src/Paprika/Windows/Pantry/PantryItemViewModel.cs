/*
 * Wraps a pantry item for display, deciding whether a date area should appear and building that
 * area's text as a list of WPF inline runs. ShowDate and DateText both read the same three fields:
 * purchase date, expiration date and the in-stock flag. An in-stock item with no dates therefore
 * gets false from ShowDate and an empty list from DateText.
 */
using System.Collections.Generic;
using System.Windows.Documents;
using Paprika.Shared.Models;

namespace Paprika.Windows.Pantry
{
    public class PantryItemViewModel : global::Recipes.ObservableModel
    {
        private PantryItem _item;

        /// <summary>
        /// The DB object
        /// </summary>
        public PantryItem Item
        {
            get { return _item; }
            set { _item = value; }
        }

        /// <summary>
        /// Should show the date control?
        /// </summary>
        public bool ShowDate
        {
            get
            {
                // True when either date is set or the item is out of stock. For example, an
                // in-stock item with only an expiration date returns true, and one with neither
                // date returns false.
                return (Item.PurchaseDate ?? Item.ExpirationDate) != null || !Item.InStock;
            }
        }

        /// <summary>
        /// The date string to show under the ingredient
        /// </summary>
        public List<Inline> DateText
        {
            get
            {
                List<Inline> lines = new List<Inline>();
                if (Item.PurchaseDate != null)
                {
                    lines.Add(new Run(Localization.Strings.Bought + ": " + Item.PurchaseDate.Value.ToShortDateString()));
                }
                if (Item.ExpirationDate != null)
                {
                    // Newline runs are added only between entries, so the text never starts with a
                    // blank line.
                    if (lines.Count > 0)
                    {
                        lines.Add(new Run("\n"));
                    }
                    // DateTime.Today is midnight of the current day, so an item expiring today
                    // still reads as expiring rather than expired.
                    if (Item.ExpirationDate.Value < System.DateTime.Today)
                    {
                        lines.Add(new Run(Localization.Strings.Expired + ": " + Item.ExpirationDate.Value.ToShortDateString()));
                    }
                    else
                    {
                        lines.Add(new Run(Localization.Strings.Expires + ": " + Item.ExpirationDate.Value.ToShortDateString()));
                    }
                }
                if (!Item.InStock)
                {
                    if (lines.Count > 0)
                    {
                        lines.Add(new Run("\n"));
                    }
                    // Only the out-of-stock line is tinted. The red accent colour string is parsed
                    // into a new brush each time the property is read.
                    Run run = new Run(Localization.Strings.OutOfStock);
                    run.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(global::Recipes.AccentColors.Red));
                    lines.Add(run);
                }
                return lines;
            }
        }

        /// <summary>
        /// The argument is cast directly, so anything that isn't a PantryItem throws
        /// InvalidCastException here.
        /// </summary>
        public PantryItemViewModel(object item)
        {
            Item = (PantryItem)item;
        }
    }
}
