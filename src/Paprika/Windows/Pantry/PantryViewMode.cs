namespace Paprika.Windows.Pantry
{
    /// <summary>
    /// Layout of the pantry list.
    /// </summary>
    public enum PantryViewMode
    {
        List,

        Grid
    }
}
