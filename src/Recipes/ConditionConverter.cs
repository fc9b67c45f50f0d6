/*
 * Converts a Condition to and from a JSON object holding its fields, its comparison option and its
 * filter value. Writing emits the fields as an array of RecipeFieldInfo keys and the comparison
 * through OptionInfo.GetOptionKey. It hands the value to the serializer, where the attribute on
 * FilterValue selects FilterValueConverter. Reading loads the whole object first, so property
 * order does not matter, and then parses each part back.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Recipes
{
    internal class ConditionConverter : JsonConverter<Condition>
    {
        public override void WriteJson(JsonWriter writer, Condition value, JsonSerializer serializer)
        {
            writer.WriteStartObject();
            writer.WritePropertyName(ResourceStrings.Lookup(62987));
            writer.WriteStartArray();
            foreach (var p in value.Fields)
                writer.WriteValue(RecipeFieldInfo.GetKey(p));
            writer.WriteEndArray();
            writer.WritePropertyName(ResourceStrings.Lookup(62978));
            writer.WriteValue(OptionInfo.GetOptionKey(value.Comparison));
            writer.WritePropertyName(ResourceStrings.Lookup(62977));
            serializer.Serialize(writer, (object)value.Value);
            writer.WriteEndObject();
        }

        public override Condition ReadJson(JsonReader reader, Type type,
            Condition existing, bool hasExisting, JsonSerializer serializer)
        {
            JObject obj = JObject.Load(reader);
            var properties = new List<RecipeColumn>();
            // Every element of the field array must parse, so a single unknown key fails the whole
            // condition instead of being skipped.
            if (obj[ResourceStrings.Lookup(63035)] is JArray arr)
            {
                foreach (var t in arr)
                {
                    var p = RecipeFieldInfo.ParseField(t.Value<string>());
                    if (!p.HasValue) throw new JsonSerializationException(ResourceStrings.Lookup(63026) + t);
                    properties.Add(p.Value);
                }
            }
            // An absent or empty array falls back to a single-string field property. If that is
            // also missing, the field defaults to RecipeColumn.Name, which matches the Condition
            // constructor's own default.
            if (properties.Count == 0)
            {
                var single = obj.Value<string>(ResourceStrings.Lookup(63188));
                if (single != null)
                {
                    var p = RecipeFieldInfo.ParseField(single);
                    if (!p.HasValue) throw new JsonSerializationException(ResourceStrings.Lookup(63026) + single);
                    properties.Add(p.Value);
                }
            }
            if (properties.Count == 0) properties.Add(RecipeColumn.Name);

            // The comparison and the value are both required. Text that ParseOption cannot parse
            // throws with that text appended, and an absent value property throws too.
            var comparisonStr = obj.Value<string>(ResourceStrings.Lookup(63182));
            var comparison = OptionInfo.ParseOption(comparisonStr);
            if (!comparison.HasValue)
                throw new JsonSerializationException(ResourceStrings.Lookup(63181) + comparisonStr);
            FilterValue content = obj[ResourceStrings.Lookup(63210)]?.ToObject<FilterValue>(serializer);
            if (content == null) throw new JsonSerializationException(ResourceStrings.Lookup(63204));
            return new Condition(properties, comparison.Value, content);
        }
    }
}
