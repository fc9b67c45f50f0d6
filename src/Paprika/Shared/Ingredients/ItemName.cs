namespace Paprika.Shared.Ingredients
{
    /// <summary>
    /// Base of the ingredient dictionary's entries. Item is the only kind, and nothing reads members
    /// through the base.
    /// </summary>
    public abstract class ItemBase
    {
    }

    /// <summary>
    /// One name of an Item: the name and, when the entry gives one, its ordered form.
    /// </summary>
    public class ItemName
    {
        public Item Item { get; set; }

        public string Name { get; set; }

        public string OrderedName { get; set; }
    }
}
