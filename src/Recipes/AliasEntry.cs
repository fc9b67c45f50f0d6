/*
 * Holds one group alias: Category names a group, Value is a unit that the group's table maps to,
 * and Name is the unit it is mapped from.
 */
namespace Recipes {
    internal class AliasEntry {
        private string name;
        public string Name {
            get { return this.name; }
            set { this.name = value; }
        }
        private string category;
        public string Category {
            get { return this.category; }
            set { this.category = value; }
        }
        private string value;
        public string Value {
            get { return this.value; }
            set { this.value = value; }
        }
    }
}
