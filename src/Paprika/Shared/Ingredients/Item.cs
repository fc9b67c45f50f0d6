using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;

namespace Paprika.Shared.Ingredients
{
    public class Item : ItemBase
    {
        private List<ItemName> _names = new List<ItemName>();
        public List<ItemName> ItemNames 
        { 
            get => _names; 
            set => _names = value; 
        }

        /// <summary>
        /// Create an Item from a JToken. This is typically used on 
        /// items the user can input into the app. 
        /// 
        /// IE: [ "2 1/2 cups onions", [ "2 1/2 cups onions", "onions"] ]
        /// 
        /// The items can't just be strings because we need to know whether the string is:
        ///     - a COMPLETE ingredient, or
        ///     - a parsed-out Quantity + name
        ///     
        /// For example if you buy "2 1/2 cups onions" from a store, but you want all
        /// the recipes that require "onions", we need to be the be able to parse out the string
        /// again, when building recipes but we still want to maintain the original ingredient 
        /// name as well
        /// 
        /// So, this method takes what was returned as JToken and builds a paired "complete"
        /// and "quantity" string
        /// </summary>
        public static Item CreateFromJToken(JToken token)
        {
            var item = new Item();
            var jObject = token as JObject;
            if (jObject != null)
            {
                // An object token always adds a primary name, even when "name" is absent, so Name
                // may be null here.
                var name = (string)jObject["name"];
                var ordered = (string)jObject["ordered"];
                item.ItemNames.Add(new ItemName{Item = item, Name = name, OrderedName = ordered});

                var customNames = jObject["custom_names"] as JArray;
                if (customNames != null)
                {
                    foreach (var childName in customNames)
                    {
                        // Each custom_names entry is either a [name, ordered] pair or a lone
                        // string. Other entry kinds are ignored.
                        var name2 = childName as JArray;
                        if (name2 != null)
                            item.ItemNames.Add(new ItemName{Item = item, Name = (string)name2[0], OrderedName = (string)name2[1] });
                        else if ((string)childName != null)
                            item.ItemNames.Add(new ItemName{Item = item, Name = (string)childName});
                    }
                }
                
            }
            else
            {
                
                var jArray = token as JArray;
                if (jArray != null)
                {
                    // A bare array must have at least two elements, or indexing throws.
                    item.ItemNames.Add(new ItemName{Item = item, Name = (string)jArray[0], OrderedName = (string)jArray[1]}); 
                }
                else if ((string)token != null)
                {
                    item.ItemNames.Add(new ItemName{Item = item, Name = (string)token});
                }
            }   

            // Tokens of any other shape add no names, and the caller gets null instead of an empty
            // Item.
            if (item.ItemNames.Count == 0)
                return null;
            return item;
        }

        /// <summary>
        /// Retrieve the first Name
        /// </summary>
        public string Name => ItemNames[0].Name;

        /// <summary>
        /// Retrieve the first OrderedName
        /// </summary>
        public string NameOrdered => ItemNames[0].OrderedName;


        /// <summary>
        /// Retrieve just the "Names" only
        /// </summary>
        public IEnumerable<string> Names
        {
            // Yields each Name followed by its OrderedName when one is present, so duplicates are
            // possible.
            get
            {
                foreach (var pair in ItemNames)
                {
                    yield return pair.Name; // add normal name
                    if (pair.OrderedName != null)
                        yield return pair.OrderedName; // add ordered name
                }
            }
        }
    }
}
