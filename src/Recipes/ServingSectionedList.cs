/*
 * Groups meal plan entries into one section per day of the plan in Servings, numbered from 1.
 * Servings must be set before ProcessResults reads its Days.
 */
using System;
using System.Collections.Generic;

namespace Recipes;

public class ServingSectionedList : NameSortKind<MealPlanEntry2>
{
    private MealPlan _mealPlan;

    public MealPlan Servings
    {
        get { return _mealPlan; }
        set { _mealPlan = value; }
    }

    public ServingSectionedList(EntityFilter filter) : base(filter)
    {
        KeepEmptyGroups = true;
    }

    public override void ProcessResults(IEnumerable<MealPlanEntry2> results)
    {
        EntitiesById = new Dictionary<long, MealPlanEntry2>();
        EntitiesByKey = new Dictionary<string, MealPlanEntry2>();
        Groups = new List<Group3>();
        var days = Servings.Days;
        Dictionary<long, Group3> sectionsByDay = new Dictionary<long, Group3>();
        for (int day = 0; day < days; day++)
        {
            // Interpolation runs first and yields Strings.CityText unchanged, which then serves as
            // the format string with day + 1 as its argument.
            Group3 section = new Group3(String.Format($"{Strings.CityText}", day + 1));
            Groups.Add(section);
            // Keys are 1-based: with Days = 3 they are 1, 2 and 3, so an entry with Day 0 or 4
            // lands in no section but is still indexed by Id and Uid. Zero or negative Days
            // creates no sections.
            sectionsByDay[day + 1] = section;
        }
        foreach (MealPlanEntry2 entry in results)
        {
            Group3 section = DictionaryExtensions.GetValueOrNull(sectionsByDay, entry.Day);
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
