using System;
using Recipes;
using Xunit;

namespace Paprika.Tests;

public class PlanningTests
{
    // Timers: a running timer counts down from its completion date and is finished at zero.
    [Fact]
    public void RunningTimerCountsDownAndFinishesAtZero()
    {
        var timer = new TimerEntry { Name = "Eggs", TotalTime = 600, CompletionDate = DateTime.Now.AddSeconds(90) };
        Assert.InRange(timer.RemainingSeconds, 85, 90);
        Assert.False(timer.IsFinished);

        timer.CompletionDate = DateTime.Now.AddSeconds(-5);
        Assert.Equal(0, timer.RemainingSeconds);
        Assert.True(timer.IsFinished);
    }

    [Fact]
    public void PausedTimerKeepsItsTimeAndUntouchedTimerShowsTheFullDuration()
    {
        var timer = new TimerEntry { TotalTime = 300 };
        Assert.Equal(300, timer.RemainingSeconds);
        Assert.False(timer.HasAnyTime);

        timer.CurrentTime = 0;
        Assert.Equal(0, timer.RemainingSeconds);
        Assert.True(timer.HasAnyTime);
        // Paused at zero is not finished: only a running timer finishes.
        Assert.False(timer.IsFinished);
    }

    [Fact]
    public void EditingATimerKeepsItRunningOrPaused()
    {
        var running = new TimerEntry { TotalTime = 60, CompletionDate = DateTime.Now.AddSeconds(30) };
        Assert.True(running.Restart("Rice", 120));
        Assert.Equal("Rice", running.Name);
        Assert.Null(running.CurrentTime);
        Assert.InRange(running.RemainingSeconds, 115, 120);

        var paused = new TimerEntry { TotalTime = 60, CurrentTime = 10 };
        Assert.False(paused.Restart("Pasta", 480));
        Assert.Null(paused.CompletionDate);
        Assert.Equal(480, paused.RemainingSeconds);
    }

    // Timers are added or edited only with a finite, positive duration.
    [Fact]
    public void TimerDurationMustBeFiniteAndPositive()
    {
        Assert.True(TimerManager.IsValidDuration(1));
        Assert.False(TimerManager.IsValidDuration(0));
        Assert.False(TimerManager.IsValidDuration(-5));
        Assert.False(TimerManager.IsValidDuration(double.NaN));
        Assert.False(TimerManager.IsValidDuration(double.PositiveInfinity));
    }

    // Menu entries go to sync with their scale under "scale". Made without the constructor, which
    // reads the string table.
    [Fact]
    public void MenuEntryRecordCarriesItsScale()
    {
        var item = (Paprika.Shared.Models.MenuItem)System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(typeof(Paprika.Shared.Models.MenuItem));
        item.RecipeUidString = "r1";
        item.Scale = "2";

        Assert.Equal("2", item.ToDictionary()["scale"]);
    }
}
