/*
 * Models names together with their singular and alternate forms. Ingredient4.FromJson turns a JSON
 * string, a two-element array or an object with extra alternatives into an entry whose variants
 * each point back to it. Names lists every spelling so the entries can be flattened. SeparatedName
 * splits a name and its alternate at a separator into leading parts and a final leaf.
 */
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Recipes {
	/// <summary>
	/// Used to store a unit or ingredient name and it's singular / plural forms
	/// </summary>
	public class NameVariant {
		/// <summary>
		/// Back reference that ResolveName uses to reach the entry's primary name.
		/// </summary>
		private Ingredient4 owner;
        public Ingredient4 Owner {
            get { return owner; }
			set { owner = value; }
		}

		private string name;
        public string Name {
            get { return this.name; }
			set { name = value; }
		}

		private string alternateName;
        public string AlternateName {
            get { return alternateName; }
			set { alternateName = value; }
		}
	}

	/// <summary>
	/// Used to store a unit or ingredient name and its singular / plural forms
	/// </summary>
	public class Ingredient4 : INameSource {
		/// <summary>
		/// Accepts three shapes: an object with a primary name, an optional alternate and an
		/// optional array of further alternatives; an array read as [name, alternate]; or a plain
		/// string. The primary variant always comes first. Returns null only when nothing was
		/// added, such as for a JSON null.
		/// </summary>
		public static Ingredient4 FromJson(JToken a) {
			var b = new Ingredient4();
			if (a is JObject c) {
				string d = (string)c[ResourceStrings.Lookup(6293)];
				string e = (string)c[ResourceStrings.Lookup(6281)];
				// The object form adds its primary variant even when both fields are missing,
				// which leaves a variant with a null Name.
				b.Alternatives.Add(new NameVariant() { Owner = b, Name = d, AlternateName = e });
				if (c[ResourceStrings.Lookup(6272)] is JArray g) {
					foreach (var h in g) {
						// Each extra alternative is either a [name, alternate] pair or a single
						// name with no alternate; null entries are skipped.
						if (h is JArray i) {
							b.Alternatives.Add(new NameVariant() { Owner = b, Name = (string)i[0], AlternateName = (string)i[1] });
						}
						else if ((string)h != null) {
							b.Alternatives.Add(new NameVariant() { Owner = b, Name = (string)h});
						}
					}
				}
			} else if (a is JArray f) {
				b.Alternatives.Add(new NameVariant() { Owner = b, Name = (string)f[0], AlternateName = (string)f[1] });
			} else if ((string)a != null) {
				b.Alternatives.Add(new NameVariant() { Owner = b, Name = (string)a });
			}
			if (b.Alternatives.Count == 0) return null;
			return b;
		}

		public System.Collections.Generic.List<NameVariant> Alternatives { get { return alternatives; } set { alternatives = value; }}
		/// <summary>
		/// Both read the first variant, so they need a non-empty Alternatives list. FromJson
		/// ensures this, but the setter does not.
		/// </summary>
		public string Name { get {return Alternatives[0].Name;}}
		public string AlternateName { get { return Alternatives[0].AlternateName; } }

		/// <summary>
		/// Yields lazily, in list order, each variant's name followed by its alternate when one is
		/// present.
		/// </summary>
		public System.Collections.Generic.IEnumerable<string> Names {
			get {
				foreach (var a in Alternatives) {
					yield return a.Name;
					if (a.AlternateName != null) yield return a.AlternateName;
				}
			}
		}

		private System.Collections.Generic.List<NameVariant> alternatives = new System.Collections.Generic.List<NameVariant>();
	}

	/// <summary>
	/// Used to store a unit or ingredient name and its singular / plural forms
	/// </summary>
	public class SeparatedName{
		private Entry owner;
        public Entry Owner {
            get { return owner; }
			set { owner = value; }
		}

		private string name;
        public string Name {
            get { return this.name; }
			set { name = value; }
		}

		private string alternateName;
        public string AlternateName {
            get { return alternateName; }
			set { alternateName = value; }
		}

		private System.Collections.Generic.List<string> alternateParts = new System.Collections.Generic.List<string>();
        public System.Collections.Generic.List<string> AlternateParts {
            get { return alternateParts; }
			set { alternateParts = value; }
		}

		private System.Collections.Generic.List<string> nameParts = new System.Collections.Generic.List<string>();
		private string alternateLeaf;
        public string AlternateLeaf {
            get { return alternateLeaf; }
			set { alternateLeaf = value; }
		}

		public System.Collections.Generic.List<string> NameParts {
            get { return nameParts; }
			set { nameParts = value; }
		}

		private string nameLeaf;
        public string NameLeaf {
            get { return nameLeaf; }
			set { nameLeaf = value; }
		}
		
		/// <summary>
		/// When c is null, the alternate fields stay null and the alternate parts list stays empty.
		/// </summary>
		public SeparatedName (Entry a, string b, string c) {
			Owner = a;
			(Name, NameParts, NameLeaf) = this.SplitName(b);
			if (c != null) (AlternateName, AlternateParts, AlternateLeaf) = this.SplitName(c);
		}

		/// <summary>
		/// With the separator present, the name is split on it. The last piece becomes the leaf,
		/// the list that Slice returns for 0 and Count-1 becomes the parts, and the returned name
		/// has each separator replaced by another resource string. For example, three pieces give
		/// the third as the leaf. Without a separator, the name is kept, the parts are empty and
		/// the leaf is null.
		/// </summary>
		private (string, System.Collections.Generic.List<string>, string) SplitName(string a) {
			string separator = ResourceStrings.Lookup(6010);
			if (a.Contains(separator)) {
				// StringSplitOptions.None keeps empty pieces, so a trailing separator gives an
				// empty leaf.
				var b = a.Split(new string[] { separator }, System.StringSplitOptions.None).ToList();
				var c = ListExtensions.Slice(b, 0, b.Count - 1);
				string d = b.Last();
                return (a.Replace(separator, ResourceStrings.Lookup(6001)), c, d);
			}
			return (a, new System.Collections.Generic.List<string>(), null);
		}
	}
}
