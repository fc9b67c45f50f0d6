namespace Paprika.Menus
{
    /// <summary>
    /// One menu with its items grouped by day: the program's MenuViewModel. XAML type arguments
    /// name it, so it lives in this namespace.
    /// </summary>
    public class MenuViewModel : global::Recipes.MenuViewModel
    {
    }
}
