using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;

namespace Recipes
{
    /// <summary>
    /// Represents an entry with its forms (name and optional reading) and its tags.
    /// </summary>
    public class Entry : INameSource
    {
        /// <summary>
        /// Gets or sets the key the entry was listed under.
        /// </summary>
        public string Key { get; set; }

        /// <summary>
        /// Gets or sets the forms of the entry; the first one is the primary form.
        /// </summary>
        public List<SeparatedName> Forms { get; set; } = new List<SeparatedName>();

        /// <summary>
        /// Gets or sets the tags of the entry.
        /// </summary>
        public List<string> Tags { get; set; } = new List<string>();

        /// <summary>
        /// Creates an entry from JSON data: an object, a [name, reading] pair or a plain name.
        /// </summary>
        /// <param name="key">The key the entry was listed under.</param>
        /// <param name="data">The JSON data of the entry.</param>
        /// <returns>The entry, or null if it has no forms.</returns>
        public static Entry Parse(string key, JToken data)
        {
            Entry entry = new Entry();
            entry.Key = key;

            if (data is JObject obj)
            {
                string name = (string)obj[ResourceStrings.Lookup(5997)];
                string reading = (string)obj[ResourceStrings.Lookup(5990)];
                entry.Forms.Add(new SeparatedName(entry, name, reading));
                // Variants can be a [name, reading] pair or a plain string; any other token kind
                // is skipped.
                if (obj[ResourceStrings.Lookup(5916)] is JArray variants)
                {
                    foreach (JToken variant in variants)
                    {
                        if (variant is JArray pair)
                            entry.Forms.Add(new SeparatedName(entry, (string)pair[0], (string)pair[1]));
                        else if ((string)variant is string)
                            entry.Forms.Add(new SeparatedName(entry, (string)variant, null));
                    }
                }
                JToken tags = obj[ResourceStrings.Lookup(11372)];
                // Tags stay as the empty default list when the object has no tags property.
                if (tags != null) entry.Tags = tags.ToObject<List<string>>();
            }
            else if (data is JArray pair)
            {
                // A pair must have at least two items; the second becomes the reading.
                entry.Forms.Add(new SeparatedName(entry, (string)pair[0], (string)pair[1]));
            }
            else if ((string)data is string)
            {
                entry.Forms.Add(new SeparatedName(entry, (string)data, null));
            }

            // A token that is neither an object, an array nor a string adds no form, so the entry
            // is dropped here and every kept entry has at least one form, which Name and Reading
            // rely on.
            if (entry.Forms.Count == 0)
                return null;

            return entry;
        }


        /// <summary>
        /// Gets the name of the primary form.
        /// </summary>
        public string Name
        {
            get
            {
                return Forms[0].Name;
            }
        }

        /// <summary>
        /// Gets the reading of the primary form.
        /// </summary>
        public string Reading
        {
            get
            {
                return Forms[0].AlternateName;
            }
        }

        /// <summary>
        /// Gets the names and readings of all forms.
        /// </summary>
        public IEnumerable<string> Names
        {
            get
            {
                foreach (SeparatedName form in Forms)
                {
                    yield return form.Name;
                    // Forms without a reading yield only their name, so an entry with two such
                    // forms yields two items.
                    if (form.AlternateName is string)
                        yield return form.AlternateName;
                }
            }
        }
    }
}
