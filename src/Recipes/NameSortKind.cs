/*
 * Keeps an observable flat list in step with Groups. When GroupKeySelector is set, each group adds
 * its Group3 header followed by its items; otherwise the list holds the items of a single unnamed
 * group. ProcessResults builds everything from a result set and must run first, because the
 * dictionaries and Groups are null until then. After RegisterListener, each ItemAssignment message
 * for T is turned by OnChanged and EntityUpdated into an add, remove, move or update. Those change
 * Groups, both dictionaries and the flat list together, so the flat index arithmetic stays valid.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Recipes {
	public class NameSortKind<T> : ObservableCollection<object> where T : IdentifiedModel {
		private System.Collections.Generic.Dictionary<long, T> entitiesById;

		private System.Collections.Generic.Dictionary<string, T> entitiesByKey;
		
		private System.Collections.Generic.List<Group3> groups;
		
		public System.Collections.Generic.Dictionary<long, T> EntitiesById {
			get {
				return entitiesById;
			}
			set {
				entitiesById = value;
			}
		}

		public System.Collections.Generic.Dictionary<string, T> EntitiesByKey {
			get {
				return entitiesByKey;
			}
			set {
				entitiesByKey = value;
			}
		}
		
		public System.Collections.Generic.List<Group3> Groups {
			get {
				return groups;
			}
			set {
				groups = value;
			}
		}
		
		private EntityFilter filter;
	
		public EntityFilter Filter {
			get {
				return filter;
			}
			set {
				filter = value;
			}
		}

		/// <summary>
		/// When false, a move is carried out as a remove followed by an insert instead of a single
		/// Move.
		/// </summary>
		private bool moveBetweenGroups = true;	

		public bool MoveBetweenGroups {
			get {
				return moveBetweenGroups;
			}
			set {
				moveBetweenGroups = value;
			}
		}

		private bool isUpdatingSections;
		
		public bool IsUpdatingSections {
			get {
				return isUpdatingSections;
			}
			protected set {
				isUpdatingSections = value;
			}
		}

		private System.Func<object, string> groupKeySelector;
		
		public System.Func<object, string> GroupKeySelector {
			get {
				return groupKeySelector;
			}
			set {
				groupKeySelector = value;
			}
		}
		
		/// <summary>
		/// When true, a group that loses its last item stays in Groups, and its header stays in the
		/// list.
		/// </summary>
		private bool keepEmptyGroups;
		
		protected bool KeepEmptyGroups {
			get {
				return keepEmptyGroups;
			}
			set {
				keepEmptyGroups = value;
			}
		}
		
		protected bool HasGroups {
			get {
				return GroupKeySelector != null;
			}
		}
		
		public NameSortKind(EntityFilter filter) {
			Filter = filter;
		}
		
		/// <summary>
		/// Items keep the input order, and groups appear in the order their first item arrives.
		/// Nothing is sorted here, so later sorted inserts are placed relative to the input order.
		/// If two entities share an Id, the dictionaries keep the later one.
		/// </summary>
		public virtual void ProcessResults(System.Collections.Generic.IEnumerable<T> entities) {
			EntitiesById = new System.Collections.Generic.Dictionary<long, T>();
			EntitiesByKey = new System.Collections.Generic.Dictionary<string, T>();
			Groups = new System.Collections.Generic.List<Group3>();
			Group3 group = null;
			foreach (T entity in entities) {
				EntitiesById[entity.Id] = entity;
				SyncableEntity syncable = entity as SyncableEntity;
				if (syncable != null) {
					EntitiesByKey[syncable.Uid] = entity;
				}
				if (HasGroups) {
					int? groupIndex = FindGroupIndex(entity);
					if (groupIndex.HasValue) {
						group = Groups[groupIndex.Value];
					} else {
						group = new Group3(GroupKeySelector(entity));
						Groups.Add(group);
					}
				} else if (group == null) {
					group = new Group3(null);
					Groups.Add(group);
				}
				group.Items.Add(entity);
			}
			RebuildItems();
		}
		
		/// <summary>
		/// With grouping, groups A{a1,a2} and B{b1} produce [A, a1, a2, B, b1]. Without grouping,
		/// only the items are added.
		/// </summary>
		protected void RebuildItems() {
			Clear();
			foreach (Group3 group in Groups) {
				if (HasGroups) {
					Add(group);
				}
				foreach (object item in group.Items) {
					Add(item);
				}
			}
		}
		
		/// <summary>
		/// With grouping, finds the first group whose name equals the item's key. Without it,
		/// returns 0 once the single group exists.
		/// </summary>
		private int? FindGroupIndex(object item) {
			if (HasGroups) {
				string key = GroupKeySelector(item);
				for (int index = 0; index < Groups.Count; index++) {
					Group3 group = Groups[index];
					if (group.Name == key) {
						return index;
					}
				}
				return null;
			} else {
				if (Groups.Count > 0) {
					return 0;
				}
				return null;
			}
		}
		
		public void RegisterListener() {
			MessageBus.Instance.Subscribe<ItemAssignment>(OnChanged, typeof(T));
		}
		
		public void UnregisterListener() {
			MessageBus.Instance.Unsubscribe<ItemAssignment>(OnChanged, typeof(T));
		}
		
		/// <summary>
		/// A Shopping change for an entity already in the list becomes a Custom change, so it is
		/// re-evaluated as an update or move instead of being added a second time.
		/// </summary>
		public void OnChanged(ItemAssignment change) {
			if (change.Kind == ListKind.Shopping) {
				IdentifiedModel entity = change.Target as IdentifiedModel;
				if (entity != null && ContainsEntity(entity) == true) {
					change = new ItemAssignment(change.Target, ListKind.Custom, change.IsActive);
				}
			}
			EntityUpdated(change);
		}
		
		/// <summary>
		/// Pantry removes an entity that is present. Shopping adds when the filter passes or there
		/// is no filter. Custom compares filter result with membership: contained but not matching
		/// removes; matching but absent adds; both true moves or updates depending on the sort
		/// position.
		/// </summary>
		protected virtual void EntityUpdated(ItemAssignment change) {
			IdentifiedModel entity = (IdentifiedModel)change.Target;
			ChangeKind kind = ChangeKind.None;
			if (change.Kind == ListKind.Pantry) {
				if (ContainsEntity(entity) == true) {
					kind = ChangeKind.Removed;
				}
			} else if (change.Kind == ListKind.Shopping) {
				if (this.Filter?.Evaluate(entity) ?? true == true) {
					kind = ChangeKind.Added;
				}
			} else if (change.Kind == ListKind.Custom) {
				bool matches = this.Filter?.Evaluate(entity) ?? true;
				bool contained = ContainsEntity(entity);
				if (contained == true && matches == false) {
					kind = ChangeKind.Removed;
				} else if (contained == false && matches == true) {
					kind = ChangeKind.Added;
				} else if (contained == true && matches == true) {
					// Uses the stored instance because FindPosition searches Groups by reference.
					T existing = EntitiesById[entity.Id];
					bool orderChanged = IsOrderChanged(existing, entity);
					if (orderChanged == true) {
						kind = ChangeKind.Moved;
					} else {
						kind = ChangeKind.Updated;
					}
				}
			}
			if (kind != ChangeKind.None) {
				ModelBase oldItem = null;
				if (EntitiesById.ContainsKey(entity.Id)) {
					oldItem = (ModelBase)EntitiesById[entity.Id];
				}
				IdentifiedModel newItem = entity;
				// The flag is true only while the collection is being edited, so handlers of its
				// change events can tell these edits apart.
				IsUpdatingSections = true;
				UpdateSections(kind, oldItem, newItem);
				IsUpdatingSections = false;
				return;
			}
		}
		
		protected bool ContainsEntity(IdentifiedModel entity) {
			return EntitiesById.ContainsKey(entity.Id);
		}
		
		/// <summary>
		/// A different group, or no existing group for the key, counts as a move. Within the same
		/// group, the old row is removed from a copy and the new item's sorted index is compared.
		/// For example, in [a,b,c] with b at row 1, the copy is [a,c], and a b that now sorts after
		/// c lands at 2, so it counts as moved.
		/// </summary>
		protected bool IsOrderChanged(object oldItem, object newItem) {
			GridPosition position = FindPosition(oldItem);
			int? groupIndex = FindGroupIndex(newItem);
			if (groupIndex != position.Section) {
				return true;
			} else {
				var items = Groups[position.Section].Items.ToList();
				items.RemoveAt(position.Row);
				return ListExtensions.InsertSorted(items, newItem, Filter.Comparer) != position.Row;
			}
		}
		
		protected virtual void UpdateSections(ChangeKind kind, object oldItem, object newItem) {
			switch (kind) {
				case ChangeKind.Added:
					InsertItem(newItem);
					break;
				case ChangeKind.Removed:
					RemoveItem(oldItem);
					break;
				case ChangeKind.Moved:
					if (this.MoveBetweenGroups == true) {
						MoveItem(oldItem, newItem);
						break;
					}
					RemoveItem(oldItem);
					InsertItem(newItem);
					break;
				case ChangeKind.Updated:
					ReplaceItem(oldItem, newItem);
					break;
			}
		}
		
		/// <summary>
		/// Records the entity first, then inserts it in sorted order into its group. The flat index
		/// is computed after Groups already holds the item. For a new group, the header goes at the
		/// group's start and the item right after it. Without grouping, a new group only occurs
		/// when Groups is empty, so its start is 0.
		/// </summary>
		private void InsertItem(object item) {
			T entity = item as T;
			if (entity != null) {
				EntitiesById[entity.Id] = entity;
				SyncableEntity syncable = item as SyncableEntity;
				if (syncable != null) {
					EntitiesByKey[syncable.Uid] = entity;
				}
			}
			int? groupIndex = FindGroupIndex(item);
			if (groupIndex.HasValue) {
				int row = ListExtensions.InsertSorted(Groups[groupIndex.Value].Items, item, Filter.Comparer);
				GridPosition position = new GridPosition(groupIndex.Value, row);
				int index = GetFlatIndex(position);
				this.Insert(index, item);
			} else {
				Group3 group = new Group3(HasGroups ? GroupKeySelector(item) : null);
				group.Items.Add(item);
				GroupComparer comparer = new GroupComparer(Filter.Comparer);
				int groupPosition = ListExtensions.InsertSorted(Groups, group, comparer);
				int groupStart = GetGroupStartIndex(groupPosition);
				int itemIndex = groupStart;
				if (HasGroups) {
					itemIndex += 1;
					this.Insert(groupStart, group);
				}
				this.Insert(itemIndex, item);
			}
		}
		
		/// <summary>
		/// The position is found before anything is removed. The group's header sits directly
		/// before its first item, so when the group becomes empty the removed item was row 0 and
		/// its header is at index minus one.
		/// </summary>
		private void RemoveItem(object item) {
			T entity = item as T;
			if (entity != null) {
				EntitiesById.Remove(entity.Id);
				SyncableEntity syncable = item as SyncableEntity;
				if (syncable != null) {
					EntitiesByKey.Remove(syncable.Uid);
				}
			}
			GridPosition position = FindPosition(item);
			int index = GetFlatIndex(position);
			Group3 group = Groups[position.Section];
			group.Items.RemoveAt(position.Row);
			this.RemoveAt(index);
			if (group.Items.Count == 0 && ShouldRemoveGroup(group) == true) {
				Groups.RemoveAt(position.Section);
				if (HasGroups) {
					int headerIndex = index - 1;
					this.RemoveAt(headerIndex);
					return;
				}
			}
		}
		
		/// <summary>
		/// Keeps the same slot in both Groups and the list. SetItem raises a replace notification
		/// rather than a remove and add.
		/// </summary>
		private void ReplaceItem(object oldItem, object newItem) {
			GridPosition position = FindPosition(oldItem);
			int index = GetFlatIndex(position);
			Groups[position.Section].Items[position.Row] = newItem;
			this.SetItem(index, newItem);
			T entity = newItem as T;
			if (entity != null) {
				EntitiesById[entity.Id] = entity;
				SyncableEntity syncable = newItem as SyncableEntity;
				if (syncable != null) {
					EntitiesByKey[syncable.Uid] = entity;
				}
			}
		}
		
		/// <summary>
		/// The old item leaves Groups, but stays in the flat list until Move, so indexes derived
		/// from Groups leave it out while oldIndex still refers to it. Removing an emptied group's
		/// header shifts oldIndex down by one. Inserting a new header before the old item, or at
		/// its index, shifts it up by one. newIndex is the final slot once Move has taken the item
		/// out, and SetItem then swaps in the new instance.
		/// </summary>
		private void MoveItem(object oldItem, object newItem) {
			T entity = newItem as T;
			if (entity != null) {
				EntitiesById[entity.Id] = entity;
				SyncableEntity syncable = newItem as SyncableEntity;
				if (syncable != null) {
					EntitiesByKey[syncable.Uid] = entity;
				}
			}
			GridPosition oldPosition = FindPosition(oldItem);
			int oldIndex = GetFlatIndex(oldPosition);
			Group3 oldGroup = Groups[oldPosition.Section];
			oldGroup.Items.RemoveAt(oldPosition.Row);
			if (oldGroup.Items.Count == 0 && ShouldRemoveGroup(oldGroup) == true) {
				Groups.RemoveAt(oldPosition.Section);
				if (HasGroups) {
					int headerIndex = oldIndex - 1;
					this.RemoveAt(headerIndex);
					oldIndex--;
				}
			}
			int? groupIndex = FindGroupIndex(newItem);
			int newIndex = 0;
			if (groupIndex.HasValue) {
				int row = ListExtensions.InsertSorted(Groups[groupIndex.Value].Items, newItem, Filter.Comparer);
				GridPosition newPosition = new GridPosition(groupIndex.Value, row);
				newIndex = GetFlatIndex(newPosition);
			} else {
				Group3 group = new Group3(HasGroups ? GroupKeySelector(newItem) : null);
				group.Items.Add(newItem);
				GroupComparer comparer = new GroupComparer(Filter.Comparer);
				int groupPosition = ListExtensions.InsertSorted(Groups, group, comparer);
				int groupStart = GetGroupStartIndex(groupPosition);
				newIndex = groupStart + 1;
				if (HasGroups) {
					// The old item still occupies a slot ahead of this header in the list, so the
					// header goes one further on.
					if (oldIndex < groupStart) {
						groupStart += 1;
					}
					this.Insert(groupStart, group);
					if (groupStart <= oldIndex) {
						oldIndex += 1;
					}
				}
			}
			if (oldIndex != newIndex) {
				this.Move(oldIndex, newIndex);
			}
			this.SetItem(newIndex, newItem);
		}
		
		/// <summary>
		/// With grouping, adds one for the header. For example, group sizes 2 and 1 put section 1
		/// row 0 at 2+1+0+1 = 4, which is b1 in [A, a1, a2, B, b1].
		/// </summary>
		public int GetFlatIndex(GridPosition position) {
			if (HasGroups) {
				return GetGroupStartIndex(position.Section) + position.Row + 1;
			} else {
				return position.Row;
			}
		}
		
		/// <summary>
		/// Counts one header slot for each earlier group. A group index past the end returns the
		/// current list count.
		/// </summary>
		public int GetGroupStartIndex(int groupIndex) {
			int start = 0;
			for (int index = 0; index < Groups.Count; index++) {
				if (groupIndex == index) {
					return start;
				}
				int size = Groups[index].Items.Count + 1;
				start += size;
			}
			return Count;
		}
		
		/// <summary>
		/// With grouping, row 0 here is the header, so rows are offset by one compared with the
		/// item rows in Groups. Returns null when the index is past the end.
		/// </summary>
		public GridPosition GetPosition(int flatIndex) {
			// For example, with grouping and group sizes 2 and 1, flat index 3 gives (1,0), which
			// is the header of the second group.
			int end = 0;
			for (int index = 0; index < Groups.Count; index++) {
				int size = Groups[index].Items.Count + (HasGroups ? 1 : 0);
				end += size;
				int start = end - size;
				if (flatIndex >= start && flatIndex < end) {
					return new GridPosition(index, flatIndex - start);
				}
			}
			return null;
		}
		
		/// <summary>
		/// Row 0, the header with grouping or the first item without it, steps back one flat index
		/// and lands on the previous group's last row. An index past the end returns the last
		/// position.
		/// </summary>
		public GridPosition GetPreviousPosition(int flatIndex) {
			GridPosition position = GetPosition(flatIndex);
			if (position != null) {
				if (position.Row == 0) {
					return GetPosition(flatIndex - 1);
				}
				return position.Offset(0, -1);
			}
			return GetPosition(flatIndex - 1);
		}
		
		/// <summary>
		/// Ignores the group passed in and depends only on KeepEmptyGroups.
		/// </summary>
		protected bool ShouldRemoveGroup(Group3 group) {
			return !KeepEmptyGroups;
		}
		
		/// <summary>
		/// Compares by reference, so it matches only the exact instance stored in Groups. Returns
		/// null when there is no match.
		/// </summary>
		private GridPosition FindPosition(object item) {
			for (int section = 0; section < Groups.Count; section++) {
				Group3 group = Groups[section];
				for (int row = 0; row < group.Items.Count; row++) {
					object candidate = group.Items[row];
					if (candidate == item) {
						return new GridPosition(section, row);
					}
				}
			}
			return null;
		}
		
		/// <summary>
		/// Returns the items of every group in order, without headers.
		/// </summary>
		public System.Collections.Generic.List<object> Flatten() {
			System.Collections.Generic.List<object> items = new System.Collections.Generic.List<object>();
			foreach (Group3 group in Groups) {
				items.AddRange(group.Items);
			}
			return items;
		}
		
		/// <summary>
		/// Only entries that were SyncableEntity objects are indexed by Uid here.
		/// </summary>
		public T FindByKey(string key) {
			return DictionaryExtensions.GetValueOrNull<string, T>(EntitiesByKey, key);
		}
		
		protected enum ChangeKind {
			None,
			Added,
			Removed,
			Updated,
			Moved,
		}
	}
}
