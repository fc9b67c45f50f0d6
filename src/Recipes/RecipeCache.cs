/*
 * Keeps recipe responses as JSON files in one directory, each keyed by a SHA-256 hex string, with
 * an in-memory single-flight gate per key. ComputeKey derives the key. GetOrFetchAsync sends a key
 * through the gate to ReadOrCreateInternal, which returns a valid stored entry from TryLoad or
 * else awaits the fetch delegate and passes its result to Store. Store writes through a temporary
 * file and then calls Trim, which keeps only the MaxEntries most recently written files. TryLoad
 * refreshes a file's write time on each hit, so the files kept are the ones most recently stored
 * or read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Recipes
{
    public class RecipeCache
    {
        public const int CurrentFormatVersion = 1;
        public const string Environment = "production";
        public const string ClientName = "Paprika API";
        /// <summary>
        /// Lazy defers creating the shared instance until Instance is first read, and its default
        /// mode runs the factory at most once across threads.
        /// </summary>
        private static readonly Lazy<RecipeCache> Singleton = new Lazy<RecipeCache>(() => new RecipeCache(AppPaths.PluginDirectory, 300));
        private readonly string _cacheDirectory;
        private readonly int _maxEntries;
        /// <summary>
        /// Maps each key to its in-flight load. It is only read or changed under a lock on itself,
        /// and an entry lives only while the caller that created it is awaiting.
        /// </summary>
        private readonly Dictionary<string, Lazy<Task<RecipeCollection>>> _gate = new Dictionary<string, Lazy<Task<RecipeCollection>>>();

        public static RecipeCache Instance => Singleton.Value;

        public string CacheDirectory => _cacheDirectory;

        public int MaxEntries => _maxEntries;

        public RecipeCache(string cacheDirectory, int maxEntries = 300)
        {
            _cacheDirectory = cacheDirectory;
            _maxEntries = maxEntries;
        }

        /// <summary>
        /// Uses the input text itself when it has content; otherwise it hashes the bytes from
        /// responseProvider, which is invoked only in that case. Null bytes or a null provider give
        /// a null key. The chosen text is joined with the literal 1, the environment argument and
        /// the " (cached)" separator, then hashed again, so the same input under a different
        /// environment argument gives a different key.
        /// </summary>
        public static string ComputeKey(
            string hignredientInput,
            Func<byte[]> responseProvider,
            string productionOrDevelopment)
        {
            string text;
            if (StringExtensions.HasContent(hignredientInput))
            {
                text = hignredientInput;
            }
            else
            {
                var bytes = responseProvider?.Invoke();
                if (bytes == null)
                {
                    return null;
                }

                text = BytesToShortHex(Sha256(bytes));
            }

            var text2 = $"{1}{" (cached)"}{productionOrDevelopment}{" (cached)"}{text}";
            return BytesToShortHex(Sha256(System.Text.Encoding.UTF8.GetBytes(text2)));
        }

        /// <summary>
        /// Returns null instead of throwing for an empty key, a missing or unreadable file, or bad
        /// JSON. It also rejects an entry whose version is not 1, whose stored key differs from the
        /// one requested, or whose result fails HasContent.
        /// </summary>
        public CacheEntry TryLoad(string text)
        {
            if (!StringExtensions.HasContent(text))
            {
                return null;
            }

            var path = GetFilePath(text);
            try
            {
                if (!System.IO.File.Exists(path))
                {
                    return null;
                }

                var recipeCachedResponse = JsonConvert.DeserializeObject<CacheEntry>(System.IO.File.ReadAllText(path));
                var result = recipeCachedResponse;
                if (result == null || result.FormatVersion != 1 || result.Key != text || !HasContent(result.Result))
                {
                    return null;
                }

                try
                {
                    // Touching the write time on a hit moves the file toward the front of
                    // ListEntryFiles' order, so Trim deletes it later. A failure here is ignored
                    // and the hit still counts.
                    System.IO.File.SetLastWriteTimeUtc(path, DateTime.UtcNow);
                }
                catch (Exception)
                {
                }

                return result;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Skips empty keys and results that fail HasContent, so those are fetched again next time.
        /// Writing a .tmp file and moving it over the target means TryLoad reads either the
        /// previous file or the complete new one. On any write failure the error is logged and Trim
        /// is skipped.
        /// </summary>
        public void Store(
            RecipeCollection recipeResultV2,
            string text,
            string model)
        {
            if (!StringExtensions.HasContent(text) || !HasContent(recipeResultV2))
            {
                return;
            }

            var obj = new CacheEntry
            {
                Key = text,
                Model = model,
                Result = recipeResultV2
            };
            try
            {
                Directory.CreateDirectory(CacheDirectory);
                var path = GetFilePath(text);
                var path2 = path + ".tmp";
                System.IO.File.WriteAllText(path2, JsonConvert.SerializeObject(obj));
                System.IO.File.Move(path2, path, true);
            }
            catch (Exception ex)
            {
                TraceLog.LogError("RecipeResponseCache write failed", ex);
                return;
            }

            Trim();
        }

        /// <summary>
        /// Empty keys bypass the gate, and that caller runs its own load. For other keys, the first
        /// caller registers a Lazy and later callers that find it await the same task. Only the
        /// registering caller removes the entry once the task completes or faults, so the next call
        /// starts a fresh load that may be served from disk.
        /// </summary>
        public async Task<RecipeCollection> GetOrFetchAsync(
            string key,
            Func<Task<RecipeCollection>> fetch,
            string feature = "Paprika API")
        {
            if (!StringExtensions.HasContent(key))
            {
                return await ReadOrCreateInternal(key, fetch, feature);
            }

            // Single-flight: concurrent callers with the same key share one fetch.
            var flag = true;
            Lazy<Task<RecipeCollection>> lazy;
            lock (_gate)
            {
                if (!_gate.TryGetValue(key, out lazy))
                {
                    lazy = new Lazy<Task<RecipeCollection>>(() => ReadOrCreateInternal(key, fetch, feature));
                    _gate[key] = lazy;
                    flag = false;
                }
            }

            // A true flag means an existing entry was joined, so this caller leaves removal to the
            // caller that created it.
            if (flag)
            {
                return await lazy.Value;
            }

            try
            {
                return await lazy.Value;
            }
            finally
            {
                lock (_gate)
                {
                    _gate.Remove(key);
                }
            }
        }

        private async Task<RecipeCollection> ReadOrCreateInternal(
            string key,
            Func<Task<RecipeCollection>> fetch,
            string feature)
        {
            // A valid stored entry wins. A fetched result is passed to Store and returned even
            // when Store declines to keep it.
            if (TryLoad(key) is { } recipeCachedResponse)
            {
                return recipeCachedResponse.Result;
            }

            var result = await fetch();
            Store(result, key, feature);
            return result;
        }

        /// <summary>
        /// Deletes the directory and all its files, ignoring errors. Store recreates the directory
        /// on its next write.
        /// </summary>
        public void Clear()
        {
            try
            {
                if (System.IO.Directory.Exists(CacheDirectory))
                {
                    System.IO.Directory.Delete(CacheDirectory, true);
                }
            }
            catch (Exception)
            {
            }
        }

        public List<string> ListEntryFiles()
        {
            if (!System.IO.Directory.Exists(CacheDirectory))
            {
                return new List<string>();
            }

            // Newest write time first; Trim depends on this order.
            return System.IO.Directory.EnumerateFiles(CacheDirectory, "*.json").OrderByDescending(System.IO.File.GetLastWriteTimeUtc).ToList();
        }

        /// <summary>
        /// Keeps the first MaxEntries files from ListEntryFiles and deletes the rest. For example,
        /// 303 files with MaxEntries 300 loses the 3 oldest. A failed delete is skipped.
        /// </summary>
        internal void Trim()
        {
            var enumerable = ListEntryFiles().Skip(MaxEntries);
            foreach (var path in enumerable)
            {
                try
                {
                    System.IO.File.Delete(path);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Looks only at the first recipe. It counts if its name has content, otherwise if any
        /// ingredient has content, otherwise if any instruction has content. For example, an empty
        /// name, no ingredients and instructions ["", "Stir"] passes, while all three empty fails,
        /// whatever later recipes hold.
        /// </summary>
        public static bool HasContent(RecipeCollection recipeResultV2)
        {
            var recipe = recipeResultV2?.Recipes?.FirstOrDefault();
            if (recipe == null)
            {
                return false;
            }

            if (!StringExtensions.HasContent(recipe.Name))
            {
                var hasIngredients = recipe.Ingredients != null && recipe.Ingredients.Any(StringExtensions.HasContent);
                if (!hasIngredients)
                {
                    if (recipe.Instructions == null)
                    {
                        return false;
                    }

                    return recipe.Instructions.Any(StringExtensions.HasContent);
                }
            }

            return true;
        }

        private string GetFilePath(string text)
        {
            return System.IO.Path.Combine(CacheDirectory, text + ".json");
        }

        private static byte[] Sha256(byte[] data)
        {
            using var sHA = SHA256.Create();
            return sHA.ComputeHash(data);
        }

        private static string BytesToShortHex(byte[] bytes)
        {
            // BitConverter gives dash-separated uppercase pairs. Removing the dashes and lowering
            // the case leaves two hex digits per byte, which is 64 characters for a SHA-256 hash.
            return BitConverter.ToString(bytes).Replace("-", string.Empty).ToLowerInvariant();
        }
    }
}
