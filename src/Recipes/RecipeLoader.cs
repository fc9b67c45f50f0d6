/*
 * Reads JSON resources through AppPaths and turns them into tokens, string lists or name entries.
 */
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Recipes {
    /// <summary>
    /// wrapper for JSON.load
    /// </summary>
    public class RecipeLoader {
        public static JToken LoadJson(string a){
            using (var b = AppPaths.GetResourceStream(a)) {
                using (var c = new StreamReader(b)) {
                    using (var d = new JsonTextReader(c)) {
                        // JToken.Load reads the whole token before the readers and stream are
                        // disposed, so the returned tree does not depend on them.
                        return JToken.Load(d);
                    }
                }
            }
        }

        public static System.Collections.Generic.List<string> LoadStringList(string a) {
            return LoadJson(a).ToObject<System.Collections.Generic.List<string>>();
        }
        
        public static System.Collections.Generic.List<Ingredient4> LoadIngredients(string a) {
            var b = new System.Collections.Generic.List<Ingredient4>();
			// The root must be an array or the cast throws; entries that FromJson rejects are
			// dropped.
			foreach (JToken c in ((JArray)LoadJson(a))) {
				Ingredient4 d = Ingredient4.FromJson(c);
				if (d != null) b.Add(d);
			}
			return b;
		}

		/// <summary>
		/// Deferred: names are produced only while the result is enumerated, in source order.
		/// </summary>
		public static System.Collections.Generic.IEnumerable<string> JoinNames(System.Collections.Generic.IEnumerable<INameSource> a) {
			foreach (INameSource d in a) {
				foreach (var c in d.Names) {
					yield return c;
				}
			}
		}
	}
}
