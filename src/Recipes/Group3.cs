/*
 * Holds a named group of items; the name is null when no grouping key is used. Clone copies the
 * list but not the items, so both groups share the same item objects while later adds or removes
 * stay separate.
 */
using System.Collections.Generic;

namespace Recipes {
	public class Group3 {
		private System.Collections.Generic.List<object> items;
		
		private string name;
	
		public System.Collections.Generic.List<object> Items {
			get {
				return items;
			}
			set {
				items = value;
			}
		}
		
		public string Name {
			get { return name; }
			set { name = value; }
		}

		public Group3(string name) {
			Name = name;
			Items = new System.Collections.Generic.List<object>();
		}
		
		public Group3 Clone() {
			System.Collections.Generic.List<object> itemsCopy = new System.Collections.Generic.List<object>(Items);
			return new Group3(Name) {
				Items = itemsCopy
			};
		}
	}
}
