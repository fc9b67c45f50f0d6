/*
 * Holds small state objects whose methods act as filter predicates over ingredient spans,
 * measurements and relations, each reading fields that must be set before the predicate runs.
 * ContentFilterState reaches the raw bytes through its Context, then Parent, then Content chain,
 * so all three links must be set before AllBytesInRangeMatch is called. DelegateCache and the
 * capture structs only store values; nothing in this code fills them.
 */
using System;
using System.Linq;
using Paprika.Shared.Nutrition;

namespace Recipes
{
    public static partial class IngredientLinker
    {
        private sealed class RangeFilterState
        {
            public int MinStart;
            public int MaxEnd;
            public Func<IngredientSpan, bool> ExtraFilter;

            /// <summary>
            /// True only when the span lies inside MinStart..MaxEnd, both ends inclusive, and is
            /// labelled Modifier, Preparation or Size. For example, MinStart 4 and MaxEnd 10 accept
            /// a Size span 4..10 but reject one ending at 11.
            /// </summary>
            internal bool MatchesRangeAndLabel(IngredientSpan span)
            {
                bool matches = span.Start >= MinStart && span.End <= MaxEnd;
                if (matches)
                {
                    SpanLabel label = span.Label;
                    matches = label == SpanLabel.Modifier
                        || label == SpanLabel.Preparation
                        || label == SpanLabel.Size;
                }
                return matches;
            }
        }

        private sealed class RelationFilterState
        {
            public Measurement Owner;
            public RelationProcessor Content;
            public Func<Measurement, bool> OtherFilter;
            public Func<RichRelation, bool> RelationFilter;

            internal bool IsOtherAnnotated(Measurement measurement)
            {
                // Owner is compared by name, so a measurement sharing Owner's name is rejected
                // even if it is a different object. Measurements without a unit are also rejected.
                return measurement.Name != Owner.Name && measurement.Unit != null;
            }

            internal bool IsAppliesToTarget(RichRelation relation)
            {
                // Matches only AppliesTo relations whose source is Owner's name; the other two
                // AppliesTo checks apply the same test to their own measurement.
                return relation.Kind == RichRelationKind.AppliesTo && relation.Source == Owner.Name;
            }
        }

        private sealed class AppliesToFilterState
        {
            public Measurement Measurement;
            public RelationFilterState Parent;

            internal bool IsAppliesToAnnotation(RichRelation relation)
            {
                return relation.Kind == RichRelationKind.AppliesTo && relation.Source == Measurement.Name;
            }
        }

        private sealed class ContentFilterState
        {
            public IngredientSpan Span;
            public Measurement Annotation;
            public AppliesToFilterState Context;

            internal bool AllBytesInRangeMatch(IngredientSpan other)
            {
                // The gap runs from Span.End up to but excluding other.Start. Adjacent spans give
                // an empty gap, which matches. A span starting before Span.End returns false.
                if (Span.End <= other.Start)
                {
                    return Context.Parent.Content.Bytes[Span.End..other.Start]
                        .All(Selectors.CachedBytePredicate27 ??= Selectors.Instance.IsSpaceByte);
                }
                return false;
            }

            internal bool IsAppliesToSubject(RichRelation relation)
            {
                return relation.Kind == RichRelationKind.AppliesTo && relation.Source == Annotation.Name;
            }
        }

        private static class DelegateCache
        {
            public static Func<IngredientSpan, string> TextOf;
            public static Func<char, bool> IsWordChar;
            public static Func<string, decimal?> ParseDecimal;
            public static Func<string, decimal?> ParseDecimalLenient;
            public static Func<char, bool> IsNumericChar;
            public static Func<char, bool> IsSignChar;
        }

        private struct SnapshotState
        {
            public NutritionLine Content;
        }

        private struct SpanCapture
        {
            public IngredientSpan CapturedSpan;
        }

        private struct TextCapture
        {
            public string Text;
        }
    }
}
