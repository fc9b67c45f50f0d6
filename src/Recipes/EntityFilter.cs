/*
 * Decides whether an entity belongs in a list and how items in it are ordered.
 */
using System.Collections.Generic;

namespace Recipes {
	public abstract class EntityFilter {
		public abstract bool Evaluate(object item);
		
		public abstract System.Collections.Generic.IComparer<object> Comparer { get; }
	}
}
