namespace Paprika.Windows.Groceries
{
    /// <summary>
    /// The aisles list that GroceryAislesControl's XAML root names: the program's aisle view model
    /// (<see cref="global::Recipes.RecipeTreeViewModel"/>), under the name and namespace the XAML gives.
    /// </summary>
    public class GroceryAislesViewModel : global::Recipes.RecipeTreeViewModel
    {
    }
}
