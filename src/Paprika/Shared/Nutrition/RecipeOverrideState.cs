/*
 * Top-level override document: a Version number (JSON key v) and the per-line overrides (key o),
 * which OverrideStateJson turns to and from JSON.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Recipes;
namespace Paprika.Shared.Nutrition;

public sealed record RecipeOverrideState(int Version,IReadOnlyList<RecipeLineOverride>Overrides)
{
#region Properties
    private readonly int version=Version;
    private readonly IReadOnlyList<RecipeLineOverride>overrides=Overrides;
    /// <summary>
    /// Version is stored as given; nothing here checks it.
    /// </summary>
    [JsonPropertyName("v")]
    public int Version{get=>version;init=>version=value;}
    [JsonPropertyName("o")]
    public IReadOnlyList<RecipeLineOverride>Overrides{get=>overrides;init=>overrides=value;}
#endregion Properties
}
