/*
 * Extends ViewModelCollection so that each group row whose HasObjects is false is followed by an
 * EmptyPlaceholder row. Since the view list then holds more rows than the source, ToViewIndex and
 * ToCollectionIndex translate positions between the two. Add, Remove and Move on the source
 * rebuild the whole list, while Replace swaps one row in place and then adds or removes its
 * placeholder.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
namespace Recipes {
    public class GroupedCollection : ViewModelCollection {
        public GroupedCollection(System.Collections.ObjectModel.ObservableCollection<object> collection, System.Func<object, ObservableModel> factory) : base(collection, factory) {
        }
        protected override void Setup() {
            foreach (object obj in Collection) {
                object item = CreateViewModel(obj);
                this.Add(item);
                if (NeedsPlaceholder(item)) {
                    this.Add((object)new EmptyPlaceholder());
                }
            }
        }
        /// <summary>
        /// HasObjects is read only when a row is created or replaced, so a later change to it does
        /// not add or remove a placeholder.
        /// </summary>
        private static bool NeedsPlaceholder(object item) => item is NodeViewModel { HasObjects: false };
        protected override void InnerCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) {
            switch (e.Action) {
            default:
                return;
            case NotifyCollectionChangedAction.Add:
            case NotifyCollectionChangedAction.Remove:
            case NotifyCollectionChangedAction.Move:
                // Rebuilding avoids patching by index, because the event's indices count source
                // items and placeholders shift the rows after them.
                this.Clear();
                Setup();
                return;
            case NotifyCollectionChangedAction.Replace:
                // The old source index is mapped to its row before replacing; the placeholder, if
                // any, sits directly after that row.
                int index = ToViewIndex(e.OldStartingIndex);
                object newItem = CreateViewModel(e.NewItems[0]);
                this.SetItem(index, newItem);
                bool hasPlaceholder = index + 1 < this.Count && base[index + 1] is EmptyPlaceholder;
                bool needsPlaceholder = NeedsPlaceholder(newItem);
                if (hasPlaceholder && !needsPlaceholder) {
                    this.RemoveAt(index + 1);
                } else if (!hasPlaceholder && needsPlaceholder) {
                    this.Insert(index + 1, new EmptyPlaceholder());
                }
                return;
            case System.Collections.Specialized.NotifyCollectionChangedAction.Reset:
                // Reset clears all rows, placeholders included.
                this.Clear();
                return;
            }
        }
        /// <summary>
        /// Counts non-placeholder rows until the count passes collectionIndex. For rows [A, P, B]
        /// with P a placeholder, index 1 gives A (count 1), P (count 1), B (count 2 &gt; 1), so it
        /// returns 2. An index past the end returns Count.
        /// </summary>
        public int ToViewIndex(int collectionIndex) {
            int count = 0;
            int index;
            for (index = 0; index < this.Count; index++) {
                if (!(base[index] is EmptyPlaceholder)) {
                    count++;
                }
                if (count > collectionIndex) {
                    break;
                }
            }
            return index;
        }
        /// <summary>
        /// Subtracts the placeholders that come before viewIndex. For rows [A, P, B], view index 2
        /// has one placeholder before it and gives 1; the placeholder's own index, 1, also gives 1.
        /// </summary>
        public int ToCollectionIndex(int viewIndex) {
            int placeholders = 0;
            for (int index = 0; index < viewIndex; index++) {
                if (base[index] is EmptyPlaceholder) {
                    placeholders++;
                }
            }
            return viewIndex - placeholders;
        }
    }
}
