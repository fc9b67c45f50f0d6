/*
 * Plain JSON data shapes read and written by Newtonsoft.Json, with each property mapped to a
 * snake_case name. RecipeCollection wraps the recipe list. Recipe2 keeps every field as text or
 * lists of text, with no parsing. CacheEntry is the on-disk record that RecipeCache stores and
 * validates.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Recipes;

public class RecipeCollection
{
    private List<Recipe2> _recipes;

    [JsonProperty("recipes")]
    public List<Recipe2> Recipes
    {
        get => _recipes;
        set => _recipes = value;
    }
}

public class Recipe2
{
    private string _recipeName;
    private string _servings;
    private string _prepTime;
    private string _cookTime;
    private string _totalTime;
    private List<string> _ingredients;
    private List<string> _instructions;

    [JsonProperty("recipe_name")]
    public string Name
    {
        get => _recipeName;
        set => _recipeName = value;
    }

    /// <summary>
    /// Servings and all three times stay as raw strings, exactly as received.
    /// </summary>
    [JsonProperty("servings")]
    public string Servings
    {
        get => _servings;
        set => _servings = value;
    }

    [JsonProperty("prep_time")]
    public string PrepTime
    {
        get => _prepTime;
        set => _prepTime = value;
    }

    [JsonProperty("cook_time")]
    public string CookTime
    {
        get => _cookTime;
        set => _cookTime = value;
    }

    [JsonProperty("total_time")]
    public string TotalTime
    {
        get => _totalTime;
        set => _totalTime = value;
    }

    [JsonProperty("ingredients")]
    public List<string> Ingredients
    {
        get => _ingredients;
        set => _ingredients = value;
    }

    [JsonProperty("instructions")]
    public List<string> Instructions
    {
        get => _instructions;
        set => _instructions = value;
    }
}

public class CategoryList
{
    private List<string> _categories;

    [JsonProperty("categories")]
    public List<string> Categories
    {
        get => _categories;
        set => _categories = value;
    }
}

/// <summary>
/// Field initializers run before Newtonsoft fills in properties. So an entry with no format_version
/// reads as version 1, and one with no saved_at takes the time it was loaded.
/// </summary>
public class CacheEntry
{
    /// <summary>
    /// Same value as RecipeCache.CurrentFormatVersion and the literal 1 that TryLoad checks.
    /// </summary>
    public const int CurrentFormatVersion = 1;

    private int _formatVersion = 1;
    /// <summary>
    /// Stored so TryLoad can reject a file whose content was written under a different key than its
    /// file name.
    /// </summary>
    private string _key;
    /// <summary>
    /// Filled by Store from its model argument, which GetOrFetchAsync passes as feature. TryLoad
    /// does not check it.
    /// </summary>
    private string _model;
    /// <summary>
    /// Set when the object is constructed, so for a new entry it is the UTC time at which Store
    /// builds it.
    /// </summary>
    private DateTime _savedAt = DateTime.UtcNow;
    private RecipeCollection _result;

    [JsonProperty("format_version")]
    public int FormatVersion
    {
        get => _formatVersion;
        set => _formatVersion = value;
    }

    [JsonProperty("key")]
    public string Key
    {
        get => _key;
        set => _key = value;
    }

    [JsonProperty("model")]
    public string Model
    {
        get => _model;
        set => _model = value;
    }

    [JsonProperty("saved_at")]
    public DateTime SavedAt
    {
        get => _savedAt;
        set => _savedAt = value;
    }

    [JsonProperty("result")]
    public RecipeCollection Result
    {
        get => _result;
        set => _result = value;
    }
}
