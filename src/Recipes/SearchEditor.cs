/*
 * One saved search is held in an editable form: name, criteria and optional since-date, together
 * with a name-sorted list of the stored searches. Unsaved changes are found by comparing a
 * snapshot tuple, taken when loading or saving, with a fresh one. Save, Rename and Delete each
 * write to the store, publish a message on the bus, and then reload the list. While there is no
 * baseline snapshot, IsDirty stays false, so a brand-new editor never reports changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Recipes;

public class SearchEditor
{
    /// <summary>
    /// Baseline of trimmed name, criteria JSON and encoded date. It stays null until a stored
    /// search is loaded or saved, and Delete of the current search resets it to null.
    /// </summary>
    private (string, string, long?)? _savedState;

    public string Name { get; set; } = "";

    public Group2 Criteria { get; set; } = new Group2(Group2.GroupLogic.All, null);

    public SortOrder2? SinceDate { get; set; }

    public string Identifier { get; private set; }

    public List<SavedSearch> Entries { get; private set; } = new List<SavedSearch>();

    public SearchEditor(SearchQuery a = null)
    {
        if (a != null)
        {
            Identifier = a.Identifier;
            Name = a.Name ?? "";
            Criteria = a.Criteria ?? new Group2(Group2.GroupLogic.All, null);
            SinceDate = a.SinceDate;
            // A baseline is taken only for a query that carries an identifier. A new query
            // therefore starts without one.
            if (a.Identifier != null)
            {
                _savedState = Snapshot();
            }
        }

        // The entry list is filled even when no query is given.
        Reload();
    }

    public bool IsSaved => Identifier != null;

    public bool HasName => !string.IsNullOrWhiteSpace(Name);

    public bool IsDirty => _savedState.HasValue && !Snapshot().Equals(_savedState.Value);

    /// <summary>
    /// Criteria are compared by their JSON text, so edits are seen even when the object stays the
    /// same. Because the name is trimmed, adding spaces alone does not mark the search dirty.
    /// </summary>
    private (string, string, long?) Snapshot()
        => (Name?.Trim() ?? "", Criteria.ToJson(), SinceDate?.Encoded);

    /// <summary>
    /// The first five entries in the name-sorted order Reload builds.
    /// </summary>
    public List<SavedSearch> TopEntries => Entries.Take(5).ToList();

    public SearchQuery ToQuery()
        => new SearchQuery
        {
            Name = Name?.Trim() ?? "",
            Criteria = Criteria,
            SinceDate = SinceDate,
            Identifier = Identifier
        };

    /// <summary>
    /// Saving updates the stored search that matches Identifier. If no identifier is set, or the
    /// store has no match, a new search is created with the store's next id. Afterwards the
    /// baseline is retaken and the list reloaded, so IsDirty turns false.
    /// </summary>
    public SavedSearch Save()
    {
        SavedSearch search = null;
        if (Identifier != null)
        {
            search = Stores.Items.FindByName(Identifier);
        }

        var isNew = search == null;
        if (isNew)
        {
            search = new SavedSearch();
            search.OrderFlag = Stores.Items.NextId();
        }

        search.Name = Name?.Trim() ?? "";
        search.ParsedRules = Criteria;
        search.SortOrder = SinceDate?.Encoded;
        Stores.Items.Save(search, true);
        // Creating and updating publish different list kinds.
        MessageBus.Instance.Publish(new ItemAssignment(search, isNew ? ListKind.Shopping : ListKind.Custom, true), typeof(SavedSearch));
        // From here on, Identifier is the stored search's Uid, so the next Save updates that
        // record.
        Identifier = search.Uid;
        _savedState = Snapshot();
        Reload();
        return search;
    }

    public void Reload()
    {
        // Entries whose status equals a set lookup string are left out. The rest are sorted by
        // name, current culture, ignoring case.
        Entries = Stores.Items.ListAll(false)
            .Where(x => x.Status != ResourceStrings.Lookup(63699))
            .OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// This replaces all editor state and retakes the baseline, but it does not reload Entries.
    /// </summary>
    public void LoadFrom(SavedSearch a)
    {
        Identifier = a.Uid;
        Name = a.Name;
        Criteria = a.ParsedRules;
        SinceDate = SortOrder2.FromEncoded(a.SortOrder);
        _savedState = Snapshot();
    }

    public void Rename(SavedSearch a, string b)
    {
        // Null or blank names are ignored, and the stored name is trimmed.
        var name = b?.Trim();
        if (string.IsNullOrEmpty(name))
            return;

        a.Name = name;
        Stores.Items.Save(a, true);
        MessageBus.Instance.Publish(new ItemAssignment(a, ListKind.Custom, true), typeof(SavedSearch));
        // The editor's Name follows the rename only when the renamed search is the one being
        // edited.
        if (Identifier == a.Uid)
        {
            Name = name;
        }

        Reload();
    }

    public void Delete(SavedSearch a)
    {
        // Deleting the search being edited makes the editor unsaved and not dirty, so a later Save
        // creates a new record.
        if (Identifier == a.Uid)
        {
            Identifier = null;
            _savedState = null;
        }

        a.DeleteEntity();
        MessageBus.Instance.Publish(new ItemAssignment(a, ListKind.Pantry, true), typeof(SavedSearch));
        Reload();
    }
}
