/*
 * Converts a Group2 to and from a JSON object holding its logic, written as one of two lookup
 * strings for All and Any, and an array of terms. Each term is passed back to the serializer, so
 * TermConverter handles it, and nested groups recurse through this converter again.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Recipes
{
    internal class GroupConverter : JsonConverter<Group2>
    {
        public override void WriteJson(JsonWriter writer, Group2 value, JsonSerializer serializer)
        {
            writer.WriteStartObject();
            writer.WritePropertyName(ResourceStrings.Lookup(62765));
            writer.WriteValue(value.Logic == Group2.GroupLogic.All ? ResourceStrings.Lookup(62755) : ResourceStrings.Lookup(62759));
            writer.WritePropertyName(ResourceStrings.Lookup(62943));
            writer.WriteStartArray();
            foreach (var t in value.Terms)
                serializer.Serialize(writer, (object)t);
            writer.WriteEndArray();
            writer.WriteEndObject();
        }

        public override Group2 ReadJson(JsonReader reader, Type type,
            Group2 existing, bool hasExisting, JsonSerializer serializer)
        {
            JObject obj = JObject.Load(reader);
            var logicStr = obj.Value<string>(ResourceStrings.Lookup(62937));
            Group2.GroupLogic logic;
            // Only the two logic strings are accepted, and any other text throws with that text
            // appended.
            if (logicStr == ResourceStrings.Lookup(62931))
                logic = Group2.GroupLogic.All;
            else if (logicStr == ResourceStrings.Lookup(62927))
                logic = Group2.GroupLogic.Any;
            else
                throw new JsonSerializationException(ResourceStrings.Lookup(62923) + logicStr);

            var terms = new List<Term>();
            // A missing terms array gives a group with no terms rather than an error.
            if (obj[ResourceStrings.Lookup(62951)] is JArray arr)
            {
                foreach (var t in arr)
                    terms.Add(t.ToObject<Term>(serializer));
            }
            return new Group2(logic, terms);
        }
    }
}
