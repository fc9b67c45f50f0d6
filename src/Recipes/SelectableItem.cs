namespace Recipes
{
    /// <summary>
    /// An item with its display name and whether it is shown.
    /// </summary>
    public class SelectableItem
    {
        public object Item { get; }
        public string Name { get; }
        public bool IsVisible { get; }

        /// <summary>
        /// Maps IsVisible for binding: false gives Collapsed, so the item takes up no layout space.
        /// </summary>
        public System.Windows.Visibility Visibility
        {
            get { return IsVisible ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed; }
        }

        public SelectableItem(object value, string name, bool isVisible)
        {
            Item = value;
            Name = name;
            IsVisible = isVisible;
        }

        /// <summary>
        /// Returns the display name, so controls that show an item without a template display its
        /// Name.
        /// </summary>
        public override string ToString() => Name;
    }
}
