/*
 * Shopping list model that merges RecipeItem rows into IngredientGroup2 entries inside named
 * sections, and keeps those sections current as single items change. ProcessResults builds
 * everything from an ordered result set. EntityUpdated turns each change into Updated, Added,
 * Moved or Removed records and replays them through UpdateSections. _groupsById links each
 * positive item Id to the group holding it and is the lookup both paths share, while _selectedUids
 * tracks which item Uids count as selected and raises SelectionChanged when that set changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Recipes;

public class EntityListModel : NameSortKind<RecipeItem>
{
    private IngredientMerger<RecipeItem> _merger;

    /// <summary>
    /// Keys are only item Ids above zero, so an item whose Id is zero or negative is grouped but
    /// can never be found by FindEntry or reached through EntityUpdated's lookups.
    /// </summary>
    private Dictionary<long, IngredientGroup2<RecipeItem>> _groupsById;

    private bool _selectedOnly;

    private readonly HashSet<string> _selectedUids;

    public EntityListModel(EntityFilter filter) : base(filter)
    {
        _merger = new IngredientMerger<RecipeItem>();
        _groupsById = new Dictionary<long, IngredientGroup2<RecipeItem>>();
        _selectedUids = new HashSet<string>();
        // SelectedOnly starts from the app setting and is passed to every FindOrCreateGroup call,
        // so changing it later affects only groupings made after the change.
        _selectedOnly = AppSettings2.GroceryListConsolidation2;
        // Picks the section name for each item: RecipeDisplayName when the filter is an
        // IngredientFilter whose Sort equals RepositoryBase.Imperial, otherwise AisleTitle; a null
        // filter or any other filter type falls to AisleTitle.
        GroupKeySelector = item => (Filter as IngredientFilter)?.Sort == RepositoryBase.Imperial ? ((RecipeItem)item).RecipeDisplayName : ((RecipeItem)item).AisleTitle;
    }

    public bool SelectedOnly
    {
        get { return _selectedOnly; }
        set { _selectedOnly = value; }
    }

    public int SelectedCount
    {
        get { return _selectedUids.Count; }
    }

    private Action _selectionChanged;

    /// <summary>
    /// Subscriptions use a compare-and-swap loop instead of a lock. The combined delegate is
    /// written only if the field still holds the delegate it was built from; otherwise the loop
    /// retries with the newer value, so concurrent add and remove calls never lose each other's
    /// handlers.
    /// </summary>
    public event Action SelectionChanged
    {
        add
        {
            Action current = _selectionChanged;
            Action previous;
            do
            {
                previous = current;
                Action combined = (Action)System.Delegate.Combine(previous, value);
                current = System.Threading.Interlocked.CompareExchange(ref _selectionChanged, combined, previous);
            } while (current != previous);
        }
        remove
        {
            Action current = _selectionChanged;
            Action previous;
            do
            {
                previous = current;
                Action remaining = (Action)System.Delegate.Remove(previous, value);
                current = System.Threading.Interlocked.CompareExchange(ref _selectionChanged, remaining, previous);
            } while (current != previous);
        }
    }

    /// <summary>
    /// Rebuilds every map and section from scratch. A new section starts whenever the key differs
    /// from the previous item's, so results must arrive sorted by that key: keys A, B, A would give
    /// three sections, with the second A separate from the first.
    /// </summary>
    public override void ProcessResults(IEnumerable<RecipeItem> results)
    {
        EntitiesById = new Dictionary<long, RecipeItem>();
        EntitiesByKey = new Dictionary<string, RecipeItem>();
        _groupsById = new Dictionary<long, IngredientGroup2<RecipeItem>>();
        Groups = new List<Group3>();
        Group3 currentSection = null;
        IngredientIndex<RecipeItem> index = null;
        foreach (RecipeItem item in results)
        {
            if (item.Id > 0)
            {
                EntitiesById[item.Id] = item;
            }

            if (item.Uid != null)
            {
                EntitiesByKey[item.Uid] = item;
            }

            string sectionName = GroupKeySelector(item);
            if (currentSection == null || currentSection.Name != sectionName)
            {
                currentSection = new Group3(sectionName);
                Groups.Add(currentSection);
                // A fresh index per section keeps merging inside one section, so equal items under
                // different keys stay in separate groups.
                index = new IngredientIndex<RecipeItem>();
            }
            bool exists;
            IngredientGroup2<RecipeItem> group;
            (exists, group) = _merger.FindOrCreateGroup(item, index, SelectedOnly, null);
            // Only a newly created group is placed in the section and indexed; when the item
            // merged into an existing group, that group is already listed.
            if (!exists)
            {
                currentSection.Items.Add(group);
                index.Add(group);
            }
            if (item.Id > 0)
            {
                _groupsById[item.Id] = group;
            }
        }
        RebuildItems();
        return;
    }

    /// <summary>
    /// Replaces the selection with the Uids listed under the filter's Unit; the cast throws if the
    /// filter is not an IngredientFilter. A null Unit leaves the set empty. SelectionChanged is not
    /// raised here.
    /// </summary>
    public void LoadSelection()
    {
        _selectedUids.Clear();
        var list = ((IngredientFilter)Filter).Unit;
        if (list == null) { return; }
        foreach (var uid in Stores.RecipeEntries.ListNames(list))
        {
            _selectedUids.Add(uid);
        }
    }

    /// <summary>
    /// An item is selected only when the change is not a Pantry one, its Status differs from the
    /// resource string, it is Purchased and it belongs to the filter's current list; otherwise it
    /// is dropped. HashSet Add and Remove return false when nothing changed, so the event fires
    /// only on a real change to the set.
    /// </summary>
    private void UpdateSelection(RecipeItem item, ListKind kind)
    {
        var list = ((IngredientFilter)Filter).Unit;
        if (kind != ListKind.Pantry && item.Status != ResourceStrings.Lookup(25657) && item.Purchased && item.ListUid == list?.Uid)
        {
            if (_selectedUids.Add(item.Uid))
            {
                _selectionChanged?.Invoke();
            }
        }
        else if (_selectedUids.Remove(item.Uid))
        {
            _selectionChanged?.Invoke();
        }
        return;
    }

    /// <summary>
    /// Updates one item in place rather than re-running ProcessResults. The selection is refreshed
    /// first, so it stays current even on the early returns below, which skip every section change.
    /// </summary>
    protected override void EntityUpdated(ItemAssignment e)
    {
        var item = (RecipeItem)e.Target;
        ListKind kind = e.Kind;

        UpdateSelection(item, kind);
        // Section lookups and index building run against this copy of the sections; the recorded
        // changes are applied afterwards through UpdateSections.
        List<Group3> sections = Groups.Select(source => source.Clone()).ToList();
        List<(NameSortKind<RecipeItem>.ChangeKind, object, object)> changes = new List<(NameSortKind<RecipeItem>.ChangeKind, object, object)>();
        switch (kind)
        {
            // A Custom change is reclassified. An item that left the filter falls through to the
            // Pantry removal path, one that newly matches falls through to the Shopping add path,
            // and one that stays in is regrouped here. A null filter counts as a match.
            case ListKind.Custom:
                bool matches = Filter?.Evaluate(item) ?? true;
                bool contained = ContainsEntity(item);
                if (contained && !matches)
                {
                    kind = ListKind.Pantry;
                }
                else if (!contained & matches)
                {
                    kind = ListKind.Shopping;
                }
                else if (contained & matches)
                {
                    // No group recorded for the Id means the item was never grouped, so no change
                    // is emitted.
                    IngredientGroup2<RecipeItem> oldGroup = DictionaryExtensions.GetValueOrNull(_groupsById, item.Id);
                    if (oldGroup == null)
                    {
                        return;
                    }
                    // The old member entry is swapped for the updated object, matched by Id.
                    oldGroup.Members.RemoveWhere(member => member.Id == item.Id);
                    oldGroup.Members.Add(item);
                    // When the item is the sole member, the whole group follows it. The group is
                    // offered to the other groups in the target section, with oldGroup excluded so
                    // it cannot match itself. Merging into another group removes oldGroup;
                    // otherwise oldGroup is moved when its position changes, or just updated.
                    if (oldGroup.Members.Count == 1)
                    {
                        Group3 section = FindOrAddSection(item, sections);
                        IngredientIndex<RecipeItem> index = IngredientIndex<RecipeItem>.FromItems(section.Items);
                        var (exists, group) = _merger.FindOrCreateGroup(item, index, SelectedOnly, new HashSet<IngredientGroup2<RecipeItem>>() { oldGroup });
                        if (exists)
                        {
                            changes.Add((NameSortKind<RecipeItem>.ChangeKind.Updated, group, group));
                            changes.Add((NameSortKind<RecipeItem>.ChangeKind.Removed, oldGroup, null));
                            RemoveFromSections(oldGroup, sections);
                            _groupsById[item.Id] = group;
                        }
                        else if (IsOrderChanged(oldGroup, group))
                        {
                            changes.Add((NameSortKind<RecipeItem>.ChangeKind.Moved, oldGroup, oldGroup));
                            RemoveFromSections(oldGroup, sections);
                            section.Items.Add(oldGroup);
                        }
                        else
                        {
                            changes.Add((NameSortKind<RecipeItem>.ChangeKind.Updated, oldGroup, oldGroup));
                        }
                        // Runs after all three branches and copies the group FindOrCreateGroup
                        // returned onto oldGroup.
                        oldGroup.CopyFrom(group);
                    }
                    else
                    {
                        // When the group is shared, the item leaves oldGroup, which always reports
                        // an update. The item is then merged into a matching group in its section
                        // or placed in a new one.
                        _merger.RemoveFromGroup(oldGroup, item);
                        Group3 section = FindOrAddSection(item, sections);
                        IngredientIndex<RecipeItem> index = IngredientIndex<RecipeItem>.FromItems(section.Items);
                        var (exists, group) = _merger.FindOrCreateGroup(item, index, SelectedOnly, null);
                        if (exists)//this one already exists
                        {
                            // If the lookup returns oldGroup itself, a single update covers both
                            // sides.
                            if (oldGroup == group)
                            {
                                changes.Add((NameSortKind<RecipeItem>.ChangeKind.Updated, oldGroup, oldGroup));
                            }
                            else
                            {
                                changes.Add((NameSortKind<RecipeItem>.ChangeKind.Updated, oldGroup, oldGroup));
                                changes.Add((NameSortKind<RecipeItem>.ChangeKind.Updated, group, group));
                            }
                        }
                        else
                        {
                            changes.Add((NameSortKind<RecipeItem>.ChangeKind.Updated, oldGroup, oldGroup));
                            changes.Add((NameSortKind<RecipeItem>.ChangeKind.Added, group, group));
                            section.Items.Add(group);
                        }
                        _groupsById[item.Id] = group;
                    }
                }
                break;
        }
        // Removal, also reached from a Custom change that no longer matches. A sole member takes
        // the whole group with it; otherwise only the item leaves and the group is reported as
        // updated. Either way the item is dropped from all three maps.
        if (kind == ListKind.Pantry)
        {
            IngredientGroup2<RecipeItem> removedGroup;
            if (!_groupsById.TryGetValue(item.Id, out removedGroup))//if in the dictionary then it was allowed by the predicates
            {
                return;
            }
            if (removedGroup.Members.Count == 1)
            {
                changes.Add((NameSortKind<RecipeItem>.ChangeKind.Removed, removedGroup, null));
            }
            else
            {
                _merger.RemoveFromGroup(removedGroup, item);
                changes.Add((NameSortKind<RecipeItem>.ChangeKind.Updated, removedGroup, removedGroup));
            }
            _groupsById.Remove(item.Id);
            EntitiesById.Remove(item.Id);
            EntitiesByKey.Remove(item.Uid);
        }
        if (kind == ListKind.Shopping)
        {
            // With a null Filter the expression is null, which ?? turns into false, so the item is
            // added; only a filter that rejects the item stops here.
            if (!Filter?.Evaluate(item) ?? false)
            {
                return;
            }
            Group3 section = FindOrAddSection(item, sections);
            IngredientIndex<RecipeItem> index = IngredientIndex<RecipeItem>.FromItems(section.Items);
            var (exists, group) = _merger.FindOrCreateGroup(item, index, SelectedOnly, null);
            if (exists)//already exists
            {
                changes.Add((NameSortKind<RecipeItem>.ChangeKind.Updated, group, group));
            }
            else
            {
                // Added records carry no old item, only the new group.
                changes.Add((NameSortKind<RecipeItem>.ChangeKind.Added, null, group));
            }
            _groupsById[item.Id] = group;
            EntitiesById[item.Id] = item;
            EntitiesByKey[item.Uid] = item;
        }
        // The flag is raised only while the recorded changes are replayed, in the order they were
        // added; with no changes the loop does nothing.
        IsUpdatingSections = true;
        foreach (var (changeKind, oldItem, newItem) in changes)
        {
            UpdateSections(changeKind, oldItem, newItem);
        }
        IsUpdatingSections = false;
    }

    /// <summary>
    /// Searches the given list by exact name and appends a new empty section at its end when none
    /// matches.
    /// </summary>
    private Group3 FindOrAddSection(RecipeItem item, List<Group3> sections)
    {
        string sectionName = GroupKeySelector(item);
        var section = sections.FirstOrDefault(candidate => candidate.Name == sectionName);
        if (section == null)
        {
            section = new Group3(sectionName);
            sections.Add(section);
        }
        return section;
    }

    /// <summary>
    /// Removes the group from the first section that holds it and stops there.
    /// </summary>
    private void RemoveFromSections(IngredientGroup2<RecipeItem> group, List<Group3> sections)
    {
        foreach (Group3 section in sections)
        {
            if (section.Items.Contains(group))
            {
                section.Items.Remove(group);
                break;
            }
        }
    }

    /// <summary>
    /// Flattens all sections in order. Each item in Groups is cast to IngredientGroup2, so anything
    /// else stored there throws.
    /// </summary>
    public List<IngredientGroup2<RecipeItem>> GetAllEntries()
    {
        List<IngredientGroup2<RecipeItem>> entries = new List<IngredientGroup2<RecipeItem>>();
        foreach (Group3 section in Groups)
        {
            foreach (IngredientGroup2<RecipeItem> entry in section.Items)
            {
                entries.Add(entry);
            }
        }
        return entries;
    }

    /// <summary>
    /// Returns the group holding the item, found by Id, or null when the Id has no group, which
    /// covers every item with an Id of zero or less.
    /// </summary>
    public IngredientGroup2<RecipeItem> FindEntry(RecipeItem item)
    {
        IngredientGroup2<RecipeItem> entry;
        if (_groupsById.TryGetValue(item.Id, out entry))
        {
            return entry;
        }
        return null;
    }
}
