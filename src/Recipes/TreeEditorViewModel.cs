/*
 * Loads categories matching the current sort options into a NameSortKind collection that becomes
 * the screen's Collection, and creates new ItemList entries. CreateItem saves and publishes the
 * new item, then sets EditingItem, which the tree view reads to start renaming it once its
 * container is prepared.
 */
using System.Collections.Generic;

namespace Recipes;

public class TreeEditorViewModel : CollectionScreen<ItemList>
{
    private SortFieldFilter _ViewOptions = new SortFieldFilter();

    public SortFieldFilter ViewOptions 
    { 
        get { return _ViewOptions; }
        set 
        {
            _ViewOptions = value; 
        }
    }

    public ItemList EditingItem { get; set; }

    protected override void PerformLoad()
    {
        IEnumerable<ItemList> Items = Stores.Categories.Search(ViewOptions);

        // Results are processed into a new collection that replaces Collection only when it is
        // complete.
        NameSortKind<ItemList> Collection = new NameSortKind<ItemList>(ViewOptions);
        Collection.ProcessResults(Items);
        this.Collection = Collection;
    }

    public void CreateItem()
    {
        ItemList NewItem = new ItemList();
        NewItem.Name = Strings.OldestText;
        NewItem.RemindersList = ResourceStrings.Lookup(87357);
        NewItem.OrderFlag = Stores.Categories.NextId();

        Stores.Categories.Save(NewItem, true);

        MessageBus.Instance.Publish(new ItemAssignment(NewItem, ListKind.Shopping, false), typeof(ItemList));

        // Left set until the tree view's edit handler clears it after the rename.
        EditingItem = NewItem;
    }
}
