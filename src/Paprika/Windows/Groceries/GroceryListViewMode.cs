namespace Paprika.Windows.Groceries
{
    /// <summary>
    /// Layout of the grocery list.
    /// </summary>
    public enum GroceryListViewMode
    {
        List,

        Grid
    }
}
