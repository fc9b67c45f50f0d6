/*
 * Orders groups by comparing their first items with the entity comparer. An empty group sorts
 * before a non-empty one, and two empty groups compare equal. Any items after the first are
 * ignored.
 */
using System.Collections.Generic;

namespace Recipes {
	public class GroupComparer : IComparer<Group3> {
		private System.Collections.Generic.IComparer<object> comparer;
		
		public GroupComparer(System.Collections.Generic.IComparer<object> comparer) {
			this.comparer = comparer;
		}

		public int Compare(Group3 x, Group3 y) {
			if (x.Items.Count == 0 && y.Items.Count == 0) {
				return 0;
			} else if (x.Items.Count == 0 && y.Items.Count > 0) {
				return -1;
			} else if (x.Items.Count > 0 && y.Items.Count == 0) {
				return 1;
			}
			object first = x.Items[0];
			object second = y.Items[0];
			return comparer.Compare(first, second);
		}
	}
}
