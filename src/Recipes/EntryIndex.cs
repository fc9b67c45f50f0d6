using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace Recipes
{
    /// <summary>
    /// Represents a singleton index of entries, allowing for form lookup and name resolution.
    /// </summary>
    public class EntryIndex
    {
        /// <summary>
        /// Lazy defers loading until Instance is first read and, by default, builds the index only
        /// once even when several threads read it at the same time.
        /// </summary>
        private static readonly Lazy<EntryIndex> instance = new Lazy<EntryIndex>(() => new EntryIndex());

        /// <summary>
        /// Gets the singleton instance of the index.
        /// </summary>
        public static EntryIndex Instance
        {
            get { return instance.Value; }
        }

        /// <summary>
        /// Gets the list of entries in the index.
        /// </summary>
        public List<Entry> Entries
        {
            get { return this.entries; }
        }

        /// <summary>
        /// Gets the list of categories.
        /// </summary>
        public List<string> Categories
        {
            get { return categories; }
        }

        /// <summary>
        /// Gets the list of alias parts collected from all forms.
        /// </summary>
        public List<string> Aliases
        {
            get { return this.aliases; }
        }

        private readonly List<Entry> entries = new List<Entry>();
        private readonly List<string> categories = new List<string>();
        private readonly List<string> aliases = new List<string>();
        private Dictionary<string, SeparatedName> formsByKey = new Dictionary<string, SeparatedName>();
        private Dictionary<string, SeparatedName> formsByName = new Dictionary<string, SeparatedName>();
        private Dictionary<string, List<string>> aliasesByLeaf = new Dictionary<string, List<string>>();
        private Dictionary<string, List<SeparatedName>> formsByLeaf = new Dictionary<string, List<SeparatedName>>();


        /// <summary>
        /// Initializes a new instance of the index, loading the entries and categories and building the lookup tables.
        /// </summary>
        public EntryIndex()
        {
            MarkupLineParser parser = new MarkupLineParser();
            foreach (KeyValuePair<string, JToken> group in (JObject)RecipeLoader.LoadJson(ResourceStrings.Lookup(11102)))
            {
                string key = group.Key;
                foreach (JToken data in (JArray)group.Value)
                {
                    Entry entry = Entry.Parse(key, data);
                    if (entry != null)
                    {
                        this.Entries.Add(entry);
                    }
                    else
                    {
                        TraceLog.LogError(ResourceStrings.Lookup(11037));
                    }
                }
            }

            // Categories are replaced wholesale by the loaded list, not merged with the initial
            // empty list.
            categories = RecipeLoader.LoadStringList(ResourceStrings.Lookup(11011));

            foreach (Entry entry in this.Entries)
            {
                foreach (SeparatedName form in entry.Forms)
                {
                    // Names and readings are keyed by the joined token keys from the parser, while
                    // formsByName keeps the raw text; FindForm looks only in formsByKey.
                    List<Token> nameTokens = parser.ParseLines(form.Name);
                    string nameKey = string.Join(ResourceStrings.Lookup(11258), nameTokens.Select(token => token.Key));
                    // A later form with the same key or name overwrites an earlier one, so the
                    // last entry in load order wins.
                    formsByKey[nameKey] = form;
                    formsByName[form.Name] = form;

                    if (form.AlternateName is string)
                    {
                        List<Token> readingTokens = parser.ParseLines(form.AlternateName);
                        string readingKey = string.Join(ResourceStrings.Lookup(11258), readingTokens.Select(token => token.Key));
                        formsByKey[readingKey] = form;
                        formsByName[form.AlternateName] = form;
                    }

                    // A name leaf and an alternate leaf both point at the same form, so
                    // FindFormByTags can match on either set of parts.
                    if (form.NameLeaf is string)
                        Register(form.NameLeaf, form.NameParts, form);
                    if (form.AlternateLeaf is string)
                        Register(form.AlternateLeaf, form.AlternateParts, form);
                }
            }
        }

        private void Register(string leaf, List<string> parts, SeparatedName form)
        {
            // Forms with no parts still go into formsByLeaf, but add nothing to the alias lists.
            if (parts.Count > 0)
            {
                if (!aliasesByLeaf.ContainsKey(leaf))
                {
                    aliasesByLeaf[leaf] = new List<string>();
                }
                // Parts are appended without removing duplicates, so the same alias can appear
                // more than once in a leaf list and in Aliases.
                aliasesByLeaf[leaf].AddRange(parts);
                this.Aliases.AddRange(parts);
            }

            if (!formsByLeaf.ContainsKey(leaf))
            {
                formsByLeaf[leaf] = new List<SeparatedName>();
            }
            formsByLeaf[leaf].Add(form);
        }


        /// <summary>
        /// Retrieves a form from the index based on its name.
        /// </summary>
        /// <param name="name">The name of the form.</param>
        /// <returns>The form if found, otherwise null.</returns>
        public SeparatedName FindForm(string name)
        {
            // Only the lowercased name is looked up; a key stored with upper-case letters cannot
            // be reached through this method.
            string key = name.ToLower();
            if (formsByKey.ContainsKey(key))
            {
                return formsByKey[key];
            }
            return null;
        }

        /// <summary>
        /// Retrieves a form with the specified leaf name whose parts equal the given tags.
        /// </summary>
        /// <param name="name">The leaf name of the form to retrieve.</param>
        /// <param name="tags">The tags that the form's parts must equal.</param>
        /// <returns>The matching form, or null if not found.</returns>
        public SeparatedName FindFormByTags(string name, List<string> tags)
        {
            string key = name.ToLower();
            if (formsByLeaf.ContainsKey(key))
            {
                foreach (SeparatedName form in formsByLeaf[key])
                {
                    // Parts and tags are compared as sets, so order and duplicates are ignored;
                    // for example, ["a","b","a"] matches ["b","a"]. The first form in registration
                    // order wins.
                    if (new HashSet<string>(form.NameParts).SetEquals(new HashSet<string>(tags)))
                        return form;
                    else if (new HashSet<string>(form.AlternateParts).SetEquals(new HashSet<string>(tags)))
                        return form;
                }
            }
            return null;
        }

        /// <summary>
        /// Searches for names and readings that start with the given prefix, one per entry.
        /// </summary>
        /// <param name="prefix">The prefix to search for.</param>
        /// <returns>A list of names that start with the given prefix.</returns>
        public List<string> Suggest(string prefix)
        {
            string key = prefix.ToLower();
            var matches = new HashSet<Entry>();
            foreach (var pair in formsByName)
            {
                string name = pair.Key;
                SeparatedName form = pair.Value;
                // Stored names are matched as they are, against a lowercased prefix, so names with
                // capitals only match when the prefix part is already lowercase.
                if (name.StartsWith(key))
                {
                    matches.Add(form.Owner);
                }
            }

            List<string> suggestions = new List<string>();
            // HashSet gives one suggestion per entry, but their order follows the set and not the
            // load order.
            foreach (var entry in matches)
            {
                foreach (SeparatedName form in entry.Forms)
                {
                    // Within a form the reading is tried before the name, and the first matching
                    // form ends the search for that entry.
                    if (form.AlternateName is string && form.AlternateName.StartsWith(key))
                    {
                        suggestions.Add(form.AlternateName);
                        break;
                    }
                    else if (form.Name.StartsWith(key))
                    {
                        suggestions.Add(form.Name);
                        break;
                    }
                }
            }

            return suggestions;
        }

        /// <summary>
        /// Replaces each known name with the name of its entry.
        /// </summary>
        /// <param name="names">The list of names to process.</param>
        /// <returns>The updated list of names.</returns>
        public List<string> ResolveNames(List<string> names)
        {
            List<string> resolved = new List<string>();

            foreach (string name in names)
            {
                SeparatedName form = this.FindForm(name);
                if (form != null)
                {
                    // Matched names become the owner's primary name even if they matched a variant
                    // form.
                    resolved.Add(form.Owner.Name);
                }
                else
                {
                    // Unknown names pass through unchanged, so the result always has the same
                    // count and order as the input.
                    resolved.Add(name);
                }
            }

            return resolved;
        }

        private List<string> GetAliases(string leaf)
        {
            if (aliasesByLeaf.ContainsKey(leaf))
            {
                // A copy is returned so that callers removing items do not change the index.
                return new List<string>(aliasesByLeaf[leaf]);
            }
            return new List<string>();
        }

        /// <summary>
        /// Retrieves the alias parts sharing the name's leaf, without the name's own parts.
        /// </summary>
        /// <param name="name">The name of the form.</param>
        /// <returns>The list of sibling alias parts.</returns>
        public List<string> GetSiblings(string name)
        {
            List<string> ownParts = new List<string>();
            string leaf = null;
            List<string> siblings = new List<string>();

            SeparatedName form = this.FindForm(name);
            if (form is SeparatedName)
            {
                // A name equal to the form's reading uses the alternate leaf and parts; any other
                // name uses the name leaf and parts.
                if (name == form.AlternateName)
                {
                    ownParts = form.AlternateParts;
                    leaf = form.AlternateLeaf;
                }
                else
                {
                    ownParts = form.NameParts;
                    leaf = form.NameLeaf;
                }
            }

            if (leaf is string)
            {
                siblings = this.GetAliases(leaf);
            }
            else
            {
                // Without a known form, the name itself is tried as a leaf.
                siblings = this.GetAliases(name);
            }

            foreach (string part in ownParts)
            {
                if (siblings.Contains(part))
                {
                    // Remove takes out only the first occurrence, so a duplicated alias part can
                    // still remain among the siblings.
                    siblings.Remove(part);
                }
            }

            return siblings;
        }
    }
}
