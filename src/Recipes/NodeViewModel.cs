/*
 * A view model for one Group3 node, exposing its name through a replaceable selector, whether it
 * has items, a highlight flag and a detail string. HasObjects is set once from the item count in
 * the constructor; GroupedCollection reads it to decide on a placeholder, and ViewModelCollection
 * fills Detail.
 */
using System;
using System.Linq;
namespace Recipes {
    public class NodeViewModel : BoolSortComparer {
        private Group3 node;
        private bool hasObjects;
        private bool isHighlighted;
        private string detail;
        public Group3 Node {
            get {
                return node;
            }
            set {
                node = value;
            }
        }
        public string Name {
            get {
                // Evaluated on every read with no change notification, so replacing NameSelector
                // does not update a bound view by itself.
                return NameSelector.Invoke(Node);
            }
        }
        public bool HasObjects {
            get {
                return hasObjects;
            }
            set {
                this.SetField<bool>(ref hasObjects, value, ResourceStrings.Lookup(175670));
            }
        }
        public bool IsHighlighted {
            get {
                return isHighlighted;
            }
            set {
                this.SetField<bool>(ref isHighlighted, value, ResourceStrings.Lookup(175661));
            }
        }
        public string Detail {
            get {
                return detail;
            }
            set {
                this.SetField<string>(ref detail, value, ResourceStrings.Lookup(175839));
            }
        }
        public NodeViewModel(Group3 group) {
            Node = group;
            // A snapshot of the item count at construction; later changes to group.Items do not
            // update it, and a null group throws here.
            HasObjects = group.Items.Count > 0;
        }

        /// <summary>
        /// The default selector returns the node's own Name.
        /// </summary>
        public Func<Group3, string> NameSelector = (p) => p.Name;
    }
}
