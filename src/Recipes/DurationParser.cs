/*
 * Turns free text into a number of seconds, or into a servings quantity, by rewriting the text
 * into a tree of labelled citation groups and segments. It then walks the top-level nodes with a
 * NodeCursor until it finds a group with a given label. Term tables, keyed by label, feed
 * Rewriters built over the shared PlainTokenizer. ComputeSeconds picks a formula from the number
 * and kind of a group's children, with ParseClock and DigitsOf handling digit pairs, while
 * ParseAmount and BuildIngredient come from QuantityParser. Static fields initialise in textual
 * order, so each term table exists before the rewriter that reads it is built.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Recipes
{
    /// <summary>
    /// Duration finder and annotator whose rewriters and term tables are static and shared by every
    /// caller, while the instance itself is created once, on the first read of Instance.
    /// </summary>
    public class DurationParser : QuantityParser
    {
        private static readonly Lazy<DurationParser> LazyInstance = new(() => new DurationParser());
        public static DurationParser Instance => LazyInstance.Value;

        /// <summary>
        /// Hand the same shared rewriter objects to other code in the assembly, so anything applied
        /// through them uses these exact term tables.
        /// </summary>
        internal static Rewriter BaseLookup => baseRewriter;
        internal static Rewriter ExtendedLookup => extendedRewriter;

        /// <summary>
        /// Maps each group label to the alternative term strings the rewriter may recognise for it;
        /// several alternatives are assembled by concatenating fixed pieces around Strings values,
        /// some lower-cased first.
        /// </summary>
        private static Dictionary<string, List<string>> baseTerms = new()
        {
            [ResourceStrings.Lookup(31495)] = new List<string>
            {
                ResourceStrings.Lookup(31696), ResourceStrings.Lookup(31056)
              , ResourceStrings.Lookup(31179)
              , ResourceStrings.Lookup(31228), ResourceStrings.Lookup(31206)
              , ResourceStrings.Lookup(31116)
              , ResourceStrings.Lookup(28962), ResourceStrings.Lookup(100572)
            }
          , [ResourceStrings.Lookup(100600)] = new List<string>
            {
                ResourceStrings.Lookup(100599), ResourceStrings.Lookup(110078) + Strings.SortDescText + ResourceStrings.Lookup(109400)
              , ResourceStrings.Lookup(109391)
              , ResourceStrings.Lookup(109439), ResourceStrings.Lookup(109421)
              , ResourceStrings.Lookup(109263)
              , ResourceStrings.Lookup(110078) + Strings.GroupText + ResourceStrings.Lookup(109400)
            }
          , [ResourceStrings.Lookup(107879)] = new List<string>
            {
                ResourceStrings.Lookup(107874), ResourceStrings.Lookup(107797)
              , ResourceStrings.Lookup(107778), ResourceStrings.Lookup(107827)
              , ResourceStrings.Lookup(107810)
              , ResourceStrings.Lookup(107987), ResourceStrings.Lookup(107968)
              , ResourceStrings.Lookup(108006), ResourceStrings.Lookup(107914)
              , ResourceStrings.Lookup(107949)
            }
          , [ResourceStrings.Lookup(107594)] = new List<string>
            {
                ResourceStrings.Lookup(107588) + Strings.UngroupText.ToLower() + ResourceStrings.Lookup(107586), ResourceStrings.Lookup(107588) + Strings.LockText.ToLower() + ResourceStrings.Lookup(107586), ResourceStrings.Lookup(107588) + Strings.UnlockText.ToLower() + ResourceStrings.Lookup(107586), ResourceStrings.Lookup(107588) + Strings.FavoriteText.ToLower() + ResourceStrings.Lookup(107586), ResourceStrings.Lookup(107588) + Strings.UnfavoriteText.ToLower() + ResourceStrings.Lookup(107586)
              , ResourceStrings.Lookup(107642)
            }
          , [ResourceStrings.Lookup(107632)] = new List<string>
            {
                ResourceStrings.Lookup(107588) + Strings.FollowText.ToLower() + ResourceStrings.Lookup(107586), ResourceStrings.Lookup(107588) + Strings.UnfollowText.ToLower() + ResourceStrings.Lookup(107586), ResourceStrings.Lookup(107588) + Strings.BlockText.ToLower() + ResourceStrings.Lookup(107586), ResourceStrings.Lookup(107588) + Strings.UnblockText.ToLower() + ResourceStrings.Lookup(107586), ResourceStrings.Lookup(107588) + Strings.MuteText.ToLower() + ResourceStrings.Lookup(107586)
              , ResourceStrings.Lookup(107624)
            }
          , [ResourceStrings.Lookup(107550)] = new List<string>
            {
                ResourceStrings.Lookup(107588) + Strings.UnmuteText.ToLower() + ResourceStrings.Lookup(107586), ResourceStrings.Lookup(107588) + Strings.ReportText.ToLower() + ResourceStrings.Lookup(107586), ResourceStrings.Lookup(107588) + Strings.FlagText.ToLower() + ResourceStrings.Lookup(107586), ResourceStrings.Lookup(107588) + Strings.UnflagText.ToLower() + ResourceStrings.Lookup(107586), ResourceStrings.Lookup(107588) + Strings.PublishText.ToLower() + ResourceStrings.Lookup(107586)
              , ResourceStrings.Lookup(107542)
            }
          , [ResourceStrings.Lookup(107532)] = new List<string>
                                                   {
                                                       ResourceStrings.Lookup(107529)
                                                     , ResourceStrings.Lookup(116219)
                                                     , ResourceStrings.Lookup(115769)
                                                   }
        };

        /// <summary>
        /// The copy constructor copies the key/list pairs, so every list except one is the same
        /// object in both tables. The initializer sets one key through the indexer, which
        /// overwrites the copied entry instead of failing on a duplicate key. That entry becomes a
        /// new list, four terms longer, so the base table's list for it is left unchanged.
        /// </summary>
        private static Dictionary<string, List<string>> extendedTerms = new(baseTerms)
                                                              {
                                                                  [ResourceStrings.Lookup(107879)] = baseTerms[ResourceStrings.Lookup(107879)]
                                                                                                    .Concat(new List<string>
                                                                                                            {
                                                                                                                ResourceStrings.Lookup(115599), ResourceStrings.Lookup(115262)
                                                                                                              , ResourceStrings.Lookup(115448), ResourceStrings.Lookup(115379)
                                                                                                            })
                                                                                                    .ToList()
                                                              };


        /// <summary>
        /// Must stay below both term tables: static initialisers run top to bottom, and moving
        /// these lines earlier would hand the rewriters null tables.
        /// </summary>
        private static Rewriter baseRewriter = new(PlainTokenizer.Instance, baseTerms);
        private static Rewriter extendedRewriter = new(PlainTokenizer.Instance, extendedTerms);

        /// <summary>
        /// Rewrites with the base terms only and returns the first duration found in seconds, or
        /// null when no matching group exists or its shape is not recognised.
        /// </summary>
        public double? ParseDuration(string text)
        {
            var chain = baseRewriter.Apply(text, false, false);
            return FindDuration(chain);
        }

        /// <summary>
        /// Same search as ParseDuration but over the extended terms, followed by a fallback for a
        /// bare amount.
        /// </summary>
        public double? ParseExtendedDuration(string text)
        {
            var chain = extendedRewriter.Apply(text, false, false);
            var seconds = FindDuration(chain);
            if (seconds.HasValue)
            {
                return seconds;
            }

            // The fallback needs the whole text to collapse into one top-level node, so any extra
            // words around the amount switch it off.
            if (chain.OutputNodes.Count == 1)
            {
                // A lone group with this label is read as a count of minutes, so an amount of 2.5
                // gives 2.5 × 60 = 150 seconds.
                if (chain.OutputNodes[0] is CitationGroup group && group.Label == ResourceStrings.Lookup(9804))
                {
                    var amount = ParseAmount(group);
                    if (amount is null)
                    {
                        return null;
                    }

                    return amount.ToDouble() * 60;
                }
            }

            return null;
        }

        /// <summary>
        /// Scans the top-level nodes left to right and stops at the first node matching the
        /// expected label, returning whatever ComputeSeconds gives for it, null included; later
        /// matches are never tried.
        /// </summary>
        private double? FindDuration(CitationChain chain)
        {
            var cursor = new NodeCursor(chain.OutputNodes);

            while (cursor.InRange())
            {
                if (cursor.ExpectSegment(new[] { ResourceStrings.Lookup(9873) })
                       .Matches(false))
                {
                    return ComputeSeconds(cursor.Peek(0) as CitationGroup);
                }

                cursor.Position++;
            }

            return null;
        }

        /// <summary>
        /// Chooses a formula by child count: 3, 4 with the separator segment second, 2 with that
        /// separator first, then 2, 4 and 5 in general form. Any other shape, or an unrecognised
        /// unit label, gives null. The separator case for four children is tested before the
        /// general four-child branch, so that branch only sees groups whose second child is not
        /// that segment.
        /// </summary>
        private double? ComputeSeconds(CitationGroup group)
        {
            // With three children the middle one is either the label scaled by 3600 or anything
            // else, which is then read as a clock pair.
            if (group.Children.Count == 3)
            {
                // Both outer amounts must parse. For example, 2 and 30 give 2 × 3600 + 30 × 60 =
                // 9000 seconds.
                if (group.Children[1] is CitationGroup middle && middle.Label == ResourceStrings.Lookup(24242))
                {
                    var hours   = ParseAmount(group.Children[0] as CitationGroup);
                    var minutes = ParseAmount(group.Children[2] as CitationGroup);
                    return hours is not null && minutes is not null
                               ? ( hours.ToDouble() * 60 * 60
                                 + minutes.ToDouble() * 60)
                               : null;
                }

                // Children 0 and 2 are read as hour and minute digits, for example "1" and "05"
                // giving 3900 seconds.
                return ParseClock(group.Children[0], group.Children[2]);
            }

            if (group.Children.Count == 4
             && group.Children[1] is CitationSegment colon && colon.Text == ResourceStrings.Lookup(23414))
            {
                // When the clock reading fails, the third child is taken alone as an amount of
                // hours, for example 3 giving 10800 seconds.
                var clock = ParseClock(group.Children[0], group.Children[2]);
                if (!clock.HasValue)
                {
                    var amount = ParseAmount(group.Children[2] as CitationGroup);
                    if (amount is null)
                    {
                        return null;
                    }

                    return amount.ToDouble() * 60 * 60;
                }

                return clock;
            }

            if (group.Children.Count == 2
             && group.Children[0] is CitationSegment leadingColon && leadingColon.Text == ResourceStrings.Lookup(23414))
            {
                // Without a leading node, ParseClock takes its hours text from a fixed resource
                // string, and the single node after the separator supplies the two minute digits.
                return ParseClock(null, group.Children[1]);
            }

            if (group.Children.Count == 2)
            {
                // Stays 0 when the first child is neither recognised label or does not parse, so a
                // recognised unit on its own yields 0 seconds rather than null.
                double amountValue = 0;
                if (group.Children[0] is CitationGroup first)
                {
                    if (first.Label == ResourceStrings.Lookup(23402))
                    {
                        // An ingredient-shaped first child contributes only its quantity; a null
                        // ingredient or quantity leaves the value at 0.
                        var ingredient = BuildIngredient(first);

                        if (ingredient != null && ingredient.Quantity is not null)
                        {
                            amountValue = ingredient.Quantity.ToDouble();
                        }
                    }
                    else if (first.Label == ResourceStrings.Lookup(25304))
                    {
                        var amount = ParseAmount(first);
                        if (amount != null)
                        {
                            amountValue = amount.ToDouble();
                        }
                    }
                }

                // The unit label picks the multiplier: 3600, 60 or 1. For example, 1.5 with the
                // first label gives 5400 seconds, and an unmatched label falls through to null.
                if (group.Children[1] is CitationGroup unit)
                {
                    if (unit.Label == ResourceStrings.Lookup(24242))
                    {
                        return amountValue * 60 * 60;
                    }

                    if (unit.Label == ResourceStrings.Lookup(25284))
                    {
                        return amountValue * 60;
                    }

                    if (unit.Label == ResourceStrings.Lookup(24674))
                    {
                        return amountValue;
                    }
                }
            }
            else if (group.Children.Count == 4)
            {
                // Amount, unit, amount, unit; an amount child without the expected label, or one
                // that does not parse, counts as 0.
                double firstValue = 0, secondValue = 0;
                string firstUnit = null, secondUnit = null;
                if (group.Children[0] is CitationGroup firstAmount && firstAmount.Label == ResourceStrings.Lookup(25304))
                {
                    var amount = ParseAmount(firstAmount);
                    if (amount != null)
                    {
                        firstValue = amount.ToDouble();
                    }
                }

                if (group.Children[1] is CitationGroup firstUnitGroup)
                {
                    firstUnit = firstUnitGroup.Label;
                }

                if (group.Children[2] is CitationGroup secondAmount && secondAmount.Label == ResourceStrings.Lookup(25304))
                {
                    var amount = ParseAmount(secondAmount);
                    if (amount != null)
                    {
                        secondValue = amount.ToDouble();
                    }
                }

                if (group.Children[3] is CitationGroup secondUnitGroup)
                {
                    secondUnit = secondUnitGroup.Label;
                }

                // Only these two unit pairings are accepted. For example, 1 and 30 give 3600 +
                // 1800 = 5400 seconds, while 2 and 15 under the second pairing give 120 + 15 =
                // 135.
                if (firstUnit == ResourceStrings.Lookup(24242) && secondUnit == ResourceStrings.Lookup(25284))
                {
                    return firstValue * 60 * 60 + secondValue * 60;
                }

                if (firstUnit == ResourceStrings.Lookup(25284) && secondUnit == ResourceStrings.Lookup(24674))
                {
                    return firstValue * 60 + secondValue;
                }
            }
            else if (group.Children.Count == 5)
            {
                // Same as the four-child case except that child 2, between the two pairs, is
                // skipped without being checked.
                double firstValue = 0, secondValue = 0;
                string firstUnit = null, secondUnit = null;
                if (group.Children[0] is CitationGroup firstAmount && firstAmount.Label == ResourceStrings.Lookup(25304))
                {
                    var amount = ParseAmount(firstAmount);
                    if (amount != null)
                    {
                        firstValue = amount.ToDouble();
                    }
                }

                if (group.Children[1] is CitationGroup firstUnitGroup)
                {
                    firstUnit = firstUnitGroup.Label;
                }

                if (group.Children[3] is CitationGroup secondAmount && secondAmount.Label == ResourceStrings.Lookup(25304))
                {
                    var amount = ParseAmount(secondAmount);
                    if (amount != null)
                    {
                        secondValue = amount.ToDouble();
                    }
                }

                if (group.Children[4] is CitationGroup secondUnitGroup)
                {
                    secondUnit = secondUnitGroup.Label;
                }

                if (firstUnit == ResourceStrings.Lookup(24242) && secondUnit == ResourceStrings.Lookup(25284))
                {
                    return firstValue * 60 * 60 + secondValue * 60;
                }

                if (firstUnit == ResourceStrings.Lookup(25284) && secondUnit == ResourceStrings.Lookup(24674))
                {
                    return firstValue * 60 + secondValue;
                }
            }

            return null;
        }

        /// <summary>
        /// Both texts must be plain digits, and the minute text exactly two digits below 60. Hours
        /// may have any number of digits. For example, "12" and "30" give 45000 seconds, while "7"
        /// and "5" or "1" and "75" give null.
        /// </summary>
        private static double? ParseClock(CitationNode hoursNode, CitationNode minutesNode)
        {
            var hoursText   = hoursNode == null ? ResourceStrings.Lookup(32658) : DigitsOf(hoursNode);
            var minutesText = DigitsOf(minutesNode);

            if (hoursText == null || minutesText == null || minutesText.Length != 2)
            {
                return null;
            }

            // The digit-only check in DigitsOf is what lets these parses run without a format
            // error; the invariant culture keeps the result independent of the machine locale.
            var hours   = double.Parse(hoursText, CultureInfo.InvariantCulture);
            var minutes = double.Parse(minutesText, CultureInfo.InvariantCulture);
            if (minutes >= 60)
            {
                return null;
            }

            return hours * 60 * 60 + minutes * 60;
        }

        /// <summary>
        /// Accepts only a group with exactly one child that is a non-empty Basic segment of ASCII
        /// '0' to '9'. The text comes back unchanged, so leading zeros survive and "05" still
        /// counts as two minute digits.
        /// </summary>
        private static string DigitsOf(CitationNode node)
        {
            if (node is not CitationGroup group ||
                group.Children.Count != 1)
            {
                return null;
            }

            if (group.Children[0] is not CitationSegment segment
             || segment.PrimaryMark != InstructionField.Basic
             || segment.Text.Length == 0)
            {
                return null;
            }

            if (segment.Text.All(ch => ch >= '0' && ch <= '9')) return segment.Text;
            return null;
        }

        /// <summary>
        /// Empty parts are kept in their slots rather than dropped, so the join puts back the same
        /// number of separators as the split produced.
        /// </summary>
        public string NormalizeText(string text)
        {
            var parts = new List<string>();
            foreach (var part in StringExtensions.Split5(text, DisplayMode.Light))
            {
                if (part.Length > 0)
                {
                    var annotated = AnnotateDurationText(part);
                    parts.Add(annotated);
                }
                else
                {
                    parts.Add(part);
                }
            }

            return string.Join(ResourceStrings.Lookup(32643), parts);
        }

        /// <summary>
        /// Uses the base terms and a different label from FindDuration. Unlike FindDuration it
        /// keeps scanning after a match, so every matching top-level group is wrapped in a leading
        /// segment carrying its seconds and a trailing marker segment.
        /// </summary>
        public string AnnotateDurationText(string text)
        {
            var chain = baseRewriter.Apply(text, false, false);

            var cursor = new NodeCursor(chain.OutputNodes);
            while (cursor.InRange())
            {
                if (cursor.ExpectSegment(new[] { ResourceStrings.Lookup(32698) })
                       .Matches(false))
                {
                    var group         = cursor.Peek(0) as CitationGroup;
                    // Seconds are computed before the insertions because ComputeSeconds dispatches
                    // on the child count and positions; inserting first would shift every child
                    // and change which case applies.
                    var seconds       = ComputeSeconds(group);
                    var prefix        = $"{ResourceStrings.Lookup(32681)}{seconds}{ResourceStrings.Lookup(32332)}";
                    var prefixSegment = new CitationSegment(InstructionField.Plain, new Token(prefix, prefix, "", "", "", ""));
                    // Inserting at index 0 moves each existing child one place to the right, and
                    // the suffix goes after the original last child.
                    group.Children.Insert(0, prefixSegment);
                    var suffix        = ResourceStrings.Lookup(31561);
                    var suffixSegment = new CitationSegment(InstructionField.Plain, new Token(suffix, suffix, "", "", "", ""));
                    group.Children.Add(suffixSegment);
                }

                cursor.Position++;
            }

            // The chain text is read after the groups have been changed in place, so it reflects
            // the inserted segments.
            return chain.Text;
        }
    }

    /// <summary>
    /// Finds a servings amount with its own term table and a single rewriter, created once on the
    /// first read of Instance.
    /// </summary>
    public class ServingsExtractor : QuantityParser
    {
        private static readonly Lazy<ServingsExtractor> LazyInstance = new(() => new ServingsExtractor());
        public static ServingsExtractor Instance => LazyInstance.Value;


        /// <summary>
        /// Three labels with their alternative terms; one entry builds two alternatives around
        /// Strings values, as in the duration table.
        /// </summary>
        private static Dictionary<string, List<string>> baseTerms = new()
        {
            [ResourceStrings.Lookup(115131)] = new List<string>
            {
                ResourceStrings.Lookup(120779), ResourceStrings.Lookup(120828)                    , ResourceStrings.Lookup(120815), ResourceStrings.Lookup(123343), ResourceStrings.Lookup(123385)
              , ResourceStrings.Lookup(123295), ResourceStrings.Lookup(123267)                 , ResourceStrings.Lookup(123311)
            }
          , [ResourceStrings.Lookup(122971)] = new List<string>
            {
                ResourceStrings.Lookup(68134), ResourceStrings.Lookup(68311) + Strings.SortDescText + ResourceStrings.Lookup(68304)
              , ResourceStrings.Lookup(68295)
              , ResourceStrings.Lookup(68343), ResourceStrings.Lookup(68325)
              , ResourceStrings.Lookup(68243)
              , ResourceStrings.Lookup(68311) + Strings.GroupText + ResourceStrings.Lookup(68304)
            }
          , [ResourceStrings.Lookup(68224)]                 = new List<string> {ResourceStrings.Lookup(68287), ResourceStrings.Lookup(68276)}
        };

        private static Rewriter baseRewriter = new(PlainTokenizer.Instance, baseTerms);

        /// <summary>
        /// Unlike FindDuration, a matching node that yields no servings does not stop the scan, so
        /// the first match that actually produces a value wins.
        /// </summary>
        public Unit2 ExtractServings(string a)
        {
            var cursor = new NodeCursor(baseRewriter.Apply(a, false, false)
                                .OutputNodes);

            while (cursor.InRange())
            {
                if (cursor.ExpectSegment(new[] { ResourceStrings.Lookup(115165) })
                       .Matches(false))
                {
                    var group    = cursor.Peek(0) as CitationGroup;
                    var servings = FindServings(group);
                    if (servings != null)
                    {
                        return servings;
                    }
                }

                cursor.Position++;
            }

            return null;
        }

        /// <summary>
        /// Checks the direct children in order and returns at the first child group carrying either
        /// label. The ingredient branch returns BuildIngredient's result even when it is null, so
        /// later children are not examined.
        /// </summary>
        private Unit2 FindServings(CitationGroup group)
        {
            foreach (var child in group.Children)
            {
                if (child is CitationGroup childGroup)
                {
                    if (childGroup.Label == ResourceStrings.Lookup(115073))
                    {
                        // Quantity may be null when the amount does not parse. The inner braces on
                        // FirstGroup are a collection initializer, which adds to the collection
                        // the object already holds instead of assigning a new one.
                        return new Unit2(null, null)
                               {
                                   Quantity     = ParseAmount(childGroup)
                                 , QuantityNode = childGroup
                                 , FirstGroup   =
                                   {
                                       childGroup
                                   }
                               };
                    }

                    if (childGroup.Label == ResourceStrings.Lookup(115132))
                    {
                        return BuildIngredient(childGroup);
                    }
                }
            }

            return null;
        }
    }
}
