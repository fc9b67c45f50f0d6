namespace Paprika.Windows.Recipes
{
    /// <summary>
    /// Layout of the recipe list; Images shows pictures.
    /// </summary>
    public enum RecipesViewMode
    {
        List,

        Grid,

        Images
    }
}
