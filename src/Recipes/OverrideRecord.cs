/*
 * Defines an immutable record of three ID arrays, a token list and an enabled flag.
 */
using System.Collections.Generic;

namespace Recipes
{
    public sealed record OverrideRecord(
        long[] PrimaryIds,
        long[] SecondaryIds,
        long[] TertiaryIds,
        IReadOnlyList<SourceToken> Items,
        bool IsEnabled);
}
