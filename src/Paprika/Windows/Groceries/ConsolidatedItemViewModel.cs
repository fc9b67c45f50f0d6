using Telerik.Windows.Controls.GridView;

namespace Paprika.Windows.Groceries
{
    public class ConsolidatedItemViewModel : global::Recipes.ObservableModel
    {
        private Consolidation<GroceryItem> _item;

        /// <summary>
        /// Gets or sets the consolidated item.
        /// </summary>
        public Consolidation<GroceryItem> Item
        {
            get => _item; set
            {
                this._item = value;
            }
        }

        public ConsolidatedItemViewModel(object _item)
        {
            this.Item = (Consolidation<GroceryItem>)_item;
        }
    }
}
