/*
 * Mirrors a source ObservableCollection as a list of view models: one is built per source item,
 * and each later source change is applied at the matching position. Group3 items become
 * NodeViewModel rows and all other items go through the factory. After setup and after every
 * source change RowsChanged reapplies DetailFormatter to the node rows, so Detail stays current;
 * subclasses change the mapping by overriding Setup, CreateViewModel and InnerCollectionChanged.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
namespace Recipes {
    public class ViewModelCollection : System.Collections.ObjectModel.ObservableCollection<object> {
        protected System.Collections.ObjectModel.ObservableCollection<object> Collection;
        protected System.Func<object, ObservableModel> ViewModelFactory;
        private System.Func<Group3, string> detailFormatter;
        public ViewModelCollection(System.Collections.ObjectModel.ObservableCollection<object> collection, System.Func<object, ObservableModel> factory) {
            Collection = collection;
            // The subscription is never removed here. Setup is virtual and runs within this
            // constructor, so a subclass override runs before the subclass constructor body.
            Collection.CollectionChanged += new System.Collections.Specialized.NotifyCollectionChangedEventHandler(OnInnerCollectionChanged);
            ViewModelFactory = factory;
            Setup();
            RowsChanged();
        }
        protected virtual void Setup() {
            foreach (object obj in Collection) {
                object item = CreateViewModel(obj);
                this.Add(item);
            }
        }
        public System.Func<Group3, string> DetailFormatter {
            get {
                return detailFormatter;
            }
            set {
                // Setting a formatter applies it to the existing rows at once; setting null leaves
                // the current Detail values as they are.
                detailFormatter = value;
                ApplyDetails();
            }
        }
        protected void ApplyDetails() {
            if (DetailFormatter == null) {
                return;
            }
            // OfType picks only node rows, so placeholders and factory-built rows are skipped.
            foreach (NodeViewModel node in System.Linq.Enumerable.OfType<NodeViewModel>((System.Collections.IEnumerable)this)) {
                node.Detail = DetailFormatter.Invoke(node.Node);
            }
        }
        private void OnInnerCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) {
            InnerCollectionChanged(sender, e);
            RowsChanged();
        }
        protected virtual void RowsChanged() {
            ApplyDetails();
        }
        protected virtual object CreateViewModel(object item) {
            // Groups are checked first, so the factory is only used for items that are not Group3.
            Group3 group = item as Group3;
            if (group != null) {
                return new NodeViewModel(group);
            }
            return ViewModelFactory.Invoke(item);
        }
        protected virtual void InnerCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) {
            switch (e.Action) {
            default:
                return;
            case NotifyCollectionChangedAction.Add:
                // Only the first new item is taken, as with the single-item events
                // ObservableCollection raises; positions match one-to-one, so source indices are
                // used as is.
                this.Insert(e.NewStartingIndex, CreateViewModel(e.NewItems[0]));
                return;
            case NotifyCollectionChangedAction.Remove:
                this.RemoveAt(e.OldStartingIndex);
                return;
            case NotifyCollectionChangedAction.Move:
                // Move is ObservableCollection's own method, shifting the row from the old index
                // to the new one.
                Move(e.OldStartingIndex, e.NewStartingIndex);
                return;
            case NotifyCollectionChangedAction.Replace:
                this.SetItem(e.OldStartingIndex, CreateViewModel(e.NewItems[0]));
                return;
            case NotifyCollectionChangedAction.Reset:
                // Reset clears every row.
                this.Clear();
                return;
            }
        }
    }
}
