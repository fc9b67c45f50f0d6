namespace Paprika.Windows
{
    /// <summary>
    /// The grocery list that GroceryListView's XAML root names: the program's grocery list view model
    /// (<see cref="global::Recipes.IngredientListView"/>), under the name and namespace the XAML gives.
    /// </summary>
    public class GroceryListViewModel : global::Recipes.IngredientListView
    {
    }
}
