/*
 * Base for objects that load their data in two stages and report progress through bindable flags.
 * Load sets IsLoading, runs PerformLoad on a thread-pool thread, then awaits PerformLoadAsync,
 * then sets IsLoaded and raises ViewModelLoaded. Derived classes fill in the hooks. OnLoadFinished
 * runs whether the load succeeded or failed.
 */
using System;
using System.Threading.Tasks;

namespace Recipes
{
    public class BoolSortComparer : ObservableModel
    {
        protected bool loadingState; public virtual bool IsLoading { get => loadingState; set => SetField(ref loadingState, value, ResourceStrings.Lookup(110024)); }
        protected bool loadedState; public virtual bool IsLoaded { get => loadedState; set => SetField(ref loadedState, value, ResourceStrings.Lookup(109700)); }
        protected bool showEmpty = true; public bool ShowEmptyView { get => showEmpty; set => SetField(ref showEmpty, value, ResourceStrings.Lookup(117382)); }

        /// <summary>
        /// Being async void, callers cannot await this; they learn the outcome from IsLoaded,
        /// ViewModelLoaded or OnLoadFinished.
        /// </summary>
        public virtual async void Load()
        {
            var tag = GetType().Name;

            try
            {
                using (Profiler.Begin2("Load", tag))
                {
                    IsLoading = true;
                    IsLoaded = false;

                    // PerformLoad runs on a pool thread; the await comes back to the caller's
                    // context before PerformLoadAsync starts.
                    await Task.Run(() =>
                    {
                        using (Profiler.Begin2("Thread", tag))
                            PerformLoad();
                    });

                    using (Profiler.Begin2("Task", tag))
                        await PerformLoadAsync();

                    IsLoading = false;
                    IsLoaded = true;

                    OnViewModelLoaded();
                }
            }
            catch (Exception ex)
            {
                TraceLog.LogError("Error in VMBase.Load", ex);
                // On failure IsLoaded stays false, as set before loading began, and
                // ViewModelLoaded is not raised.
                IsLoading = false;
            }
            finally
            {
                OnLoadFinished();
            }
        }

        protected virtual void PerformLoad() { }

        protected virtual void OnLoadFinished() { }

        protected virtual Task PerformLoadAsync() => Task.CompletedTask;

        public virtual event Action ViewModelLoaded;
        protected virtual void OnViewModelLoaded() {
            // Invoke event
            ViewModelLoaded?.Invoke();
        }
    }
}
