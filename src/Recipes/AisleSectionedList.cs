/*
 * Groups meal plan entries into one section per aisle record, fetched fresh from Stores.Devices on
 * each ProcessResults call. The sections are created first, in fetch order, so an aisle appears
 * even when no entry lands in it. Each entry then goes into the section whose aisle Id equals the
 * Id of the category CategoryRegistry resolves for it, and RebuildItems runs last over the
 * finished groups.
 */
using System.Collections.Generic;

namespace Recipes;

public class AisleSectionedList : NameSortKind<MealPlanEntry>
{
    private List<ApiResponse> _aisles;

    public List<ApiResponse> Aisles
    {
        get { return _aisles; }
        set { _aisles = value; }
    }

    public AisleSectionedList(EntityFilter filter) : base(filter)
    {
        KeepEmptyGroups = true;
    }

    public override void ProcessResults(IEnumerable<MealPlanEntry> results)
    {
        EntitiesById = new Dictionary<long, MealPlanEntry>();
        EntitiesByKey = new Dictionary<string, MealPlanEntry>();
        Groups = new List<Group3>();
        Aisles = Stores.Devices.FetchAll();
        Dictionary<long, Group3> sectionsById = new Dictionary<long, Group3>();
        foreach (ApiResponse aisle in Aisles)
        {
            Group3 section = new Group3(aisle.DisplayName);
            Groups.Add(section);
            // If two aisles share an Id, both sections stay in Groups, but only the later one
            // receives entries.
            sectionsById[aisle.Id] = section;
        }
        foreach (MealPlanEntry entry in results)
        {
            ApiResponse category = CategoryRegistry.Instance.ResolveCategory(entry);
            // An entry whose category Id matches no aisle is left out of every section but is
            // still indexed by Id and Uid below.
            Group3 section = DictionaryExtensions.GetValueOrNull(sectionsById, category.Id);
            if (section != null)
            {
                section.Items.Add(entry);
            }
            EntitiesById[entry.Id] = entry;
            EntitiesByKey[entry.Uid] = entry;
        }
        RebuildItems();
        return;
    }
}
