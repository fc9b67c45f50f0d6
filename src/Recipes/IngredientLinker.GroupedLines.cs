using Paprika.Shared.Nutrition;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
namespace Recipes
{
public static partial class IngredientLinker
{
/// <summary>
/// Adds a per-unit relation between two measurements of one unit and returns the first qualifying
/// change, or the unchanged document with false.
/// </summary>
private static (NutritionLine, bool) ApplyPerUnitRelation(NutritionLine a)
{
IngredientKeyCollector state = new IngredientKeyCollector();
state.Document = a;
Dictionary<string, IngredientSpan> spansByKey = state.Document.Ingredients.ToDictionary(RecipeValidator.FormatSpanKey);
state.SkippedKeys = state.Document.Allergens.SelectMany(Selectors.Instance.GroupMemberItems).ToHashSet();
state.ProtectedKeys = state.Document.Labels.Where(Selectors.Instance.IsParallelRelation).SelectMany(Selectors.Instance.RelationPairArray).ToHashSet();
state.KnownKeys = state.Document.Ingredients.Where(Selectors.Instance.IsIngredientFlag).Select(RecipeValidator.FormatSpanKey).ToHashSet();
state.KeyGroups = state.Document.Equipment.ToDictionary(Selectors.Instance.LineHeading, state.CollectRelatedKeys);
foreach (var group in state.Document.Equipment.Where(Selectors.Instance.HasLabel2).GroupBy(Selectors.Instance.LabelValue))
{
if (!spansByKey.TryGetValue(group.Key, out IngredientSpan unitSpan))
{
continue;
}
// The two accepted unit strings are built once and cached in SpanHelpers.Strings, so later calls
// reuse the same array.
string[] units = SpanHelpers.Strings ??= new[] { ResourceStrings.Lookup(137328), ResourceStrings.Lookup(137244) };
if (!new ReadOnlySpan<string>(units).Contains(Regex.Replace(unitSpan.Text.ToLowerInvariant(), ResourceStrings.Lookup(137262), "")))
{
continue;
}
Measurement[] lines = group.ToArray();
// Exactly two measurements must share the unit; a larger group or one with a skipped member is
// left alone.
if (lines.Length != 2 || lines.Any(state.IsSkipped))
{
continue;
}
Measurement[] singles = lines.Where(state.IsSingleGroup).ToArray();
if (singles.Length != 1)
{
continue;
}
ReferenceLineFilter reference = new ReferenceLineFilter();
reference.ReferenceLine = singles[0];
Measurement other = lines.Single(reference.IsDifferentKey);
// The other line must have no related keys and both lines need a quantity, because the per-unit
// link is built only from those two quantity spans.
if (state.KeyGroups[other.Name].Count != 0 || reference.ReferenceLine.Quantity == null || other.Quantity == null)
{
continue;
}
// Only a total of exactly 2.5, 5, 10 or 15 is accepted; any other amount, a range or an unparsed
// total leaves the document unchanged.
IngredientSpan perUnitSpan = spansByKey[reference.ReferenceLine.Quantity]; IngredientSpan totalSpan = spansByKey[other.Quantity]; QuantityValue perUnit = AmountParser.ParseIngredientQuantity(perUnitSpan.Text); QuantityValue total = AmountParser.ParseIngredientQuantity(totalSpan.Text);
if (total.Kind != QuantityKind.Exact || total.Amount is not (2.5m or 5m or 10m or 15m))
{
continue;
}

if (perUnit.Kind is not (QuantityKind.Exact or QuantityKind.Interval or QuantityKind.Unknown))
{
continue;
}

// The per-unit amount must start first, the total must end exactly where the unit begins, and at
// most 2 positions may separate the per-unit end from the total start; for example, a per-unit
// span ending at 4 allows a total starting at 5 or 6 but not 7.
if (!(perUnitSpan.Start < totalSpan.Start) || !(totalSpan.End == unitSpan.Start) || totalSpan.Start - perUnitSpan.End > 2)
{
continue;
}
// The input is cloned rather than changed, so a caller still holding the original keeps its old
// lines and labels.
NutritionLine result = state.Document with
{
    Equipment = state.Document.Equipment.Select(reference.WithoutUnit).ToArray(),
    Labels = state.Document.Labels.Append(new RichRelation(other.Name, reference.ReferenceLine.Name, RichRelationKind.PerUnit, 1f)).ToArray()
};
return (result, true);
}
return (state.Document, false);
}
/// <summary>
/// Replaces all equipment lines that share one unit with a single new quantity line covering the
/// matched amount; it returns false unless exactly one marker and one unit span are present.
/// </summary>
private static (NutritionLine, bool) SplitGroupedIngredient(NutritionLine a)
{
UnitSpanMatcher state = new UnitSpanMatcher();
state.Document = a;
Match? match = new[] { new Regex(ResourceStrings.Lookup(137078), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant), new Regex(ResourceStrings.Lookup(137141), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant) }
.Select(state.MatchDocument).FirstOrDefault(Selectors.Instance.MatchSucceeded);
if (match == null)
{
return (state.Document, false);
}
string amount = match.Groups[ResourceStrings.Lookup(136829)].Value;
// The amount must contain the lookup string or end in 0; otherwise the rule does not apply.
if (!amount.Contains(ResourceStrings.Lookup(136818), StringComparison.OrdinalIgnoreCase) && !amount.EndsWith('0'))
{
return (state.Document, false);
}

if (AmountParser.ParseIngredientQuantity(amount).Kind != QuantityKind.Exact)
{
return (state.Document, false);
}

state.StartLimit = match.Groups[ResourceStrings.Lookup(136829)].Index; state.EndLimit = state.StartLimit + match.Groups[ResourceStrings.Lookup(136829)].Length; state.UnitStart = match.Groups[ResourceStrings.Lookup(136816)].Index; state.UnitEnd = state.UnitStart + match.Groups[ResourceStrings.Lookup(136816)].Length; IngredientSpan[] markers = state.Document.Ingredients.Where(Selectors.Instance.IsIngredientMarker2).ToArray();
if (markers.Length != 1) { return (state.Document, false); }
IngredientSpan[] unitSpans = state.Document.Ingredients.Where(state.IsMatchingUnitSpan).ToArray();
if (unitSpans.Length != 1) { return (state.Document, false); }
IngredientSpan[] startingSpans = state.Document.Ingredients.Where(state.IsStartingSpan).ToArray();
if (startingSpans.Length == 0 || state.Document.Ingredients.Any(state.OverlapsRange))
{
return (state.Document, false);
}

state.SpanKeySet = startingSpans.Select(RecipeValidator.FormatSpanKey).ToHashSet(StringComparer.Ordinal); Measurement[] primaryLines = state.Document.Equipment.Where(state.HasQuantityInKeySet).ToArray(); state.TargetKey = RecipeValidator.FormatSpanKey(unitSpans[0]);
// Every equipment line must be a primary line with the same unit; a single line outside the set
// blocks the split.
if (primaryLines.Length == 0 || primaryLines.Length != state.Document.Equipment.Count || primaryLines.Any(state.HasUnitDifferentFrom))
{
return (state.Document, false);
}

state.PrimaryKeys = primaryLines.Select(Selectors.Instance.LineDescriptor).ToHashSet(StringComparer.Ordinal); state.SecondaryKeys = new HashSet<string>(StringComparer.Ordinal); bool changed = true;
// This repeats until no group is added, because adding one group can exclude the tags of another
// group in a later pass.
while (changed)
{
changed = false;
foreach (var item in state.Document.Allergens)
{
if (state.SecondaryKeys.Contains(item.Value))
{
continue;
}

if (item.Tags.All(state.IsExcludedKey))
{
changed = state.SecondaryKeys.Add(item.Value) | changed;
}
}
}
// A remaining group that still refers to a removed key would be left dangling, so the split is
// abandoned.
if (state.Document.Allergens.Where(state.IsNotSecondary).SelectMany(Selectors.Instance.GroupDescriptors).Any(state.IsBlockedKey))
{
return (state.Document, false);
}

state.UsedKeys = state.Document.Ingredients.Select(RecipeValidator.FormatSpanKey).Concat(state.Document.Equipment.Select(Selectors.Instance.LineTitle)).Concat(state.Document.Allergens.Select(Selectors.Instance.GroupTitle)).ToHashSet(StringComparer.Ordinal);
// The new span kind is one more than the current maximum, or 0 when there are no ingredients,
// which keeps it apart from existing values.
var quantitySpan = new IngredientSpan(state.Document.Ingredients.Select(Selectors.Instance.SpanKind).DefaultIfEmpty(-1).Max() + 1, SpanLabel.Quantity, amount, state.StartLimit, state.EndLimit, 1f, default, default, default); string quantityKey = RecipeValidator.FormatSpanKey(quantitySpan); string lineKey = state.MakeUniqueKey(ResourceStrings.Lookup(136813));
state.ExcludedRelationKeys = state.PrimaryKeys.Concat(state.SecondaryKeys).Concat(state.SpanKeySet).ToHashSet(StringComparer.Ordinal);
RichRelation[] relations = state.Document.Labels.Where(state.IsUnlinkedRelation).Append(new RichRelation(lineKey, RecipeValidator.FormatSpanKey(markers[0]), RichRelationKind.AppliesTo, 1f)).ToArray();
NutritionLine result = state.Document with { Ingredients = state.Document.Ingredients.Where(state.IsSpanKeyNotInSet).Append(quantitySpan).OrderBy(Selectors.Instance.SpanBeginning).ThenBy(Selectors.Instance.SpanConclusion).ToArray(), Equipment = state.Document.Equipment.Where(state.IsNotPrimary).Append(new Measurement(lineKey, quantityKey, state.TargetKey)).ToArray(), Allergens = state.Document.Allergens.Where(state.IsNotSecondaryItem).ToArray(), Labels = relations };
return (result, true);
}
/// <summary>
/// Merges a comment span with the single line that follows it directly into one combined quantity,
/// adding an additive item and a relation when needed; only the first comment that succeeds is
/// applied.
/// </summary>
private static (NutritionLine, bool) LinkIngredientLines(NutritionLine a)
{
var state = new KeyCollector();
state.Document = a;
state.SpanMap = state.Document.Ingredients.ToDictionary(RecipeValidator.FormatSpanKey);
state.LineMap = state.Document.Equipment.ToDictionary(Selectors.Instance.LineCode);
state.ItemMap = state.Document.Allergens.ToDictionary(Selectors.Instance.GroupCode);
// The offsets are used as byte indexes into the UTF-8 encoding, so the slices below depend on
// spans being measured in UTF-8 bytes.
var bytes = Encoding.UTF8.GetBytes(state.Document.Text); var comments = state.Document.Ingredients.Where(Selectors.Instance.IsCommentEquals).ToArray();
if (comments.Length == 0 || state.LineMap.Count < 2)
{
return (state.Document, false);
}

state.KnownKeys = state.Document.Ingredients.Where(Selectors.Instance.IsIngredientCheck).Select(RecipeValidator.FormatSpanKey).ToHashSet(StringComparer.Ordinal);
state.UsedKeys = state.SpanMap.Keys.Concat(state.LineMap.Keys).Concat(state.ItemMap.Keys).ToHashSet(StringComparer.Ordinal); foreach (var comment in comments)
{
var context = new MatchContext();
context.NameGenerator = state;
var following = new List<string>(); var preceding = new List<string>();
foreach (string key in context.NameGenerator.LineMap.Keys)
{
(int, int)? extent = context.NameGenerator.FindExtentOfLine(key);
if (extent == null)
{
continue;
}

// A line counts as following only when nothing but whitespace lies between the end of the comment
// and the start of the line.
if (extent.Value.Item1 >= comment.End && string.IsNullOrWhiteSpace(Encoding.UTF8.GetString(bytes[comment.End..extent.Value.Item1])))
{
following.Add(key);
}
else if (extent.Value.Item2 <= comment.Start)
{
preceding.Add(key);
}
}

if (following.Count != 1)
{
continue;
}

context.PrimaryName = following[0]; context.ExpectedUnit = context.NameGenerator.FindUnitKind(context.PrimaryName); var candidates = preceding.Select(context.NameGenerator.CreateUniqueEntry).Where(context.UnitMatches).Select(context.PairWithCandidates).Where(Selectors.Instance.HasSingleItem).ToArray();
if (candidates.Length != 1)
{
continue;
}

context.AlternateName = candidates[0].Item1; context.TargetName = candidates[0].Item2[0]; var mentions = context.NameGenerator.Document.Allergens.Where(context.MentionsEitherName).ToArray(); var additives = mentions.Where(context.IsAdditiveForBoth).ToArray();
// The merge is allowed when no existing item mentions either name, or when exactly one does and it
// is an additive for both.
if (mentions.Length != 0 && (mentions.Length != 1 || additives.Length != 1))
{
continue;
}

Measurement line = context.NameGenerator.LineMap[context.PrimaryName];
if (line.Quantity == null || !context.NameGenerator.SpanMap.TryGetValue(line.Quantity, out IngredientSpan quantitySpan))
{
continue;
}

// The merged span reaches from the comment start to the end of the quantity, so it takes in the
// comment text and everything between it and the quantity.
var merged = new IngredientSpan(context.NameGenerator.Document.Ingredients.Select(Selectors.Instance.TokenMarker).DefaultIfEmpty(-1).Max() + 1, SpanLabel.Quantity, Encoding.UTF8.GetString(bytes[comment.Start..quantitySpan.End]), comment.Start, quantitySpan.End, 1f, default, default, default);
context.NewQuantity = RecipeValidator.FormatSpanKey(merged);
context.SourceName = additives.Length == 1 ? additives[0].Value : context.NameGenerator.MakeUnique(ResourceStrings.Lookup(136524)); context.IgnoredNames = new HashSet<string> { RecipeValidator.FormatSpanKey(comment), RecipeValidator.FormatSpanKey(quantitySpan) }; var relations = context.NameGenerator.Document.Labels.Where(context.IsRelevantRelation).ToList();
if (!relations.Any(context.IsTargetRelation))
{
relations.Add(new RichRelation(context.SourceName, context.TargetName, RichRelationKind.AppliesTo, 1f));
}

var items = context.NameGenerator.Document.Allergens.ToList();
// A new additive item is created only when no existing one was reused as the source.
if (additives.Length == 0)
{
items.Add(new SemanticObject(context.SourceName, SemanticObjectKind.Additive, new[] { context.AlternateName, context.PrimaryName }));
}

NutritionLine result = context.NameGenerator.Document with
{
    Ingredients = context.NameGenerator.Document.Ingredients.Where(context.IsNotIgnored).Append(merged).OrderBy(Selectors.Instance.TokenOffset).ThenBy(Selectors.Instance.TokenLength).ToArray(),
    Equipment = context.NameGenerator.Document.Equipment.Select(context.WithNewQuantity).ToArray(),
    Allergens = items,
    Labels = relations
};
return (result, true);
}
return (state.Document, false);
}
}
}
