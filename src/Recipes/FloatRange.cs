namespace Recipes;

/// <summary>Optional lower and upper bounds handed to the line parser.</summary>
public sealed record FloatRange(float? Minimum, float? Maximum);
