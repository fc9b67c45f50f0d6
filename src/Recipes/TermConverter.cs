/*
 * Converts a Term to and from a JSON object whose discriminator says whether it wraps a group or a
 * condition. The wrapped object is stored under a property named by the same lookup as that
 * discriminator value. The payload goes through the serializer, so GroupConverter or
 * ConditionConverter handles it.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Recipes
{
    internal class TermConverter : JsonConverter<Term>
    {
        public override void WriteJson(JsonWriter writer, Term value, JsonSerializer serializer)
        {
            writer.WriteStartObject();
            writer.WritePropertyName(ResourceStrings.Lookup(63164));
            // Any term without a group is written as a condition, which relies on the Term
            // constructors guaranteeing that one of the two is set.
            if (value.HasGroup)
            {
                writer.WriteValue(ResourceStrings.Lookup(63161));
                writer.WritePropertyName(ResourceStrings.Lookup(63161));
                serializer.Serialize(writer, (object)value.Group);
            }
            else
            {
                writer.WriteValue(ResourceStrings.Lookup(63155));
                writer.WritePropertyName(ResourceStrings.Lookup(63155));
                serializer.Serialize(writer, (object)value.Clause);
            }
            writer.WriteEndObject();
        }

        public override Term ReadJson(JsonReader reader, Type type,
            Term existing, bool hasExisting, JsonSerializer serializer)
        {
            JObject obj = JObject.Load(reader);
            string kind = obj.Value<string>(ResourceStrings.Lookup(63148));
            // A recognised kind whose payload is missing or null throws, and so does any
            // unrecognised kind, with its text appended.
            if (kind == ResourceStrings.Lookup(63145))
            {
                Group2 group = obj[ResourceStrings.Lookup(63145)]?.ToObject<Group2>(serializer);
                if (group == null) throw new JsonSerializationException(ResourceStrings.Lookup(62812));
                return new Term(group);
            }
            if (kind == ResourceStrings.Lookup(63139))
            {
                Condition clause = obj[ResourceStrings.Lookup(63139)]?.ToObject<Condition>(serializer);
                if (clause == null) throw new JsonSerializationException(ResourceStrings.Lookup(62836));
                return new Term(clause);
            }
            throw new JsonSerializationException(ResourceStrings.Lookup(62735) + kind);
        }
    }
}
