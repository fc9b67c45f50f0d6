/*
 * Pairs a name with a list of child objects of any type, which the constructor starts empty.
 */
using System.Collections.Generic;

namespace Paprika.Shared.Database
{
    public class SectionInfo
    {
        List<object> _children;
        public List<object> Children { get => _children; set => _children = value; }
        
        string _name;
        public string Name { get => _name; set => _name = value; }

        public SectionInfo(string name)
        {
            this.Name = name;
            this.Children = new List<object>();
        }

        public SectionInfo Copy()
        {
            // The list is new but holds the same child objects, so adding or removing children
            // stays separate while edits to a child are shared.
            return new SectionInfo(this.Name) { Children = new List<object>(this.Children)};
        }
    }
}
