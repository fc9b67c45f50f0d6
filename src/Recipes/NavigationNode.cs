/*
 * Holds one tree group: its display name, a list of child nodes of any type, and an expansion flag
 * that starts true so groups open expanded. None of its properties raise change notifications, so
 * a bound view sees only additions to and removals from Children.
 */
using System.Collections.ObjectModel;

namespace Recipes
{
    public class NavigationNode
    {
        private string _name;
        private ObservableCollection<object> _children;

        public string Name
        {
            get
            {
                return _name;
            }

            set
            {
                _name = value;
            }
        }

        public ObservableCollection<object> Children
        {
            get
            {
                return _children;
            }

            set
            {
                _children = value;
            }
        }

        public bool IsExpanded
        {
            get
            {
                return _isExpanded;
            }

            set
            {
                _isExpanded = value;
            }
        }

        private bool _isExpanded = true;
    }
}
