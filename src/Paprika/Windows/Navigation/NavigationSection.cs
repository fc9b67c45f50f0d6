/*
 * One clickable tree entry pairing a display name and icon with the Section it opens.
 */
using Paprika.Shared;

namespace Paprika.Windows.Navigation
{
    public class NavigationSection
    {
        public string Name { get; set; }
        public Section Section { get; set; }
        public bool IsSelected { get; set; }
        public string Icon { get; set; }
    }
}
