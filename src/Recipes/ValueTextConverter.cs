using System;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace Recipes;
/// <summary>A class to convert between a JSON string and a <see cref="ValueText"></see>.</summary>
public sealed class ValueTextConverter:JsonConverter<ValueText>
{
    /// <inheritdoc />
    public override bool HandleNull=>true;
/// <inheritdoc />
public override ValueText Read(ref Utf8JsonReader reader,Type typeToConvert,JsonSerializerOptions options)
{
// HandleNull makes this run for a JSON null too, so null yields a ValueText holding null rather
// than a null reference.
if(reader.TokenType != JsonTokenType.Null)
{
    return new ValueText(reader.GetString());
}
return new ValueText((string?)null);
}
/// <inheritdoc />
public override void Write(Utf8JsonWriter writer,ValueText value,JsonSerializerOptions options)
{
// A wrapped null is written as an explicit JSON null, not omitted.
if(value.Text == null)
{
    writer.WriteNullValue();
    return;
}
writer.WriteStringValue(value.Text);
}
}
