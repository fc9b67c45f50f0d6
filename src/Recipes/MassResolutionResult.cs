/*
 * Immutable record holding the outcome of a mass resolution: a status, an optional min/max
 * quantity, the method used, notes, and the ingredient strings involved.
 */
using System.Collections.Generic;
using Paprika.Shared.Nutrition;

namespace Recipes
{
    public sealed partial record MassResolutionResult(
        Paprika.Shared.Nutrition.MassResolutionStatus Status,
        System.Nullable<decimal> MinQuantity,
        System.Nullable<decimal> MaxQuantity,
        Paprika.Shared.Nutrition.MassResolutionMethod Method,
        string Notes,
        System.Collections.Generic.IReadOnlyList<string> Ingredients)
    {
        /// <summary>
        /// True only for the Resolved status; every other status, including any added later, reads
        /// as unresolved.
        /// </summary>
        public bool IsResolved => Status == MassResolutionStatus.Resolved;
    }
}
