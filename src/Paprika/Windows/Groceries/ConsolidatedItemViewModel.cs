/*
 * Wraps one consolidated ingredient group in an observable model; the constructor casts its
 * untyped argument to that group type, so a non-null object of any other type makes construction
 * throw.
 */
using Telerik.Windows.Controls.GridView;

namespace Paprika.Windows.Groceries
{
    public class ConsolidatedItemViewModel : global::Recipes.ObservableModel
    {
        private global::Recipes.IngredientGroup2<global::Recipes.RecipeItem> _item;

        /// <summary>
        /// Gets or sets the consolidated item.
        /// </summary>
        public global::Recipes.IngredientGroup2<global::Recipes.RecipeItem> Item
        {
            get => _item; set
            {
                this._item = value;
            }
        }

        public ConsolidatedItemViewModel(object _item)
        {
            this.Item = (global::Recipes.IngredientGroup2<global::Recipes.RecipeItem>)_item;
        }
    }
}
