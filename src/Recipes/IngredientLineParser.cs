/*
 * Turns a model's raw per-token scores for one recipe line into labelled spans, relations between
 * spans, measurements and ingredient groups. Parse is the only entry point. It decodes spans
 * first, then relations between those spans, then measurements from quantity spans, and finally
 * groups when the line is classed as an ingredient. Each later stage reads only the lists built
 * before it. Span Ids are positions in the span list, so every lookup by Id depends on DecodeSpans
 * assigning them in order. Warnings gathered along the way decide the final status.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Paprika.Shared.Nutrition;

namespace Recipes;

public sealed class IngredientLineParser
{
    /// <summary>
    /// Supplies the label vocabularies that turn argmax indices into enum names, plus default
    /// thresholds and the version numbers copied into each result.
    /// </summary>
    private readonly ModelManifest manifest;

    /// <summary>
    /// Minimum softmax probability a pairwise relation needs to be kept; relations below it are
    /// dropped before any later stage sees them.
    /// </summary>
    private readonly float relationThreshold;

    /// <summary>
    /// Spans or groups scoring below this add a warning reason; unlike the relation threshold it
    /// never removes anything.
    /// </summary>
    private readonly float spanWarningThreshold;

    public IngredientLineParser(
        ModelManifest manifest,
        float? relationThreshold = null,
        float? spanWarningThreshold = null)
    {
        // A null threshold passes validation and falls back to the manifest value; only a supplied
        // value outside 0 to 1 throws.
        ArgumentNullException.ThrowIfNull(manifest);
        ValidateThreshold(relationThreshold, ResourceStrings.Lookup(39877));
        ValidateThreshold(spanWarningThreshold, ResourceStrings.Lookup(39923));
        this.manifest = manifest;
        this.relationThreshold = relationThreshold ?? manifest.ConfidenceThresholds.Relation;
        this.spanWarningThreshold = spanWarningThreshold ?? manifest.ConfidenceThresholds.SpanWarning;
    }

    private static void ValidateThreshold(float? value, string paramName)
    {
        // The pattern is false for null, so only an actual out-of-range value throws; 0 and 1
        // themselves are accepted.
        if (value is < 0f or > 1f) throw new ArgumentOutOfRangeException(paramName, ResourceStrings.Lookup(39836));
    }

    public ParsedIngredientLine Parse(string text, OverrideRecord prepared, BlockRecord outputs)
    {
        // Every later stage indexes outputs by token position, so one output row per prepared
        // token is required.
        if (outputs.Rows != prepared.Items.Count) throw new InvalidDataException("Model output word count does not match tokenization.");
        var spans = this.DecodeSpans(text, prepared, outputs);
        // Maps each span to the index of the first token whose start offset equals the span start,
        // which is the row the relation scores are indexed by. ToDictionary throws if two spans
        // map to the same token.
        var spanById = spans.ToDictionary(s => prepared.Items.Select((token, index) => (token, index)).First(p => p.token.Line == s.Start).index, s => s.Id);
        var relations = this.DecodeRelations(spanById, outputs);
        var measurements = BuildMeasurements(spans, relations);
        // The line kind is the argmax over the whole Masks array, so that array holds exactly one
        // score per kind.
        var kindId = ArgMax(outputs.Masks, 0, outputs.Masks.Length);
        var kind = Enum.Parse<LineKind>(this.manifest.LineKinds[kindId], ignoreCase: true);
        var reasons = new List<string>();
        if (prepared.IsEnabled) reasons.Add("role_budget_overflow");
        if (spans.Any(s => s.Score < this.spanWarningThreshold)) reasons.Add("unknown_span");
        if (measurements.Any(m => m.Quantity.Kind == QuantityKind.Unresolved)) reasons.Add("unresolved_amount");
        if (spans.Any(s => s.Label == SpanLabel.Unit && s.Unit == UnitKind.Unknown)) reasons.Add("unknown_unit");
        // Groups are built only for ingredient lines; BuildGroups may append its own reasons to
        // the same list before the low-confidence check.
        var groups = kind == LineKind.Ingredient ? BuildGroups(spans, relations, measurements, reasons) : Array.Empty<IngredientGroup>();
        if (groups.Any(g => g.Amount < this.spanWarningThreshold)) reasons.Add("low_confidence");
        // Status precedence: non-ingredient first, then truncation, then any reason starting with
        // the resource prefix gives LowConfidence, otherwise Complete. Warnings without that
        // prefix do not lower the status.
        var status = kind != LineKind.Ingredient ? ParseStatus.NotIngredient : prepared.IsEnabled ? ParseStatus.Truncated : reasons.Any(r => r.StartsWith(ResourceStrings.Lookup(39632), StringComparison.Ordinal)) ? ParseStatus.LowConfidence : ParseStatus.Complete;
        return new ParsedIngredientLine(text, kind, status, prepared.IsEnabled, spans, relations, measurements, spans.Where(s => s.Label == SpanLabel.Ingredient).ToArray(), groups, reasons, this.manifest.ModelVersion, this.manifest.SchemaVersion);
    }

    /// <summary>
    /// Decodes BIO tags per token. A run continues while the tag carries the continuation prefix
    /// and the same label; any other tag closes the open span and starts a new one.
    /// </summary>
    private List<IngredientSpan> DecodeSpans(string text, OverrideRecord prepared, BlockRecord outputs)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        var result = new List<IngredientSpan>();
        IngredientSpan? current = null;
        for (var i = 0; i < outputs.Rows; i++)
        {
            var word = prepared.Items[i];
            // Skipped tokens do not close the open span, so a span can continue across them.
            if (word.IsOptional || word.Line < 0) continue;
            // Each token owns a block of outputs.Columns label scores; token 3 with 10 columns
            // reads Weights[30..39].
            var offset = i * outputs.Columns;
            var labelId = ArgMax(outputs.Weights, offset, outputs.Columns);
            var bio = this.manifest.BioLabels[labelId];
            if (bio == "O")
            {
                if (current is not null) result.Add(current);
                current = null;
                continue;
            }
            var parts = bio.Split('-', 2);
            var prefix = parts[0];
            var (label, modifier) = ParseModifier(parts[1]);
            var confidence = Probability(outputs.Weights, offset, outputs.Columns, labelId);
            // A span is extended only by the continuation prefix with an unchanged label. Any
            // other prefix, or a label change, begins a new span even when no O tag came between.
            if (prefix != ResourceStrings.Lookup(39608) || current?.Label != label)
            {
                if (current is not null) result.Add(current);
                // Unit and modifier kinds are decoded from the first token of a span only; later
                // tokens never change them.
                UnitKind? unitKind = label == SpanLabel.Unit ? this.DecodeUnitKind(outputs, i) : null;
                var modifierKind = modifier;
                if (label == SpanLabel.Modifier && modifierKind is null) modifierKind = this.DecodeModifierKind(outputs, i);
                // The Id is the count of spans already emitted, so it always equals the span's
                // final index in the result list. The code treats Line and Column as start and end
                // byte offsets into the UTF-8 encoding.
                current = new IngredientSpan(result.Count, label, DecodeUtf8(bytes, word.Line, word.Column), word.Line, word.Column, confidence, unitKind, modifierKind, null);
                continue;
            }
            // Text is re-read from the span start to this token's end, so bytes between tokens are
            // included. The span score is the weakest token probability.
            var extended = current with { Text = DecodeUtf8(bytes, current.Start, word.Column), End = word.Column, Score = Math.Min(current.Score, confidence) };
            current = extended;
        }
        if (current is not null) result.Add(current);
        return result;
    }

    /// <summary>
    /// Tries every ordered pair of spans, so A to B and B to A are scored separately.
    /// </summary>
    private List<RelationLink> DecodeRelations(IReadOnlyDictionary<int, int> spanById, BlockRecord outputs)
    {
        var result = new List<RelationLink>();
        foreach (var (fromIndex, fromId) in spanById)
        foreach (var (toIndex, toId) in spanById)
        {
            if (fromIndex == toIndex) continue;
            // Scores form a Rows by Rows grid of Stride-sized blocks keyed by token index; from 2,
            // to 5 with 20 rows and stride 8 starts at (2*20+5)*8 = 360.
            var offset = (fromIndex * outputs.Rows + toIndex) * outputs.Stride;
            var id = ArgMax(outputs.Scales, offset, outputs.Stride);
            // Class 0 means no relation and is skipped before its probability is computed.
            if (id == 0) continue;
            var confidence = Probability(outputs.Scales, offset, outputs.Stride, id);
            if (confidence < this.relationThreshold) continue;
            result.Add(new RelationLink(fromId, toId, Enum.Parse<RelationKind>(this.manifest.RelationKinds[id], ignoreCase: true), confidence));
        }
        return result;
    }

    /// <summary>
    /// Produces one measurement per quantity span, in span order.
    /// </summary>
    private static List<MeasuredItem> BuildMeasurements(IReadOnlyList<IngredientSpan> spans, IReadOnlyList<RelationLink> relations)
    {
        var result = new List<MeasuredItem>();
        foreach (var quantity in spans.Where(s => s.Label == SpanLabel.Quantity))
        {
            // Only the first AmountUnit relation counts; any further unit links from the same
            // quantity are ignored.
            var unitRelation = relations.FirstOrDefault(r => r.SourceId == quantity.Id && r.Kind == RelationKind.AmountUnit);
            var unit = unitRelation is null ? null : spans.FirstOrDefault(s => s.Id == unitRelation.TargetId);
            var role = MeasurementRole.Primary;
            // Role precedence is Additive, then Equivalent, then PerUnit; a quantity with none of
            // these links is Primary.
            if (relations.Any(r => r.SourceId == quantity.Id && r.Kind == RelationKind.Additive)) role = MeasurementRole.Additive;
            else if (relations.Any(r => r.SourceId == quantity.Id && r.Kind == RelationKind.Equivalent)) role = MeasurementRole.Equivalent;
            else if (relations.Any(r => r.SourceId == quantity.Id && r.Kind == RelationKind.PerUnit)) role = MeasurementRole.PerUnit;
            var quantityModifiers = relations.Where(r => r.TargetId == quantity.Id && r.Kind == RelationKind.Modifies).Select(r => spans.First(s => s.Id == r.SourceId)).Where(s => s.Label == SpanLabel.Modifier && s.Modifier == ModifierKind.Quantity).ToArray();
            var unitModifiers = unit is null ? Array.Empty<IngredientSpan>() : relations.Where(r => r.TargetId == unit.Id && r.Kind == RelationKind.Modifies).Select(r => spans.First(s => s.Id == r.SourceId)).Where(s => s.Label == SpanLabel.Modifier && s.Modifier == ModifierKind.Unit).ToArray();
            // Confidence is the minimum over the quantity, its unit (1 when absent) and all
            // attached modifiers, so one weak modifier lowers the whole measurement.
            var confidence = new[] { quantity.Score, unit?.Score ?? 1f }.Concat(quantityModifiers.Select(s => s.Score)).Concat(unitModifiers.Select(s => s.Score)).Min();
            result.Add(new MeasuredItem(role, AmountParser.ParseIngredientQuantity(quantity.Text), unit, quantityModifiers, unitModifiers, quantity.Id, confidence));
        }
        return result;
    }

    /// <summary>
    /// Groups ingredient spans linked by Alternative or Conjoined relations and attaches
    /// measurements to each member. The reasons list is appended to in place.
    /// </summary>
    private static IngredientGroup[] BuildGroups(IReadOnlyList<IngredientSpan> spans, IReadOnlyList<RelationLink> relations, IReadOnlyList<MeasuredItem> measurements, ICollection<string> reasons)
    {
        var ingredientIds = spans.Where(s => s.Label == SpanLabel.Ingredient).OrderBy(s => s.Start).ToArray();
        if (ingredientIds.Length == 0)
        {
            reasons.Add(ResourceStrings.Lookup(39220));
            return Array.Empty<IngredientGroup>();
        }

        var ids = ingredientIds.Select(s => s.Id).ToHashSet();
        // Only links whose two ends are both ingredient spans are used to connect spans.
        var heads = relations.Where(r => r.Kind is RelationKind.Alternative or RelationKind.Conjoined && ids.Contains(r.SourceId) && ids.Contains(r.TargetId)).ToArray();
        var components = new List<int[]>();
        var remaining = ids.ToHashSet();
        // Breadth-first search over the links treated as undirected; each pass takes one connected
        // set out of remaining, so unlinked spans become one-member components.
        while (remaining.Count > 0)
        {
            var queue = new Queue<int>();
            var component = new HashSet<int>();
            queue.Enqueue(remaining.First());
            while (queue.TryDequeue(out var id))
            {
                // A span reached twice through different links is dequeued again; the Add check
                // stops it being expanded twice.
                if (!component.Add(id)) continue;
                remaining.Remove(id);
                foreach (var relation in heads.Where(r => r.SourceId == id || r.TargetId == id))
                    queue.Enqueue(relation.SourceId == id ? relation.TargetId : relation.SourceId);
            }
            components.Add(component.OrderBy(id => spans.First(s => s.Id == id).Start).ToArray());
        }

        // Keys are unique because BuildMeasurements makes exactly one measurement per quantity
        // span.
        var measurementsBySpan = measurements.ToDictionary(m => m.QuantitySpanId);
        var membership = ids.ToDictionary(id => id, _ => new List<MeasuredItem>());
        // AppliesTo links from spans that are not quantities find no measurement and are skipped.
        foreach (var relation in relations.Where(r => r.Kind == RelationKind.AppliesTo && ids.Contains(r.TargetId)))
        {
            if (measurementsBySpan.TryGetValue(relation.SourceId, out var measurement)) membership[relation.TargetId].Add(measurement);
        }

        var unparented = measurements.Where(m => membership.Values.All(list => !list.Contains(m))).ToArray();
        // With exactly one ingredient, every measurement not attached by a relation goes to that
        // ingredient, and the fallback is recorded.
        if (ingredientIds.Length == 1 && unparented.Length > 0)
        {
            membership[ingredientIds[0].Id].AddRange(unparented);
            reasons.Add("contiguous_fallback");
        }

        var result = new List<IngredientGroup>();
        foreach (var component in components.OrderBy(c => spans.First(s => s.Id == c[0]).Start))
        {
            var measured = component.Where(id => membership[id].Count > 0).ToArray();
            // When exactly one member of a multi-member component has measurements, the other
            // members share them, so "1 cup milk or cream" gives the cup to both. This mutates
            // membership before BuildGroupMember reads it.
            if (measured.Length == 1 && component.Length > 1)
            {
                foreach (var memberId in component.Where(id => membership[id].Count == 0)) membership[memberId].AddRange(membership[measured[0]]);
            }
            var members = component.Select(id => BuildGroupMember(id, spans, relations, membership)).ToArray();
            var links = heads.Where(r => component.Contains(r.SourceId) && component.Contains(r.TargetId)).ToArray();
            // Alternative wins over Conjoined whenever both kinds of link occur in one component.
            var kind = links.Any(r => r.Kind == RelationKind.Alternative) ? IngredientGroupKind.Alternative : links.Any(r => r.Kind == RelationKind.Conjoined) ? IngredientGroupKind.Conjoined : IngredientGroupKind.Single;
            // Group confidence is the weakest member or link; a single-member group has no links
            // and uses 1 for that part.
            result.Add(new IngredientGroup(kind, members, Math.Min(members.Min(m => m.Amount), links.Length == 0 ? 1f : links.Min(r => r.Weight))));
        }
        return result.ToArray();
    }

    /// <summary>
    /// Builds one group member from its own span plus spans aimed at it. Its confidence is the
    /// minimum of every score that contributed, including shared measurements.
    /// </summary>
    private static Ingredient2 BuildGroupMember(int spanId, IReadOnlyList<IngredientSpan> spans, IReadOnlyList<RelationLink> relations, Dictionary<int, List<MeasuredItem>> membership)
    {
        var span = spans.First(s => s.Id == spanId);
        var (name, headIds, headConfidence) = ResolveSharedHead(span, spans, relations);
        var preparations = FindRelatedSpans(spanId, SpanLabel.Preparation, spans, relations);
        var comments = FindRelatedSpans(spanId, SpanLabel.Comment, spans, relations);
        var modifiers = FindRelatedSpans(spanId, SpanLabel.Modifier, spans, relations);
        var nameModifiers = modifiers.Where(s => s.Modifier is ModifierKind.Ingredient or ModifierKind.ItemSize).ToArray();
        var qualifiers = modifiers.Where(s => s.Modifier == ModifierKind.FoodQualifier).ToArray();
        // Name and modifier texts are ordered by start offset so the display name follows the
        // line's word order.
        var displayName = JoinLabelParts(new[] { (span.Start, name) }.Concat(nameModifiers.Concat(qualifiers).Select(s => (s.Start, s.Text))));
        var confidences = new List<float> { span.Score, headConfidence };
        confidences.AddRange(membership[spanId].Select(m => m.Weight));
        confidences.AddRange(preparations.Select(s => s.Score));
        confidences.AddRange(comments.Select(s => s.Score));
        confidences.AddRange(nameModifiers.Concat(qualifiers).Select(s => s.Score));
        return new Ingredient2(spanId, displayName, headIds, membership[spanId], preparations, comments, nameModifiers, confidences.Min()) { Label = name, Extras = qualifiers };
    }

    /// <summary>
    /// Sorts the parts by position and collapses each part's whitespace runs to single spaces. It
    /// then drops empty parts and exact repeats, keeping the first. Stray commas, semicolons and
    /// spaces are trimmed from both ends, so (9,"flour") and (0," all  purpose,") give "all purpose
    /// flour".
    /// </summary>
    private static string JoinLabelParts(IEnumerable<(int Position, string Text)> parts)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        return string.Join(' ', parts.OrderBy(p => p.Position).Select(p => string.Join(' ', p.Text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))).Where(text => text.Length > 0 && seen.Add(text))).Trim(' ', ',', ';');
    }

    private static IngredientSpan[] FindRelatedSpans(int spanId, SpanLabel label, IReadOnlyList<IngredientSpan> spans, IReadOnlyList<RelationLink> relations)
    {
        // Preparations and comments come only from AppliesTo links, while modifiers may also come
        // from Modifies links; in every case the related span must point at this span.
        return relations.Where(r => (r.Kind == RelationKind.AppliesTo || label == SpanLabel.Modifier && r.Kind == RelationKind.Modifies) && r.TargetId == spanId).Select(r => spans.First(s => s.Id == r.SourceId)).Where(s => s.Label == label).OrderBy(s => s.Start).ToArray();
    }

    /// <summary>
    /// Resolves a SharedHead link from this span. Without one, the span keeps its own text and a
    /// neutral confidence of 1; with one, the link weight becomes the confidence.
    /// </summary>
    private static (string Name, int[] SpanIds, float Confidence) ResolveSharedHead(IngredientSpan span, IReadOnlyList<IngredientSpan> spans, IReadOnlyList<RelationLink> relations)
    {
        var relation = relations.FirstOrDefault(r => r.Kind == RelationKind.SharedHead && r.SourceId == span.Id);
        if (relation is null) return (span.Text, new[] { span.Id }, 1f);
        var head = spans.First(s => s.Id == relation.TargetId);
        var space = head.Text.IndexOf(' ');
        // A head with no space, or only a trailing one, has no tail to borrow, so the name stays
        // the span text but the head Id is still recorded.
        if (space < 0 || space == head.Text.Length - 1) return (span.Text, new[] { span.Id, head.Id }, relation.Weight);
        // Borrows everything after the head's first space, so a head "wheat flour" adds "flour"
        // after the span text and the resource separator.
        return (span.Text + ResourceStrings.Lookup(39149) + head.Text.Substring(space + 1), new[] { span.Id, head.Id }, relation.Weight);
    }

    private UnitKind DecodeUnitKind(BlockRecord outputs, int index)
    {
        // Unit-kind scores are a separate per-token block of outputs.Offset values in Biases.
        var offset = index * outputs.Offset;
        var labelId = ArgMax(outputs.Biases, offset, outputs.Offset);
        var label = this.manifest.UnitKinds[labelId];
        // Both fraction labels are read as counts; every other label must match a UnitKind name,
        // or Enum.Parse throws.
        return label is "Fraction" or "StandardFraction" ? UnitKind.Count : Enum.Parse<UnitKind>(label, ignoreCase: true);
    }

    private ModifierKind DecodeModifierKind(BlockRecord outputs, int index)
    {
        // Called only for modifier tags that carry no kind of their own; all four conditions must
        // hold, otherwise decoding stops with an error.
        if (this.manifest.SchemaVersion < 3 || this.manifest.ModifierKinds is null || outputs.Extras is null || outputs.Padding == 0) throw new InvalidDataException("Schema v3 modifier logits are required for decoding chained modifiers.");
        var offset = index * outputs.Padding;
        var labelId = ArgMax(outputs.Extras, offset, outputs.Padding);
        return Enum.Parse<ModifierKind>(this.manifest.ModifierKinds[labelId], ignoreCase: true);
    }

    /// <summary>
    /// Maps the label half of a BIO tag; the three resource-defined names give a modifier with no
    /// kind, a quantity modifier and a unit modifier respectively.
    /// </summary>
    private static (SpanLabel Label, ModifierKind? Modifier) ParseModifier(string value) => value switch
    {
        "Quantity" => (SpanLabel.Quantity, null),
        "Unit" => (SpanLabel.Unit, null),
        "Ingredient" => (SpanLabel.Ingredient, null),
        "Preparation" => (SpanLabel.Preparation, null),
        "Comment" => (SpanLabel.Comment, null),
        _ when value == ResourceStrings.Lookup(42485) => (SpanLabel.Modifier, null),
        _ when value == ResourceStrings.Lookup(42474) => (SpanLabel.Modifier, ModifierKind.Quantity),
        _ when value == ResourceStrings.Lookup(42104) => (SpanLabel.Modifier, ModifierKind.Unit),
        _ => throw new InvalidDataException($"Unknown BIO label {value}.")
    };

    /// <summary>
    /// Ties keep the earliest index, and a zero length returns 0.
    /// </summary>
    private static int ArgMax(float[] values, int offset, int length)
    {
        var bestIndex = 0;
        for (var i = 1; i < length; i++) if (values[offset + i] > values[offset + bestIndex]) bestIndex = i;
        return bestIndex;
    }

    /// <summary>
    /// Softmax probability of one entry within its block. Subtracting the block maximum keeps
    /// Math.Exp from overflowing without changing the ratio. For [2,1,0] with index 0 this gives
    /// 1/(1+e^-1+e^-2), about 0.665.
    /// </summary>
    private static float Probability(float[] values, int offset, int length, int chosenIndex)
    {
        var max = values.Skip(offset).Take(length).Max();
        var denominator = 0.0;
        for (var i = 0; i < length; i++) denominator += Math.Exp(values[offset + i] - max);
        return (float)(Math.Exp(values[offset + chosenIndex] - max) / denominator);
    }

    /// <summary>
    /// End is exclusive; a cut through a multi-byte character decodes to replacement characters,
    /// not an exception.
    /// </summary>
    private static string DecodeUtf8(byte[] bytes, int start, int end) => Encoding.UTF8.GetString(bytes, start, end - start);
}
