/*
 * Row view over one IngredientGroup2<RecipeItem>: its editable properties read and write straight
 * through to the wrapped entry, and DisplayText composes a one-line summary.
 */
using System.Collections.Generic;
using System.Linq;

namespace Recipes
{
    public class IngredientRow : BoolSortComparer
    {
        IngredientGroup2<RecipeItem> _item;
        internal IngredientGroup2<RecipeItem> Entry
        {
            get { return _item; }
            set { _item = value; }
        }

        public bool IsChecked
        {
            get { return Entry.IsFlagged; }
            set { Entry.IsFlagged = value; }
        }

        public string IngredientName
        {
            get { return Entry.IngredientName; }
            set { Entry.IngredientName = value; }
        }

        public string Instruction
        {
            get { return Entry.Instruction; }
            set { Entry.Instruction = value; }
        }

        public string Quantity
        {
            get { return Entry.Quantity; }
            set { Entry.Quantity = value; }
        }

        public string AisleDisplay
        {
            get { return Entry.Category; }
        }

        public string RecipeNames
        {
            get { return Entry.RecipeNames; }
        }

        public string Name
        {
            get { return Entry.Name; }
        }

        /// <summary>
        /// Joins the non-blank name and instruction with one separator, adds Quantity if non-blank
        /// and Strings.FridgeText if checked, then joins the parts with a second separator. With
        /// name flour, blank instruction, quantity 2 cups and checked, the parts are flour, 2 cups
        /// and FridgeText. If name and instruction are both blank, an empty first part remains.
        /// </summary>
        public string DisplayText
        {
            get
            {
                var parts = new List<string>
                {
                    string.Join(ResourceStrings.Lookup(86856), new[] { IngredientName, Instruction }.Where(x => !string.IsNullOrWhiteSpace(x)))
                };
                if (!string.IsNullOrWhiteSpace(Quantity))
                {
                    parts.Add(Quantity);
                }
                if (IsChecked)
                {
                    parts.Add(Strings.FridgeText);
                }
                return string.Join(ResourceStrings.Lookup(86896), parts);
            }
        }

        public IngredientRow(object entry)
        {
            // Throws InvalidCastException if entry is not an IngredientGroup2<RecipeItem>.
            Entry = (IngredientGroup2<RecipeItem>) entry;
        }
    }
}
