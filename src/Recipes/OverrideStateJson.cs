/*
 * Converts RecipeOverrideState to and from JSON using one shared options instance that leaves null
 * properties out when writing.
 */
using Paprika.Shared.Nutrition;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace Recipes;
public static class OverrideStateJson
{
    private static readonly JsonSerializerOptions options=new JsonSerializerOptions
    {
        DefaultIgnoreCondition=JsonIgnoreCondition.WhenWritingNull
    };
    public static string ToJson(RecipeOverrideState state)
    {
        return JsonSerializer.Serialize(state,options);
    }

    public static RecipeOverrideState FromJson(string json)
    {
        // A JSON null literal yields null, which is rethrown here as a JsonException.
        return JsonSerializer.Deserialize<RecipeOverrideState>(json,options)
            ??throw new JsonException(ResourceStrings.Lookup(41264));
    }
}
