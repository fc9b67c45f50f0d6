/*
 * Holds two plain records that Newtonsoft.Json maps to and from JSON through their property-name
 * attributes, and that can also be flattened into string-keyed dictionaries. UidNamePair carries a
 * uid and a name. SharedCookbookRecord carries a shared cookbook's identifiers, its names and its
 * creation text. ToDictionary takes its keys from ResourceStrings.Lookup rather than from the JSON
 * attribute names, so the dictionary form and the JSON form are defined separately.
 */
namespace Recipes {
    public class UidNamePair {
        private string uid;
        private string name;
        
        [Newtonsoft.Json.JsonPropertyAttribute("uid")]
        public string Uid {
            get {
                return this.uid;
            }
            set {
                this.uid = value;
            }
        }
        
        [Newtonsoft.Json.JsonPropertyAttribute("name")]
        public string Name {
            get {
                return this.name;
            }
            set {
                this.name = value;
            }
        }

        /// <summary>
        /// Returns a new dictionary with exactly two entries on every call. Null property values
        /// are stored as null rather than left out.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, object> ToDictionary() {
            System.Collections.Generic.Dictionary<string, object> record = new System.Collections.Generic.Dictionary<string, object>();
            record.Add(ResourceStrings.Lookup(8664), this.Uid);
            record.Add(ResourceStrings.Lookup(8604), this.Name);
            return record;
        }
    }
    
    public class SharedCookbookRecord {
        private string sharedUid;
        private string ownerUid;
        private string name;
        private string sharedName;
        /// <summary>
        /// Kept as a string; no date parsing is done here.
        /// </summary>
        private string created;
        
        [Newtonsoft.Json.JsonPropertyAttribute("shared_uid")]
        public string SharedUid {
            get {
                return this.sharedUid;
            }
            set {
                this.sharedUid = value;
            }
        }
        
        [Newtonsoft.Json.JsonPropertyAttribute("owner_uid")]
        public string OwnerUid {
            get {
                return this.ownerUid;
            }
            set {
                this.ownerUid = value;
            }
        }
        
        [Newtonsoft.Json.JsonPropertyAttribute("name")]
        public string Name {
            get {
                return this.name;
            }
            set {
                this.name = value;
            }
        }
        
        [Newtonsoft.Json.JsonPropertyAttribute("shared_name")]
        public string SharedName {
            get {
                return this.sharedName;
            }
            set {
                this.sharedName = value;
            }
        }
        
        [Newtonsoft.Json.JsonPropertyAttribute("created")]
        public string Created {
            get {
                return this.created;
            }
            set {
                this.created = value;
            }
        }
        
        /// <summary>
        /// Adds all five properties in declaration order, nulls included. Add throws on a duplicate
        /// key, so the five looked-up keys must all differ.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, object> ToDictionary() {
            System.Collections.Generic.Dictionary<string, object> record = new System.Collections.Generic.Dictionary<string, object>();
            record.Add(ResourceStrings.Lookup(8590), this.SharedUid);
            record.Add(ResourceStrings.Lookup(8638), this.OwnerUid);
            record.Add(ResourceStrings.Lookup(8628), this.Name);
            record.Add(ResourceStrings.Lookup(8625), this.SharedName);
            record.Add(ResourceStrings.Lookup(8613), this.Created);
            return record;
        }
    }
}
