/*
 * Models a countdown timer stored as name, total, remaining, completion date and recipe uid
 * columns. A running timer is marked by a CompletionDate, from which remaining time is computed
 * against the clock. A stopped timer keeps its remaining seconds in CurrentTime, and with neither
 * set the full TotalTime remains. Restart resets the duration but keeps whichever of those states
 * the timer was in.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Recipes;

public class TimerEntry : IdentifiedModel
{
    private string name;
    [Column("name")]
    public string Name
    {
        get { return name; }
        set { name = value; }
    }

    private double totalTime;
    [Column("total_time")]
    public double TotalTime
    {
        get { return totalTime; }
        set { totalTime = value; }
    }

    private double? currentTime;
    [Column("current_time")]
    public double? CurrentTime
    {
        get { return currentTime; }
        set { currentTime = value; }
    }

    private DateTime? completionDate;
    [Column("completion_date")]
    public DateTime? CompletionDate
    {
        get { return completionDate; }
        set { completionDate = value; }
    }

    private string recipeUid;
    [Column("recipe_uid")]
    public string RecipeUid
    {
        get { return recipeUid; }
        set { recipeUid = value; }
    }

    public bool HasCompletionDate => CompletionDate.HasValue;
    public bool HasAnyTime => CompletionDate.HasValue || CurrentTime.HasValue;
    /// <summary>
    /// A stopped timer whose CurrentTime is 0 does not count as finished; only a completion date
    /// that the clock has passed does.
    /// </summary>
    public bool IsFinished => HasCompletionDate && RemainingSeconds == 0;

    public double RemainingSeconds
    {
        get
        {
            if (CompletionDate.HasValue)
            {
                // The remaining time is measured in local time and clamped at 0. With completion
                // at 12:00:30 and now 12:00:10 it gives 20; after 12:00:30 it gives 0.
                var seconds = CompletionDate.Value - DateTime.Now;
                if (seconds.TotalSeconds > 0) return seconds.TotalSeconds;
                else return 0;
            }
            else if (CurrentTime.HasValue) return CurrentTime.Value;
            else return TotalTime;
        }
    }

    /// <summary>
    /// A null Name displays as an empty string.
    /// </summary>
    public string DisplayName => Name ?? "";

    public string FormattedRemaining => DurationFormatter.FormatSeconds(RemainingSeconds);

    public bool Restart(string name, double totalSeconds)
    {
        // Running is captured before any field changes, because the branch below reassigns
        // CompletionDate.
        bool running = HasCompletionDate;
        Name = name;
        TotalTime = totalSeconds;
        if (running)
        {
            // For example, Restart with 600 seconds at 18:00:00 sets completion to 18:10:00 and
            // returns true.
            CompletionDate = DateTime.Now.AddSeconds(totalSeconds);
            CurrentTime = null;
        }
        else
        {
            // Stop the timer
            CurrentTime = totalSeconds;
            // Clearing CompletionDate makes RemainingSeconds read CurrentTime, so the full new
            // duration shows.
            CompletionDate = null;
        }
        
        return running;
    }
}
