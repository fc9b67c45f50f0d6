/*
 * A named tree group of arbitrary items, shown expanded unless IsExpanded is cleared.
 */
using System.Collections.ObjectModel;

namespace Paprika.Windows.Navigation
{
    public class NavigationGroup
    {
        public string Name { get; set; }
        public ObservableCollection<object> Items { get; set; }
        public bool IsExpanded { get; set; } = true;
    }
}
