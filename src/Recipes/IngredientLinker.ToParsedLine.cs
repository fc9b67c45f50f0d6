using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Paprika.Shared.Nutrition;

namespace Recipes
{
    public static partial class IngredientLinker
    {
        /// <summary>The rewrite rules, tried in this order on every pass.</summary>
        private static readonly Func<NutritionLine, (NutritionLine, bool)>[] Rules =
        [
            ConvertToStandardUnits,
            AddMissingQuantities,
            AttachQuantityToIngredient,
            CollapseGroupedLines,
            ResolveQuantityUnitPairs,
            InsertParsedUnitSpan,
            ResolveUnresolvedQuantities,
            ExtractMassUnitSpan,
            ExtractImpliedCount,
            ExtractTrailingUnit,
            SplitEmbeddedUnits,
            DetectBareQuantities,
            TryParseCountUnitPair,
            TryMergeGroupedItems,
            TryResolveDuplicateSplit,
            TryExtractRangeQuantity,
            TryParseSimpleLine,
            TryParseRangeLine,
            MergeDuplicateIngredients,
            InsertQuantityFromText,
            ReconcileQuantities,
            TryMergeCountIngredients,
            TrySplitEmbeddedQuantities,
            TrySplitQuantityAndUnit,
            NormalizeIngredient,
            TryParseIngredient,
            TryParseRange,
            TryMergeAlternatives,
            TryMoveQualifiers,
            TryPruneRedundantRelations,
            TrySplitMergedColumns,
            TryMergeParenthesizedTerms,
            TryDropSingleRemainder,
            TryRecoverSplitValues,
            TryAttachQuantity,
            TryMergeSplitIngredients,
            TryResolveIngredientLinks,
            ApplyPerUnitRelation,
            SplitGroupedIngredient,
            LinkIngredientLines,
            TrySubstituteUnits,
            TryMergeAlternatives2,
            TryMergeIngredientPair,
            RepairIngredientSpans,
            AddComponentRelations,
            TryMergeDuplicateIngredients,
            TryAddPerUnitRelation,
            TryLinkContainerSubstitutes,
            TryLinkUnitIngredients,
            TryLinkQuantitiesToNames,
            TryPairTwoIngredients,
            TryCollapseConjoined,
            TryMergeCallSignatures,
            TryRemapRelations,
            ResolveAdditives,
            ResolveQuantityUnits,
            ExpandMatchedSpans,
            SplitQuantityAndUnit,
            AppendUnitSpan,
            NormalizeUnitPhrase,
            TryMergeConjoinedIngredients,
            TryMergeComponentSpans
        ];

        /// <summary>A rule set that keeps rewriting stops after this many passes.</summary>
        private const int MaxPasses = 16;

        /// <summary>
        /// Runs the rules over the line until a pass changes nothing. A rewrite the validator
        /// rejects is dropped, so the line stays valid throughout.
        /// </summary>
        internal static NutritionLine ApplyRules(NutritionLine line)
        {
            for (int pass = 0; pass < MaxPasses; pass++)
            {
                bool changed = false;
                foreach (Func<NutritionLine, (NutritionLine, bool)> rule in Rules)
                {
                    (NutritionLine next, bool applied) = rule(line);
                    if (applied && RecipeValidator.IsValid(next))
                    {
                        line = next;
                        changed = true;
                    }
                }
                if (!changed)
                    break;
            }
            return line;
        }

        /// <summary>
        /// Turns a decoded line into the parsed form the analyzer reads: the rules are applied,
        /// then each ingredient span becomes an ingredient with the measurements that apply to it,
        /// grouped by the alternative and conjoined objects that hold them.
        /// </summary>
        internal static ParsedIngredientLine ToParsedLine(NutritionLine line)
        {
            ArgumentNullException.ThrowIfNull(line);
            line = ApplyRules(line);
            NutritionAnalyzer analyzer = new NutritionAnalyzer();
            analyzer.Document = line;
            analyzer.TextBytes = Encoding.UTF8.GetBytes(line.Text);
            analyzer.Spans = line.Ingredients.ToDictionary(RecipeValidator.FormatSpanKey);
            analyzer.Ingredients = line.Equipment.ToDictionary(measurement => measurement.Name, StringComparer.Ordinal);
            analyzer.Relations = line.Labels.ToList();
            analyzer.SemanticObjects = line.Allergens.ToDictionary(semantic => semantic.Value, StringComparer.Ordinal);
            analyzer.SpanChildren = analyzer.Relations
                .Where(analyzer.IsModifierOfUnit)
                .GroupBy(relation => relation.Target, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, analyzer.GroupSpansOrdered, StringComparer.Ordinal);
            analyzer.Roles = line.Equipment.ToDictionary(measurement => measurement.Name, measurement => RoleOf(line, measurement), StringComparer.Ordinal);
            analyzer.Ingredients2 = analyzer.Ingredients.ToDictionary(entry => entry.Key, analyzer.BuildMeasure, StringComparer.Ordinal);

            // Each ingredient span collects the measurements applying to it directly or through
            // an object that holds it; an additive object contributes its combined total.
            analyzer.GroupedMeasurements = new Dictionary<string, List<MeasuredItem>>(StringComparer.Ordinal);
            foreach (string key in analyzer.Spans.Where(entry => entry.Value.Label == SpanLabel.Ingredient).Select(entry => entry.Key))
            {
                List<MeasuredItem> measures = new List<MeasuredItem>();
                foreach (RichRelation relation in analyzer.Relations.Where(relation => relation.Kind == RichRelationKind.AppliesTo && Holds(analyzer, relation.Target, key)))
                {
                    if (analyzer.Ingredients2.TryGetValue(relation.Source, out MeasuredItem measure))
                        measures.Add(measure);
                    else if (analyzer.CombineAdditives(relation.Source, MeasurementRole.Primary) is MeasuredItem combined)
                        measures.Add(combined);
                    else if (analyzer.SemanticObjects.TryGetValue(relation.Source, out SemanticObject semantic))
                        measures.AddRange(semantic.Tags.Where(analyzer.Ingredients2.ContainsKey).Select(analyzer.GetIngredient));
                }
                // Measurements equivalent to one already found describe the same amount.
                string[] found = analyzer.Ingredients2.Where(entry => measures.Contains(entry.Value)).Select(entry => entry.Key).ToArray();
                measures.AddRange(analyzer.Relations
                    .Where(relation => relation.Kind == RichRelationKind.Equivalent && found.Contains(relation.Target) && analyzer.Ingredients2.ContainsKey(relation.Source))
                    .Select(relation => analyzer.Ingredients2[relation.Source]));
                analyzer.GroupedMeasurements[key] = measures.Distinct().ToList();
            }
            analyzer.Infos = analyzer.GroupedMeasurements.Keys.ToDictionary(key => key, key => analyzer.BuildModifierInfo(new KeyValuePair<string, IngredientSpan>(key, analyzer.Spans[key])), StringComparer.Ordinal);

            List<IngredientGroup> groups = new List<IngredientGroup>();
            HashSet<string> grouped = new HashSet<string>(StringComparer.Ordinal);
            if (line.Kind == LineKind.Ingredient)
            {
                foreach (SemanticObject semantic in line.Allergens)
                {
                    IngredientGroupKind? kind = semantic.Kind switch
                    {
                        SemanticObjectKind.Alternative => IngredientGroupKind.Alternative,
                        SemanticObjectKind.Conjoined or SemanticObjectKind.Conjunction => IngredientGroupKind.Conjoined,
                        _ => null,
                    };
                    string[] members = semantic.Tags.Where(analyzer.Infos.ContainsKey).Where(member => !grouped.Contains(member)).ToArray();
                    if (kind is null || members.Length < 2)
                        continue;
                    grouped.UnionWith(members);
                    Ingredient2[] items = members.Select(member => analyzer.Infos[member]).ToArray();
                    groups.Add(new IngredientGroup(kind.Value, items, items.Min(item => item.Amount)));
                }
                foreach (KeyValuePair<string, Ingredient2> entry in analyzer.Infos.Where(entry => !grouped.Contains(entry.Key)).OrderBy(entry => analyzer.Spans[entry.Key].Start))
                    groups.Add(new IngredientGroup(IngredientGroupKind.Single, [entry.Value], entry.Value.Amount));
            }

            List<string> reasons = new List<string>();
            if (line.IsOptional) reasons.Add("role_budget_overflow");
            if (analyzer.Ingredients2.Values.Any(measure => measure.Quantity.Kind == QuantityKind.Unresolved)) reasons.Add("unresolved_amount");
            if (line.Ingredients.Any(span => span.Label == SpanLabel.Unit && span.Unit == UnitKind.Unknown)) reasons.Add("unknown_unit");
            ParseStatus status = line.Kind != LineKind.Ingredient ? ParseStatus.NotIngredient
                : line.IsOptional ? ParseStatus.Truncated
                : reasons.Count > 0 || groups.Count == 0 ? ParseStatus.LowConfidence
                : ParseStatus.Complete;

            RelationLink[] links = line.Labels
                .Where(relation => analyzer.Spans.ContainsKey(relation.Source) && analyzer.Spans.ContainsKey(relation.Target))
                .Select(relation => new RelationLink(analyzer.Spans[relation.Source].Id, analyzer.Spans[relation.Target].Id,
                    Enum.TryParse(relation.Kind.ToString(), out RelationKind kind) ? kind : RelationKind.None, relation.Weight))
                .ToArray();
            return new ParsedIngredientLine(line.Text, line.Kind, status, line.IsOptional, line.Ingredients, links,
                analyzer.Ingredients2.Values.ToArray(), line.Ingredients.Where(span => span.Label == SpanLabel.Ingredient).ToArray(),
                groups, reasons, line.Comment, line.Position);
        }

        /// <summary>True when the name is the key itself or an object that holds it, at any depth.</summary>
        private static bool Holds(NutritionAnalyzer analyzer, string name, string key, int depth = 0)
        {
            if (name == key)
                return true;
            return depth < 8 && analyzer.SemanticObjects.TryGetValue(name, out SemanticObject semantic)
                && semantic.Tags.Any(tag => Holds(analyzer, tag, key, depth + 1));
        }

        /// <summary>
        /// A measurement that is a per-unit amount, part of an additive object, or the equivalent
        /// of another keeps that role; every other one is primary.
        /// </summary>
        private static MeasurementRole RoleOf(NutritionLine line, Measurement measurement)
        {
            if (line.Labels.Any(relation => relation.Kind == RichRelationKind.PerUnit && relation.Source == measurement.Name))
                return MeasurementRole.PerUnit;
            if (line.Allergens.Any(semantic => semantic.Kind == SemanticObjectKind.Additive && semantic.Tags.Contains(measurement.Name)))
                return MeasurementRole.Additive;
            if (line.Labels.Any(relation => relation.Kind == RichRelationKind.Equivalent && relation.Source == measurement.Name && line.Equipment.Any(other => other.Name == relation.Target)))
                return MeasurementRole.Equivalent;
            return MeasurementRole.Primary;
        }
    }
}
