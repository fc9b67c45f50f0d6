/*
 * Holds an optional override string and a one-entry cache of nutrition analysis results, keyed by
 * the ingredient key joined to the override state's JSON. LoadAsync returns the cached result,
 * joins a load already running for the same key, or starts MatchIngredient on the thread pool and
 * records it as pending. The generation counter lets Reset discard loads that finish after it ran.
 */
using System;
using System.Threading.Tasks;
using Paprika.Shared.Nutrition;

namespace Recipes
{
    public class OverrideCache
    {
        private string cachedString;
        private bool cachedStringValid;
        private string cachedFdcId;
        private RecipeAnalysisResult cachedPayload;
        private string pendingKey;
        private System.Threading.Tasks.Task<RecipeAnalysisResult> pendingTask;
        private int generation;

        public string OverrideValue
        {
            get => cachedString;
            private set => cachedString = value;
        }

        public bool HasOverride
        {
            get => cachedStringValid;
            private set => cachedStringValid = value;
        }

        /// <summary>
        /// Returns fallback until SetOverride runs; after SetOverride(null) it returns null, not
        /// fallback.
        /// </summary>
        public string ValueOrDefault(string fallback)
        {
            if (!HasOverride) return fallback;
            else return OverrideValue;
        }

        public void SetOverride(string value)
        {
            HasOverride = true;
            OverrideValue = value;
        }

        public RecipeAnalysisResult FindCachedResult(string key, RecipeOverrideState overrideState)
        {
            string cacheKey = BuildCacheKey(key, overrideState);
            // A null cache key never matches, so a state that fails to serialize is never served
            // from the cache.
            if (cacheKey != null && cacheKey == cachedFdcId) return cachedPayload;
            else return null;
        }

        public async System.Threading.Tasks.Task<RecipeAnalysisResult> LoadAsync(string key, double seconds, RecipeOverrideState overrideState)
        {
            string cacheKey = BuildCacheKey(key, overrideState);
            // Without a usable key the result is computed fresh and is neither cached nor shared.
            if (cacheKey == null) return await ComputeAsync(key, seconds, overrideState);
            if (cacheKey == cachedFdcId) return cachedPayload;
            // For example, two back-to-back loads of the same key and state both await the first
            // call's task rather than running the match twice.
            if (cacheKey == pendingKey) return await pendingTask;

            Task<RecipeAnalysisResult> task = ComputeAsync(key, seconds, overrideState);
            int startGeneration = generation;
            pendingKey = cacheKey;
            pendingTask = task;
            RecipeAnalysisResult result;
            try
            {
                result = await task;
            }
            catch
            {
                // A failed analysis frees its own pending slot so the next load of the key starts again.
                if (pendingTask == task)
                {
                    pendingKey = null;
                    pendingTask = null;
                }
                throw;
            }
            // If Reset ran during the await, the caller still gets the result, but the cache and
            // pending slot now belong to newer state and are left alone.
            if (startGeneration != generation) return result;
            // A load for another key may have taken the pending slot meanwhile, so it is cleared
            // only if it still names this key.
            if (pendingKey == cacheKey)
            {
                pendingKey = null;
                pendingTask = null;
            }
            // Null results are not stored, so the next load recomputes them.
            if (result != null)
            {
                cachedFdcId = cacheKey;
                cachedPayload = result;
            }
            return result;
        }

        public void Refresh(string key, double seconds)
        {
            if (!HasOverride) return;
            // The task is not awaited; its result is kept through the pending slot and the cache
            // rather than returned.
            LoadAsync(key, seconds, ParseState(OverrideValue));
        }

        public void Reset()
        {
            // Bumping the generation makes loads still in flight skip writing their results back.
            generation++;
            cachedString = null;
            cachedStringValid = false;
            cachedFdcId = null;
            cachedPayload = null;
            pendingKey = null;
            pendingTask = null;
        }

        public OverrideCache()
        {
        }

        private static System.Threading.Tasks.Task<RecipeAnalysisResult> ComputeAsync(string key, double seconds, RecipeOverrideState overrideState)
        {
            return Task.Run(() => NutritionEngine.Instance.MatchIngredient(key, seconds, overrideState));
        }

        private static string BuildCacheKey(string key, RecipeOverrideState overrideState)
        {
            if (overrideState == null) return key + ResourceStrings.Lookup(39971);
            try { return key + ResourceStrings.Lookup(39971) + OverrideStateJson.ToJson(overrideState); }
            catch (Exception ex) { TraceLog.LogError(ResourceStrings.Lookup(40137), ex); return null; }
        }

        private static RecipeOverrideState ParseState(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            try { return OverrideStateJson.FromJson(json); }
            catch (Exception ex) { TraceLog.LogError(ResourceStrings.Lookup(40070), ex); return null; }
        }
    }
}
