/*
 * A name/value configuration row: Name maps to the "name" column and Content to the "value"
 * column, and both properties store whatever string is assigned, null included.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace Recipes
{
    public class ConfigEntry : ModelBase
    {
        private string name;

        private string content;

        [Column("name")]
        public string Name
        {
            get
            {
                return this.name;
            }
            set
            {
                this.name = value;
            }
        }

        [Column("value")]
        public string Content
        {
            get
            {
                return this.content;
            }
            set
            {
                this.content = value;
            }
        }
    }
}
