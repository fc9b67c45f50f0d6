/*
 * A row marker that GroupedCollection inserts after an empty group; it holds only a highlight flag
 * that raises change notification.
 */
namespace Recipes {
    public class EmptyPlaceholder : ObservableModel, IHighlightable {
        private bool isHighlighted;
        public bool IsHighlighted {
            get {
                return isHighlighted;
            }
            set {
                this.SetField<bool>(ref isHighlighted, value, ResourceStrings.Lookup(175620));
            }
        }
    }
}
