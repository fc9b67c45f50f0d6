using System;
using System.Collections.Generic;

namespace Recipes;

/// <summary>
/// Option lists for the settings pages' combo boxes.
/// </summary>
public static class GroceryStyleSource
{
    /// <summary>
    /// Every value of the enum, in declaration order.
    /// </summary>
    public static IEnumerable<T> mk<T>() where T : struct, Enum => Enum.GetValues<T>();
}
