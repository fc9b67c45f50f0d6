/*
 * Builds the single shared catalog on the first access to Instance. It loads one JSON resource
 * into the unit descriptions, step table and group tables, then loads two name lists into spelling
 * indexes. Only the constructor fills these dictionaries; the conversion methods just read them.
 * Lookups therefore depend on the names written here agreeing with the primary names that
 * ResolveName produces.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Recipes {
    public partial class ConversionCatalog {
        /// <summary>
        /// Singleton instance for global access
        /// </summary>
        public static ConversionCatalog Instance => lazyInstance.Value;
        /// <summary>
        /// Lazy in its default mode runs the private constructor once, even if several threads read
        /// Instance first. An exception thrown by the constructor is cached and rethrown on every
        /// later access.
        /// </summary>
        private static readonly System.Lazy<ConversionCatalog> lazyInstance = new System.Lazy<ConversionCatalog>(() => new ConversionCatalog());
        /// <summary>
        /// Keyed by a unit's name as written in the resource. This must match the primary name that
        /// ResolveName produces, or the lookups miss.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, MeasureInfo> unitInfos = new System.Collections.Generic.Dictionary<string, MeasureInfo>();
        /// <summary>
        /// Maps a unit to the threshold and next unit that ReduceQuantity climbs to.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, Measurement2> unitSteps = new System.Collections.Generic.Dictionary<string, Measurement2>();
        /// <summary>
        /// Keyed by the target unit of a group mapping, so that MapUnitForGroup can find the group
        /// a unit belongs to.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, AliasEntry> aliasEntries = new System.Collections.Generic.Dictionary<string, AliasEntry>();
        /// <summary>
        /// Maps a group name to a table from resolved unit name to the unit used in that group. The
        /// constructor replaces this dictionary wholesale.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string>> groupConversions = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string>>();
        /// <summary>
        /// Every singular and alternate spelling of a unit maps to its variant, and the first entry
        /// that lists a spelling keeps it.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, NameVariant> unitNames = new System.Collections.Generic.Dictionary<string, NameVariant>();
        private readonly System.Collections.Generic.Dictionary<string, NameVariant> otherNames = new System.Collections.Generic.Dictionary<string, NameVariant>();
        private System.Collections.Generic.List<Ingredient4> unitEntries = new System.Collections.Generic.List<Ingredient4>();
        private System.Collections.Generic.List<Ingredient4> otherEntries = new System.Collections.Generic.List<Ingredient4>();
        private ConversionCatalog() {
            JObject ast = (JObject)RecipeLoader.LoadJson(ResourceStrings.Lookup(6189));
            #region units & translates
            // A later unit with the same name overwrites the earlier description.
            foreach (JToken unit in (JArray)ast[ResourceStrings.Lookup(6399)]) {
                string name = (string)unit[ResourceStrings.Lookup(6387)];
                string kind = (string)unit[ResourceStrings.Lookup(6375)];
                string system = (string)unit[ResourceStrings.Lookup(6368)];
                double amount = (double)unit[ResourceStrings.Lookup(6299)];
                // Any kind other than the one resource value is treated as Number, and any system
                // other than the one value is treated as Replace.
                unitInfos[name] = new MeasureInfo() {
                    Label = name,
                    Source = kind == ResourceStrings.Lookup(6286) ? InputKind.Text : InputKind.Number,
                    Unit = system == ResourceStrings.Lookup(6006) ? ImportMode.Merge : ImportMode.Replace,
                    Amount = amount
                };
            }
            foreach (JToken step in (JArray)ast[ResourceStrings.Lookup(5944)]) {
                string name = (string)step[ResourceStrings.Lookup(6387)];
                double quantity = (double)step[ResourceStrings.Lookup(5931)];
                string next = (string)step[ResourceStrings.Lookup(6135)];
                // Notes holds the name of the next unit that ReduceQuantity moves to.
                unitSteps[name] = new Measurement2() { Name = name, Quantity = quantity, Notes = next };
            }
            // The initial empty dictionary is discarded here in favour of the deserialized tables.
            groupConversions = ast[ResourceStrings.Lookup(6122)].ToObject<System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string>>>();
            foreach (var group in groupConversions) {
                string category = group.Key;
                foreach (var pair in group.Value) {
                    // Keyed by the mapped-to unit. If two groups map to the same unit, the later
                    // group's entry wins, and a unit that appears only as a source in a group is
                    // not recognised as belonging to it.
                    aliasEntries[pair.Value] = new AliasEntry() { Name = pair.Key, Category = category, Value = pair.Value };
                }
            }
            #endregion
            unitEntries = RecipeLoader.LoadIngredients(ResourceStrings.Lookup(6112));
            foreach (Ingredient4 entry in unitEntries) {
                foreach (NameVariant variant in entry.Alternatives) {
                    // Both spellings point to the same variant, so ResolveName and
                    // GetSecondaryName work from either one. The ContainsKey checks keep the first
                    // entry that claims a spelling, unlike the unit descriptions above.
                    if (!this.unitNames.ContainsKey(variant.Name)) this.unitNames[variant.Name] = variant;
                    if (variant.AlternateName != null && !this.unitNames.ContainsKey(variant.AlternateName)) this.unitNames[variant.AlternateName] = variant;
                }
            }
            otherEntries = RecipeLoader.LoadIngredients(ResourceStrings.Lookup(6018));
            foreach (Ingredient4 entry in otherEntries) {
                foreach (NameVariant variant in entry.Alternatives) {
                    // Other names go into a separate index, which ResolveName consults only after
                    // the unit names.
                    if (!otherNames.ContainsKey(variant.Name)) otherNames[variant.Name] = variant;
                    if (variant.AlternateName != null && !otherNames.ContainsKey(variant.AlternateName)) otherNames[variant.AlternateName] = variant;
                }
            }
        }
    }
}
