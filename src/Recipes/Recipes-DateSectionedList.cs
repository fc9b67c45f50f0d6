/*
 * Groups meal plan entries into one DateSection per value in Dates, named with the current
 * culture's short date format, and files each entry under its calendar day. Dates must be set
 * before ProcessResults, which iterates it.
 */
using System;
using System.Collections.Generic;

namespace Recipes;

public class DateSectionedList : NameSortKind<MealPlanEntry>
{
    private List<DateTime> _dates;

    public List<DateTime> Dates
    {
        get { return _dates; }
        set { _dates = value; }
    }

    public DateSectionedList(EntityFilter filter) : base(filter)
    {
        KeepEmptyGroups = true;
    }

    public override void ProcessResults(IEnumerable<MealPlanEntry> results)
    {
        EntitiesById = new Dictionary<long, MealPlanEntry>();
        EntitiesByKey = new Dictionary<string, MealPlanEntry>();
        Groups = new List<Group3>();
        Dictionary<DateTime, Group3> sectionsByDate = new Dictionary<DateTime, Group3>();
        foreach (DateTime date in Dates)
        {
            DateSection section = new DateSection(date.ToShortDateString(), date);
            Groups.Add(section);
            sectionsByDate[date] = section;
        }
        foreach (MealPlanEntry entry in results)
        {
            // Entries are matched by exact DateTime equality on the truncated day, so a Dates
            // value with a time of day never receives entries, and entry.Date must hold a value.
            // An entry with no matching section is still indexed by Id and Uid. If Dates holds the
            // same day twice, only the later section receives entries.
            DateTime day = DateTimeExtensions.TruncateToDate(entry.Date.Value);
            Group3 section = DictionaryExtensions.GetValueOrNull(sectionsByDate, day);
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

public class DateSection : Group3
{
    private DateTime _date;

    public DateTime Date
    {
        get { return _date; }
        set { _date = value; }
    }

    /// <summary>
    /// Checked against DateTime.Today on every read.
    /// </summary>
    public bool IsToday
    {
        get { return DateTimeExtensions.IsSameDay(Date, DateTime.Today); }
    }

    public DateSection(string name, DateTime date) : base(name)
    {
        this.Date = date;
    }
}
