namespace Paprika.Menus
{
    /// <summary>
    /// The list of menus to choose from: the program's MealListViewModel. XAML type arguments name
    /// it, so it lives in this namespace.
    /// </summary>
    public class MenusViewModel : global::Recipes.MealListViewModel
    {
    }
}
