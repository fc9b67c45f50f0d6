/*
 * Serialises a FilterValue as a JSON object whose discriminator property names its kind, followed
 * by the payload for that kind, and reads such objects back through the matching factory method.
 * Text, Number, Flag and Items write their payload under a property named by the same lookup as
 * their discriminator value. Range writes two bound properties, and None writes only the
 * discriminator. Numeric payloads go through WriteDoubleAsInt so that whole numbers appear without
 * a fractional part.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Recipes
{
    internal class FilterValueConverter : JsonConverter<FilterValue>
    {
        /// <summary>
        /// Whole, finite doubles within the long range are written as integers. For example, 4.0
        /// becomes 4, while 4.5 stays a double, and so does NaN because NaN never equals its own
        /// floor.
        /// </summary>
        private static void WriteDoubleAsInt(JsonWriter writer, double v)
        {
            if (v == Math.Floor(v) && !double.IsInfinity(v)
                && v >= long.MinValue && v <= long.MaxValue)
            {
                writer.WriteValue((long)v);
            }
            else
            {
                writer.WriteValue(v);
            }
        }

        public override void WriteJson(JsonWriter writer, FilterValue value, JsonSerializer serializer)
        {
            writer.WriteStartObject();
            writer.WritePropertyName(ResourceStrings.Lookup(63041));
            switch (value.Kind)
            {
                case FilterValue.FilterValueKind.Text:
                    writer.WriteValue(ResourceStrings.Lookup(63091));
                    writer.WritePropertyName(ResourceStrings.Lookup(63091));
                    writer.WriteValue(value.Text);
                    break;
                case FilterValue.FilterValueKind.Number:
                    writer.WriteValue(ResourceStrings.Lookup(63084));
                    writer.WritePropertyName(ResourceStrings.Lookup(63084));
                    WriteDoubleAsInt(writer, value.Number);
                    break;
                case FilterValue.FilterValueKind.Range:
                    writer.WriteValue(ResourceStrings.Lookup(63079));
                    writer.WritePropertyName(ResourceStrings.Lookup(2670));
                    WriteDoubleAsInt(writer, value.RangeStart);
                    writer.WritePropertyName(ResourceStrings.Lookup(2666));
                    WriteDoubleAsInt(writer, value.RangeEnd);
                    break;
                case FilterValue.FilterValueKind.Flag:
                    writer.WriteValue(ResourceStrings.Lookup(2662));
                    writer.WritePropertyName(ResourceStrings.Lookup(2662));
                    writer.WriteValue(value.Flag);
                    break;
                case FilterValue.FilterValueKind.Items:
                    writer.WriteValue(ResourceStrings.Lookup(2659));
                    writer.WritePropertyName(ResourceStrings.Lookup(2659));
                    writer.WriteStartArray();
                    // Items are written as plain strings in list order, which matters because
                    // FilterValue equality compares them in order.
                    foreach (var item in value.Items)
                        writer.WriteValue(item);
                    writer.WriteEndArray();
                    break;
                case FilterValue.FilterValueKind.None:
                    writer.WriteValue(ResourceStrings.Lookup(2588));
                    break;
            }
            writer.WriteEndObject();
        }

        public override FilterValue ReadJson(JsonReader reader, Type type,
            FilterValue existing, bool hasExisting, JsonSerializer serializer)
        {
            // The discriminator is compared against each kind in turn. The first match builds the
            // value, so only that kind's payload properties are ever read.
            JObject obj = JObject.Load(reader);
            string t = obj.Value<string>(ResourceStrings.Lookup(2593));
            if (t == ResourceStrings.Lookup(2768))
                return FilterValue.FromText(obj.Value<string>(ResourceStrings.Lookup(2768)));
            if (t == ResourceStrings.Lookup(2765))
                return FilterValue.FromNumber(obj.Value<double>(ResourceStrings.Lookup(2765)));
            if (t == ResourceStrings.Lookup(2756))
                return FilterValue.FromRange(obj.Value<double>(ResourceStrings.Lookup(2801)),
                                             obj.Value<double>(ResourceStrings.Lookup(2797)));
            if (t == ResourceStrings.Lookup(2814))
                return FilterValue.FromFlag(obj.Value<bool>(ResourceStrings.Lookup(2814)));
            // A missing items property yields an empty list rather than null.
            if (t == ResourceStrings.Lookup(2811))
                return FilterValue.FromItems(
                    obj[ResourceStrings.Lookup(2811)]?.ToObject<List<string>>() ?? new List<string>());
            if (t == ResourceStrings.Lookup(2804))
                return FilterValue.None;
            // A discriminator that matches none of the kinds throws with the received text
            // appended.
            throw new JsonSerializationException(ResourceStrings.Lookup(2793) + t);
        }
    }
}
