namespace Paprika.Windows.Pantry
{
    /// <summary>
    /// The pantry list that PantryView's XAML root names: the program's pantry view model
    /// (<see cref="global::Recipes.ItemListViewModel"/>), under the name and namespace the XAML gives.
    /// </summary>
    public class PantryContext : global::Recipes.ItemListViewModel
    {
        /// <summary>
        /// Whether the loaded list holds any item; printing and mailing need one.
        /// </summary>
        public bool HasCollectionItems => Collection != null && Collection.Count > 0;
    }
}
