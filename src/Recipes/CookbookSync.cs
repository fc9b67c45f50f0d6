/*
 * Runs a one-time background pass that loads recipes in batches of 200, normalizes their times and
 * saves each one back. Start allows only one queued run at a time by setting isQueued under
 * syncLock, and Run clears that flag in its finally block. After a run ends, isDone blocks further
 * starts until ResumeSync clears it. The RequestSync overloads call Start only when a group uses
 * some field or a sort order is on a numeric field. While batches are processed, IsRunning is
 * true, and Run publishes a ToggleState2 true/false pair on the message bus.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Recipes
{
    /// <summary>Background pass that normalizes every stored recipe in batches.</summary>
    public static class CookbookSync
    {
        private const int BatchSize = 200;

        private static readonly object syncLock = new object();
        /// <summary>
        /// True from Start until Run's finally block, so a second Start call returns without
        /// launching another task.
        /// </summary>
        private static bool isQueued;
        /// <summary>
        /// Set when a run ends, even one that found no recipes or failed, so Start does nothing
        /// until ResumeSync resets it.
        /// </summary>
        private static bool isDone;

        public static bool IsRunning { get; private set; }

        internal static Task? RunningTask { get; private set; }

        internal static void ResumeSync()
        {
            lock (syncLock)
            {
                isDone = false;
            }
        }

        public static void RequestSync(Group2 group)
        {
            if (group == null || !group.UsesAnyField())
                return;
            Start();
        }

        public static void RequestSync(SortOrder2 order)
        {
            if (FieldExtensions.IsNumericField(order.Field))
                Start();
        }

        public static void Start()
        {
            lock (syncLock)
            {
                if (isQueued || isDone)
                    return;
                isQueued = true;
            }
            // The task is launched outside the lock, and RunningTask is replaced on each
            // successful Start.
            RunningTask = Task.Run(Run);
        }

        private static void ProcessBatches(List<Recipe4> batch)
        {
            while (batch.Count > 0)
            {
                foreach (Recipe4 recipe in batch)
                {
                    recipe.NormalizeTimes();
                    Stores.MealGroupService.SaveRecipe(recipe);
                }
                // The last recipe's Uid serves as the cursor for the next fetch; the loop ends
                // once a fetch returns an empty list, so the index into an empty batch is never
                // reached.
                batch = Stores.MealGroupService.GetRecentRecipes(BatchSize, batch[batch.Count - 1].Uid);
            }
        }

        private static void Run()
        {
            bool announced = false;
            try
            {
                using (ProfileScope scope = Profiler.Begin2(ResourceStrings.Lookup(63587), null))
                {
                    List<Recipe4> batch = Stores.MealGroupService.GetRecentRecipes(BatchSize, null);
                    if (batch.Count > 0)
                    {
                        lock (syncLock)
                        {
                            IsRunning = true;
                        }
                        // Records that ToggleState2(true) was published, so the matching false is
                        // sent only when a true went out first.
                        announced = true;
                        MessageBus.Instance.Publish(new ToggleState2(true));
                        ProcessBatches(batch);
                    }
                }
            }
            catch (Exception ex)
            {
                TraceLog.LogError($"{ResourceStrings.Lookup(63499)}{ex}");
            }
            finally
            {
                // Runs on success, on an empty first batch and on an exception alike, so the flags
                // never stay stuck as queued or running.
                lock (syncLock)
                {
                    isQueued = false;
                    IsRunning = false;
                    isDone = true;
                }
                if (announced)
                    MessageBus.Instance.Publish(new ToggleState2(false));
            }
        }
    }
}
