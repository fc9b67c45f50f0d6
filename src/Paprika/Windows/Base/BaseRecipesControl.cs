namespace Paprika.Windows.Base
{
    /// <summary>
    /// The other version's recipe chooser beside the meal planner: the program's RecipeListView.
    /// XAML roots name it, so it lives in this namespace.
    /// </summary>
    public class BaseRecipesControl : global::Recipes.RecipeListView
    {
    }
}
