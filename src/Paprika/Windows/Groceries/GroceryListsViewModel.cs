namespace Paprika.Windows.Groceries
{
    /// <summary>
    /// The grocery lists that GroceryListsView's XAML root names: the program's list view model
    /// (<see cref="global::Recipes.TreeEditorViewModel"/>), under the name and namespace the XAML gives.
    /// </summary>
    public class GroceryListsViewModel : global::Recipes.TreeEditorViewModel
    {
    }
}
