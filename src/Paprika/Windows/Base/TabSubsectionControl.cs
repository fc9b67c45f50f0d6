namespace Paprika.Windows.Base
{
    /// <summary>
    /// A screen that switches between sub-views by key: the program's KeyedPanelSwitcher. XAML
    /// roots name it, so it lives in this namespace.
    /// </summary>
    public class TabSubsectionControl<TKey> : global::Recipes.KeyedPanelSwitcher<TKey> where TKey : struct
    {
    }
}
