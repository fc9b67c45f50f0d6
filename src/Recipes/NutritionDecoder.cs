/*
 * Turns per-token model scores for one recipe line into a validated NutritionLine of spans,
 * measurements, grouped objects and relations. Decode takes each token's best label, lets
 * PredictLabels re-pick labels for tokens that split one word, and walks the tokens to build spans
 * while DecodeState maps token positions to span keys. It then reads object-slot scores to form
 * measurements and member groups and prunes unreferenced quantity and unit spans. Objects and
 * relations are added one at a time, only while RecipeValidator accepts the line. ArgMax and
 * Softmax read fixed-width rows out of flat score arrays, so the steps depend on the row widths
 * that the manifest and BlockRecord give.
 */
using Paprika.Shared.Nutrition;
using System.IO;
using System.Text;

namespace Recipes;

public sealed class NutritionDecoder
{
    /// <summary>
    /// Supplies the label, kind and subtype name tables, the slot limits and the schema versions;
    /// score columns are matched to these names by index.
    /// </summary>
    private readonly ModelManifest manifest;

    public NutritionDecoder(ModelManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest, "anonymous_d331742b");
        // Manifests below schema version 4 are rejected; version 5 also requires subtype scores in
        // Decode and changes how modifiers and the output schema version are handled.
        if (manifest.SchemaVersion < 4)
        {
            throw new InvalidDataException("anonymous_f359adc9");
        }
        this.manifest = manifest;
    }

    /// <summary>
    /// Reads the flat score arrays of output as row-major tables with one row per token or object
    /// slot, so text, tokenization and output must describe the same tokens. Throws
    /// InvalidDataException when required score data is missing or the finished line fails
    /// validation.
    /// </summary>
    public NutritionLine Decode(string text, OverrideRecord tokenization, BlockRecord output)
    {
        var state = new DecodeState();
        state.Source = output;
        // Each of these score arrays is required; a null one stops decoding before any span is
        // built.
        state.ObjectScores = state.Source.Ranks ?? throw new InvalidDataException("anonymous_4dd0dcdb");
        var quantityScores = state.Source.Tags ?? throw new InvalidDataException("anonymous_14982e6c");
        var unitScores = state.Source.Marks ?? throw new InvalidDataException("anonymous_3684813c");
        var memberScores = state.Source.Signs ?? throw new InvalidDataException("anonymous_bac1623f");
        var relationScores = state.Source.Caps ?? throw new InvalidDataException("anonymous_016cfc34");
        var modifierScores = state.Source.Extras ?? throw new InvalidDataException("anonymous_84650385");
        state.SubtypeScores = state.Source.Gains;
        // Subtype scores are optional except under schema version 5, where modifier spans without
        // a subtype are dropped further down.
        if (this.manifest.SchemaVersion == 5 && state.SubtypeScores == null)
        {
            throw new InvalidDataException("anonymous_2614d951");
        }
        state.ObjectKindNames = this.manifest.ObjectKinds;
        var relationKinds = this.manifest.RichRelationKinds;
        var modifierKinds = this.manifest.ModifierKinds;
        state.ModifierSubtypeNames = this.manifest.ModifierSubtypes ?? Array.Empty<string>();
        // Value throws if the manifest leaves either limit unset; both limits size the object and
        // member score rows.
        var maxObjects = this.manifest.MaxSemanticObjects.Value;
        var maxMembers = this.manifest.MaxGroupMembers.Value;
        state.TokenCount = state.Source.Rows;
        state.Utf8 = Encoding.UTF8.GetBytes(text);
        // rawLabels keeps the plain per-token argmax, and labels holds the regrouped result used
        // to build spans; boundary detection and the later boundary repair compare the two.
        var rawLabels = Enumerable.Range(0, state.TokenCount).Select(state.TokenLabelIndex).ToArray();
        var labels = PredictLabels(text, tokenization, state.Source, this.manifest.BioLabels);
        state.Spans = new List<IngredientSpan>();
        state.LabelsByIndex = new Dictionary<int, string>();
        state.open = null;
        state.OpenStart = null;
        state.OpenMembers = new List<int>();
        // Boundaries are positions where a span begins under the raw labels; apart from a span's
        // first token, only these members get mapped to the span's key.
        state.Boundaries = FindBoundaries(rawLabels, tokenization, this.manifest.BioLabels);
        for (var position = 0; position < state.TokenCount; position++)
        {
            var token = tokenization.Items[position];
            // Optional tokens and tokens whose end offset is not past their start are skipped here
            // and in the other token walks, so they never join, start or close a span.
            if (!token.IsOptional && token.Column > token.Line)
            {
                var labelIndex = labels[position];
                var label = this.manifest.BioLabels[labelIndex];
                // This label ends any open span and starts nothing.
                if (label == "anonymous_dd04e67f")
                {
                    state.CloseOpenSpan();
                    continue;
                }
                // The label is split at the first hyphen into a prefix and a type name, which must
                // parse case-insensitively as a SpanLabel.
                var parts = label.Split('-', 2);
                var spanLabel = Enum.Parse<SpanLabel>(parts[1], true);
                if (parts[0] == "anonymous_ea2b1aca")
                {
                    // The prefix matched here only extends an open span of the same type;
                    // otherwise the token falls through and starts a new span.
                    if (state.open?.Label == spanLabel)
                    {
                        // Extending re-reads the text from the span's first byte to this token's
                        // end, so bytes between tokens are included, and the score becomes the
                        // lowest token probability seen: 0.9 then 0.7 gives 0.7.
                        var merged = state.open with
                        {
                            Text = Encoding.UTF8.GetString(state.Utf8, state.open.Start, token.Column - state.open.Start),
                            End = token.Column,
                            Score = Math.Min(state.open.Score, Softmax(state.Source.Weights, position * state.Source.Columns, state.Source.Columns, labelIndex))
                        };
                        state.open = merged;
                        state.OpenMembers.Add(position);
                        continue;
                    }
                }
                // Any open span is closed before a new one starts, so spans never overlap.
                state.CloseOpenSpan();
                // Unit and modifier kinds come from this token's own rows of Biases and modifier
                // scores, and only for the matching span type; other spans leave them null.
                UnitKind? unitKind = spanLabel == SpanLabel.Unit ? Enum.Parse<UnitKind>(this.manifest.UnitKinds[ArgMax(state.Source.Biases, position * state.Source.Offset, state.Source.Offset)], true) : null;
                ModifierKind? modifierKind = spanLabel == SpanLabel.Modifier ? Enum.Parse<ModifierKind>(modifierKinds[ArgMax(modifierScores, position * modifierKinds.Count, modifierKinds.Count)], true) : null;
                // Each modifier kind limits which subtype names may be chosen; other kinds and
                // non-modifier spans allow none, which leaves subtype null.
                HashSet<string> allowedSubtypes = modifierKind switch
                {
                    ModifierKind.AmountConstraint => new() { "anonymous_81a69dc7", "anonymous_4bae173d", "anonymous_13d90677" },
                    ModifierKind.UnitQualifier => new() { "anonymous_b7d101ae", "anonymous_ce8fca36" },
                    ModifierKind.ItemSize => new() { "anonymous_4140b26c" },
                    _ => new()
                };
                var subtypeCandidates = Enumerable.Range(0, state.ModifierSubtypeNames.Count).Where(index =>
                {
                    return allowedSubtypes.Contains(state.ModifierSubtypeNames[index]);
                }).ToArray();
                // The subtype is the allowed name with the highest score in this token's row,
                // whose width is the number of subtype names; with 6 names, token 3 reads scores
                // 18 to 23.
                ModifierSubtype? subtype = subtypeCandidates.Length > 0 && state.SubtypeScores != null ? Enum.Parse<ModifierSubtype>(state.ModifierSubtypeNames[subtypeCandidates.MaxBy(index =>
                {
                    return state.SubtypeScores[position * state.ModifierSubtypeNames.Count + index];
                })], true) : null;
                // Under schema version 5 a modifier with no subtype opens no span, and since the
                // previous span is already closed, the token is dropped.
                if (this.manifest.SchemaVersion != 5 || spanLabel != SpanLabel.Modifier || subtype.HasValue)
                {
                    // The first argument is the current span count, which equals the index this
                    // span takes once CloseOpenSpan appends it.
                    state.open = new(state.Spans.Count, spanLabel, Encoding.UTF8.GetString(state.Utf8, token.Line, token.Column - token.Line), token.Line, token.Column, Softmax(state.Source.Weights, position * state.Source.Columns, state.Source.Columns, labelIndex), unitKind, modifierKind, subtype);
                    state.OpenStart = position;
                    state.OpenMembers.Add(position);
                }
            }
        }
        // Commits a span that runs to the last token.
        state.CloseOpenSpan();
        // ToDictionary throws if two spans format to the same key.
        var spansByKey = state.Spans.ToDictionary(RecipeValidator.FormatSpanKey);
        // Where regrouping removed the suffixed label from a raw boundary token, that token is
        // re-pointed from its span to the next ingredient span. The gap between them may hold only
        // non-letter, non-digit characters; if no such span exists, the mapping is dropped.
        foreach (var boundary in state.Boundaries)
        {
            var rawLabel = this.manifest.BioLabels[rawLabels[boundary]];
            var finalLabel = this.manifest.BioLabels[labels[boundary]];
            if (rawLabel.EndsWith("anonymous_d3db758d", StringComparison.Ordinal) && !finalLabel.EndsWith("anonymous_d3db758d", StringComparison.Ordinal))
            {
                // Boundaries that map to no known span key lose their mapping outright.
                if (!state.LabelsByIndex.TryGetValue(boundary, out var key) || !spansByKey.TryGetValue(key, out var previous))
                {
                    state.LabelsByIndex.Remove(boundary);
                    continue;
                }
                // Spans are in token order, so this finds the earliest qualifying ingredient,
                // including one that starts right at the previous span's end.
                var ingredient = state.Spans.FirstOrDefault(span =>
                {
                    return span.Label == SpanLabel.Ingredient && span.Start >= previous.End && Encoding.UTF8.GetString(state.Utf8, previous.End, span.Start - previous.End).EnumerateRunes().All(rune =>
                    {
                        return !Rune.IsLetterOrDigit(rune);
                    });
                });
                if (ingredient == null)
                {
                    state.LabelsByIndex.Remove(boundary);
                    continue;
                }
                state.LabelsByIndex[boundary] = RecipeValidator.FormatSpanKey(ingredient);
            }
        }
        // ClassLabels holds each object slot's best kind name. Slots not of the excluded kind
        // become graph nodes numbered after the tokens, so with 7 tokens slot 2 is node 9.
        state.ClassLabels = Enumerable.Range(0, maxObjects).Select(state.ObjectKindOf).ToArray();
        var objectLabels = Enumerable.Range(0, maxObjects).Where(state.IsNotOutside).ToDictionary(state.ShiftByTokenCount, index =>
        {
            return $"anonymous_e9367a68{index + 1}";
        });
        var nodes = state.LabelsByIndex.OrderBy(pair =>
        {
            return pair.Key;
        }).Concat(objectLabels.OrderBy(pair =>
        {
            return pair.Key;
        })).ToArray();
        var measurements = new List<Measurement>();
        // Quantity and unit rows have one column per token plus a final column at TokenCount that
        // means no target; with 6 tokens each row is 7 wide and index 6 yields no key.
        var noTarget = state.TokenCount;
        var spanLookup = state.Spans.ToDictionary(RecipeValidator.FormatSpanKey);
        for (var objectIndex = 0; objectIndex < maxObjects; objectIndex++)
        {
            // Only object slots of this one kind can produce a measurement.
            if (state.ClassLabels[objectIndex] != "anonymous_0436cb3d")
            {
                continue;
            }
            var quantityIndex = ArgMax(quantityScores, objectIndex * (state.TokenCount + 1), state.TokenCount + 1);
            var unitIndex = ArgMax(unitScores, objectIndex * (state.TokenCount + 1), state.TokenCount + 1);
            // A target token yields a key only if LabelsByIndex maps it, that is, if it starts a
            // span or is one of that span's kept boundary members.
            var quantityKey = quantityIndex == noTarget ? null : state.LabelsByIndex.GetValueOrDefault(quantityIndex);
            var unitKey = unitIndex == noTarget ? null : state.LabelsByIndex.GetValueOrDefault(unitIndex);
            // A target whose span has the wrong type is discarded, not reassigned.
            if (quantityKey != null && spanLookup[quantityKey].Label != SpanLabel.Quantity)
            {
                quantityKey = null;
            }
            if (unitKey != null && spanLookup[unitKey].Label != SpanLabel.Unit)
            {
                unitKey = null;
            }
            // A measurement needs at least one of its two parts, and its name reuses the 1-based
            // object slot number.
            if (quantityKey != null || unitKey != null)
            {
                measurements.Add(new($"anonymous_52f37f55{objectIndex + 1}", quantityKey, unitKey));
            }
        }
        // KnownIngredients collects every span key that some measurement points to.
        state.KnownIngredients = measurements.SelectMany(measurement =>
        {
            return new string?[] { measurement.Quantity, measurement.Unit };
        }).Where(value =>
        {
            return value != null;
        }).Select(value =>
        {
            return value!;
        }).ToHashSet();
        // Quantity and unit spans that no measurement refers to are removed, token mappings to
        // removed spans go with them, and the node list is rebuilt from what remains.
        state.Spans = state.Spans.Where(state.KeepSpan).ToList();
        state.LabelWhitelist = state.Spans.Select(RecipeValidator.FormatSpanKey).ToHashSet();
        state.LabelsByIndex = state.LabelsByIndex.Where(state.InLabelWhitelist).ToDictionary();
        nodes = state.LabelsByIndex.OrderBy(pair =>
        {
            return pair.Key;
        }).Concat(objectLabels.OrderBy(pair =>
        {
            return pair.Key;
        })).ToArray();
        // The line kind is the argmax over the whole Masks array, which has no per-token rows.
        var lineKind = Enum.Parse<LineKind>(this.manifest.LineKinds[ArgMax(state.Source.Masks, 0, state.Source.Masks.Length)], true);
        // An ingredient line left with no ingredient span is demoted to Other.
        if (lineKind == LineKind.Ingredient && !state.Spans.Any(span =>
        {
            return span.Label == SpanLabel.Ingredient;
        }))
        {
            lineKind = LineKind.Other;
        }
        var nodeLabels = nodes.ToDictionary(pair =>
        {
            return pair.Key;
        }, pair =>
        {
            return pair.Value;
        });
        // Member rows cover every token node and object node plus one stop column. With 5 tokens
        // and 3 object slots, noMember is 8 and rows are 9 wide; with a member limit of 4 each
        // object has 5 rows, so object 1, slot 2 starts at (1*5+2)*9 = 63.
        var noMember = state.TokenCount + maxObjects;
        var memberWidth = noMember + 1;
        var memberSlots = maxMembers + 1;
        var objects = new List<SemanticObject>();
        for (var objectIndex = 0; objectIndex < maxObjects; objectIndex++)
        {
            var objectKind = state.ClassLabels[objectIndex];
            // Only these four object kinds gather members.
            if (objectKind == "anonymous_7544f207" || objectKind == "anonymous_f825ca69" || objectKind == "anonymous_3f3ae6a0" || objectKind == "anonymous_3f558353")
            {
                var members = new List<string>();
                // Slots are read in order until one picks the stop column; repeated picks and
                // indices that map to no node are skipped, and a member can be another object's
                // node.
                for (var slot = 0; slot < memberSlots; slot++)
                {
                    var member = ArgMax(memberScores, (objectIndex * memberSlots + slot) * memberWidth, memberWidth);
                    if (member == noMember)
                    {
                        break;
                    }
                    var memberKey = nodeLabels.GetValueOrDefault(member);
                    if (memberKey != null && !members.Contains(memberKey))
                    {
                        members.Add(memberKey);
                    }
                }
                // Groups with fewer than two distinct members are dropped.
                if (members.Count >= 2)
                {
                    objects.Add(new($"anonymous_52f37f55{objectIndex + 1}", Enum.Parse<SemanticObjectKind>(state.ClassLabels[objectIndex], true), members));
                }
            }
        }
        var annotationVersion = this.manifest.AnnotationSchemaVersion;
        // Uses the manifest's annotation version when set, otherwise 4 for manifest schema 5 and 3
        // for any other accepted schema.
        var schemaVersion = annotationVersion.HasValue ? annotationVersion.GetValueOrDefault() : this.manifest.SchemaVersion == 5 ? 4 : 3;
        var acceptedObjects = new List<SemanticObject>();
        // The candidate has no relations, so objects are checked before any relation is
        // considered.
        var candidate = new NutritionLine(schemaVersion, text, lineKind, tokenization.IsEnabled, state.Spans, measurements, objects, Array.Empty<RichRelation>(), this.manifest.ModelVersion);
        // If the full object set passes, every object is kept; otherwise each object is tried in
        // slot order on top of those already accepted, so an earlier object can block a later one.
        if (RecipeValidator.IsValid(candidate))
        {
            acceptedObjects.AddRange(objects);
        }
        else
        {
            foreach (var semanticObject in objects)
            {
                var trial = candidate with { Allergens = acceptedObjects.Append(semanticObject).ToArray() };
                if (RecipeValidator.IsValid(trial))
                {
                    acceptedObjects.Add(semanticObject);
                }
            }
        }
        // Relations may only join kept spans, measurements and accepted objects.
        state.RelationWhitelist = state.Spans.Select(RecipeValidator.FormatSpanKey).Concat(from measurement in measurements select measurement.Name).Concat(from semanticObject in acceptedObjects select semanticObject.Value).ToHashSet();
        var relations = new List<RichRelation>();
        foreach (var source in nodes.Where(state.InRelationWhitelist))
        {
            // A node is never paired with itself or with a node carrying the same key. Several
            // token nodes can share one span key, so the same key pair can still be reached
            // through different tokens.
            foreach (var target in nodes.Where(pair =>
            {
                return pair.Key != source.Key && pair.Value != source.Value && state.RelationWhitelist.Contains(pair.Value);
            }))
            {
                // Relation scores form a node-by-node table with one row of kinds per ordered
                // pair. With 5 tokens and 3 object slots the stride is 8, so source 2 to target 6
                // with 4 kinds starts at (2*8+6)*4 = 88.
                var relationKind = ArgMax(relationScores, (source.Key * (state.TokenCount + maxObjects) + target.Key) * relationKinds.Count, relationKinds.Count);
                // Kind index 0 means no relation.
                if (relationKind != 0)
                {
                    // The weight is the chosen kind's softmax probability within that pair's row.
                    var weight = Softmax(relationScores, (source.Key * (state.TokenCount + maxObjects) + target.Key) * relationKinds.Count, relationKinds.Count, relationKind);
                    var relation = new RichRelation(source.Value, target.Value, Enum.Parse<RichRelationKind>(relationKinds[relationKind], true), weight);
                    var trialLine = candidate with
                    {
                        Allergens = acceptedObjects,
                        Labels = relations.Append(relation).ToArray()
                    };
                    // A relation is kept only if no equal relation is present and the line, with
                    // accepted objects and all kept relations, still validates; node order decides
                    // which of two conflicting relations survives.
                    if (!relations.Contains(relation) && RecipeValidator.IsValid(trialLine))
                    {
                        relations.Add(relation);
                    }
                }
            }
        }
        var line = new NutritionLine(schemaVersion, text, lineKind, tokenization.IsEnabled, state.Spans, measurements, acceptedObjects, relations, this.manifest.ModelVersion);
        // Any error left here is reported in one exception that joins all messages.
        var errors = RecipeValidator.CollectErrors(line);
        if (errors.Count != 0)
        {
            throw new InvalidDataException("anonymous_ab9ec4f2" + string.Join("anonymous_4283144a", errors));
        }
        return line;
    }

    /// <summary>
    /// Re-picks labels so that tokens splitting one word share one consistent labeling. Starts from
    /// each row's argmax, groups touching tokens with letters on both sides of the seam, and lets
    /// ResolveGroup rewrite each group's labels in TokenKinds.
    /// </summary>
    private static int[] PredictLabels(string text, OverrideRecord tokenization, BlockRecord output, IReadOnlyList<string> labelNames)
    {
        var grouper = new SpanGrouper();
        grouper.Source = output;
        grouper.Tokenization = tokenization;
        grouper.LabelNames = labelNames;
        // TokenKinds has one entry per score row, and the loop below indexes it by tokenization
        // position, so the two counts must agree.
        grouper.TokenKinds = Enumerable.Range(0, grouper.Source.Rows).Select(grouper.ArgMaxAt).ToArray();
        grouper.Utf8 = Encoding.UTF8.GetBytes(text);
        // Maps each label name to its column index; duplicate names make ToDictionary throw.
        grouper.LabelIndex = grouper.LabelNames.Select(static (name, index) =>
        {
            return (name, index);
        }).ToDictionary(entry =>
        {
            return entry.name;
        }, entry =>
        {
            return entry.index;
        });
        var group = new List<int>();
        int? previousEnd = null;
        for (var index = 0; index < grouper.Tokenization.Items.Count; index++)
        {
            var token = grouper.Tokenization.Items[index];
            if (!token.IsOptional && token.Column > token.Line)
            {
                // A token joins the group only if it starts exactly where the previous kept token
                // ended and that offset lies between two letters: "bread" split at byte 3 joins,
                // while a token after a space or a digit starts a new group.
                if (group.Count > 0 && previousEnd == token.Line && grouper.IsWordBoundary(token.Line))
                {
                    group.Add(index);
                }
                else
                {
                    // The finished group is resolved before a new one starts; the first call gets
                    // an empty group and does nothing.
                    grouper.ResolveGroup(group);
                    group = new() { index };
                }
                previousEnd = token.Column;
            }
        }
        // Resolves the last group, which the loop never closes.
        grouper.ResolveGroup(group);
        return grouper.TokenKinds;
    }

    /// <summary>
    /// Marks positions where a span begins in the given labels: a token whose prefix differs from
    /// the one matched below, or whose type differs from the type of the previous kept token.
    /// </summary>
    private static HashSet<int> FindBoundaries(IReadOnlyList<int> labelIndexes, OverrideRecord tokenization, IReadOnlyList<string> labelNames)
    {
        var boundaries = new HashSet<int>();
        string? previousType = null;
        for (var index = 0; index < tokenization.Items.Count; index++)
        {
            var token = tokenization.Items[index];
            if (!token.IsOptional && token.Column > token.Line)
            {
                var label = labelNames[labelIndexes[index]];
                // This label is never a boundary and clears the previous type, so the next labeled
                // token counts as a start.
                if (label == "anonymous_f35d5d26")
                {
                    previousType = null;
                    continue;
                }
                var parts = label.Split('-', 2);
                if (parts[0] != "anonymous_0acd7916" || previousType != parts[1])
                {
                    boundaries.Add(index);
                }
                previousType = parts[1];
            }
        }
        return boundaries;
    }

    /// <summary>
    /// Returns the index, relative to offset, of the largest of count values. Ties keep the
    /// earliest index; since NaN compares false, a NaN never takes over and a NaN at index 0 is
    /// never replaced. A count of 0 or 1 returns 0.
    /// </summary>
    private static int ArgMax(float[] values, int offset, int count)
    {
        var best = 0;
        for (var index = 1; index < count; index++)
        {
            if (values[offset + index] > values[offset + best])
            {
                best = index;
            }
        }
        return best;
    }

    /// <summary>
    /// Probability of one entry within a row, computed from exponentials of each value minus the
    /// row maximum so large scores do not overflow; row [2, 1, 0] gives index 0 about 1 / (1 +
    /// 0.368 + 0.135) = 0.665.
    /// </summary>
    private static float Softmax(float[] values, int offset, int count, int index)
    {
        // Max needs at least one value, so count must be positive.
        var max = values.Skip(offset).Take(count).Max();
        var sum = 0d;
        for (var position = 0; position < count; position++)
        {
            sum += Math.Exp(values[offset + position] - max);
        }
        return (float)(Math.Exp(values[offset + index] - max) / sum);
    }

    /// <summary>
    /// Scratch state for one Decode call, shared between Decode and the instance methods it passes
    /// to LINQ as delegates; Decode sets each field before any method that reads it runs.
    /// </summary>
    private sealed class DecodeState
    {
        public BlockRecord Source = null!;
        /// <summary>
        /// The span being built, with OpenStart its first token position and OpenMembers every
        /// token position added to it; CloseOpenSpan commits and resets all three together.
        /// </summary>
        public IngredientSpan? open;
        public int? OpenStart;
        public List<IngredientSpan> Spans = null!;
        /// <summary>
        /// Maps token positions to span keys and later forms the token part of the node graph.
        /// </summary>
        public Dictionary<int, string> LabelsByIndex = null!;
        public List<int> OpenMembers = null!;
        public HashSet<int> Boundaries = null!;
        public IReadOnlyList<string> ModifierSubtypeNames = null!;
        public float[] SubtypeScores = null!;
        public byte[] Utf8 = null!;
        public IReadOnlyList<string> ObjectKindNames = null!;
        public float[] ObjectScores = null!;
        public string[] ClassLabels = null!;
        public int TokenCount;
        public HashSet<string> KnownIngredients = null!;
        public HashSet<string> LabelWhitelist = null!;
        public HashSet<string> RelationWhitelist = null!;

        internal int TokenLabelIndex(int token)
        {
            return NutritionDecoder.ArgMax(Source.Weights, token * Source.Columns, Source.Columns);
        }
        /// <summary>
        /// Commits the open span and maps its first token, plus any member that is a raw boundary,
        /// to a key numbered by the new span count, so the first span gets 1. The open state is
        /// cleared even when nothing was open.
        /// </summary>
        internal void CloseOpenSpan()
        {
            if (open != null && OpenStart != null)
            {
                Spans.Add(open);
                var key = $"anonymous_d14ec549{Spans.Count}";
                LabelsByIndex[OpenStart.Value] = key;
                foreach (var member in OpenMembers.Where(Boundaries.Contains))
                {
                    LabelsByIndex[member] = key;
                }
            }
            open = null;
            OpenStart = null;
            OpenMembers.Clear();
        }
        /// <summary>
        /// Reads the object slot's row, one column per kind name, and returns the winning name.
        /// </summary>
        internal string ObjectKindOf(int index)
        {
            return ObjectKindNames[NutritionDecoder.ArgMax(ObjectScores, index * ObjectKindNames.Count, ObjectKindNames.Count)];
        }
        internal bool IsNotOutside(int index)
        {
            return ClassLabels[index] != "anonymous_ba475e4c";
        }
        /// <summary>
        /// Object slot i becomes node TokenCount + i, after all token nodes.
        /// </summary>
        internal int ShiftByTokenCount(int index)
        {
            return TokenCount + index;
        }
        /// <summary>
        /// Spans other than quantity and unit are always kept; quantity and unit spans are kept
        /// only if a measurement references their key.
        /// </summary>
        internal bool KeepSpan(IngredientSpan span)
        {
            var isMeasurementPart = span.Label is SpanLabel.Quantity or SpanLabel.Unit;
            return !isMeasurementPart || KnownIngredients.Contains(RecipeValidator.FormatSpanKey(span));
        }
        internal bool InLabelWhitelist(KeyValuePair<int, string> pair)
        {
            return LabelWhitelist.Contains(pair.Value);
        }
        internal bool InRelationWhitelist(KeyValuePair<int, string> pair)
        {
            return RelationWhitelist.Contains(pair.Value);
        }
    }

    /// <summary>
    /// Holds the inputs and working labels for PredictLabels; ResolveGroup rewrites TokenKinds in
    /// place.
    /// </summary>
    private sealed class SpanGrouper
    {
        public BlockRecord Source = null!;
        public byte[] Utf8 = null!;
        public OverrideRecord Tokenization = null!;
        public IReadOnlyList<string> LabelNames = null!;
        public int[] TokenKinds = null!;
        public Dictionary<string, int> LabelIndex = null!;

        internal int ArgMaxAt(int token)
        {
            return NutritionDecoder.ArgMax(Source.Weights, token * Source.Columns, Source.Columns);
        }
        internal bool IsWordBoundary(int offset)
        {
            // True only when the offset lies strictly inside the text with a letter on each side.
            if (offset <= 0 || offset >= Utf8.Length)
            {
                return false;
            }
            // Decodes the whole text on each side to read the neighbouring runes; an offset inside
            // a multi-byte character decodes to replacement characters, which are not letters.
            var before = Encoding.UTF8.GetString(Utf8, 0, offset).EnumerateRunes().Last();
            var after = Encoding.UTF8.GetString(Utf8, offset, Utf8.Length - offset).EnumerateRunes().First();
            return Rune.IsLetter(before) && Rune.IsLetter(after);
        }
        /// <summary>
        /// Re-labels a group of word-internal tokens with one span type: the beginIndex or
        /// insideIndex label on the first token and the insideIndex label on the rest, picking the
        /// combination with the highest summed raw score.
        /// </summary>
        internal void ResolveGroup(IReadOnlyList<int> group)
        {
            if (group.Count < 2)
            {
                return;
            }
            // Runs merge adjacent tokens with the same label type (text after the first hyphen, or
            // the whole name when there is none) and sum their rune counts; types X, X, Y with 2,
            // 3 and 1 runes give runs (X, 5) and (Y, 1).
            var runeCounts = group.Select(RuneCount).ToArray();
            var runs = new List<(string, int)>();
            for (var index = 0; index < group.Count; index++)
            {
                var parts = LabelNames[TokenKinds[group[index]]].Split('-', 2);
                var runType = parts[^1];
                if (runs.Count > 0 && runs[runs.Count - 1].Item1 == runType)
                {
                    runs[runs.Count - 1] = (runType, runs[runs.Count - 1].Item2 + runeCounts[index]);
                }
                else
                {
                    runs.Add((runType, runeCounts[index]));
                }
            }
            // shortRuns holds the rune lengths of runs of one tracked type; distinctTypes collects
            // the types other than one excluded name.
            var shortRuns = runs.Where(run =>
            {
                return run.Item1 == "anonymous_6d43cd65";
            }).Select(run =>
            {
                return run.Item2;
            }).ToArray();
            var runTypes = runs.Select(run =>
            {
                return run.Item1;
            }).ToArray();
            var distinctTypes = runTypes.Where(name =>
            {
                return name != "anonymous_49dd2325";
            }).ToHashSet();
            var groupText = Encoding.UTF8.GetString(Utf8, Tokenization.Items[group[0]].Line, Tokenization.Items[group[^1]].Column - Tokenization.Items[group[0]].Line).ToLowerInvariant();
            var knownWords = new HashSet<string>() { "anonymous_aedc23b3", "anonymous_cc547950", "anonymous_205ba30f", "anonymous_ec28f417", "anonymous_c1c43a3c", "anonymous_b4350c11", "anonymous_c0dab8ba", "anonymous_ddc4b707", "anonymous_7c13e423", "anonymous_69d2940c", "anonymous_0e73756f", "anonymous_9335e603", "anonymous_84170a71", "anonymous_94e2967c", "anonymous_5977efa7", "anonymous_f80b22da", "anonymous_5ef64f2d", "anonymous_9e36a672", "anonymous_ae93c7c8", "anonymous_c5007e24", "anonymous_872c3cbe", "anonymous_ef83a709", "anonymous_d201036e", "anonymous_619f828f", "anonymous_f7f60cad", "anonymous_6b6683be", "anonymous_bd47b834", "anonymous_14ff2f38", "anonymous_990e96c1", "anonymous_02e20862", "anonymous_870d3e73", "anonymous_e3fa9b92", "anonymous_fbeb5362", "anonymous_3f7c2b90", "anonymous_486679ed" };
            var hasSpecialMix = runTypes.Contains("anonymous_4423dbe6") && runTypes.Any(name =>
            {
                return name != "anonymous_f6b9127a";
            });
            // A group is left alone unless it mixes types, has a tracked run of at most 2 runes,
            // or meets the special-mix test; a group forming a single run is also left alone.
            if (!(hasSpecialMix || distinctTypes.Count > 1 || shortRuns.Length != 0 && shortRuns.Min() <= 2))
            {
                return;
            }
            if (runs.Count == 1)
            {
                return;
            }
            // When every tracked run is at most 2 runes, candidates are limited to the group's own
            // types minus two excluded names, or one fallback type if none remain; otherwise every
            // SpanLabel name is allowed.
            var labelTypes = runTypes.Where(name =>
            {
                return !(name == "anonymous_c8a1efd9" || name == "anonymous_4494a595");
            }).ToHashSet();
            var allowedTypes = shortRuns.Length > 0 && shortRuns.All(static length =>
            {
                return length <= 2;
            }) ? labelTypes.Count > 0 ? labelTypes : ["anonymous_978ca4c7"] : Enum.GetNames<SpanLabel>().Select(static name =>
            {
                return name.ToUpperInvariant();
            }).ToHashSet();
            var candidates = new List<(float, int[])>();
            foreach (var labelName in Enum.GetNames<SpanLabel>())
            {
                var upperName = labelName.ToUpperInvariant();
                // A type is scored only when both of its labels exist in the label table.
                if (allowedTypes.Contains(upperName) && LabelIndex.TryGetValue("anonymous_8d74c785" + upperName, out var beginIndex) && LabelIndex.TryGetValue("anonymous_271417ac" + upperName, out var insideIndex))
                {
                    var insideScore = group.Skip(1).Sum(ScoreAt);
                    foreach (var first in new[] { beginIndex, insideIndex })
                    {
                        // Each candidate adds the first token's score for the chosen first label
                        // to every other token's inside score, as 1.2 + 0.8 + 0.5 = 2.5 for three
                        // tokens. A group whose lowercased text is in knownWords gets 0.5 more for
                        // one type, but only if that type already occurs among its runs.
                        candidates.Add((Source.Weights[group[0] * Source.Columns + first] + insideScore + (knownWords.Contains(groupText) && upperName == "anonymous_9192f636" && runTypes.Contains("anonymous_9192f636") ? 0.5f : 0f), [first, .. Enumerable.Repeat(insideIndex, group.Count - 1)]));
                    }
                }
                float ScoreAt(int token)
                {
                    return Source.Weights[token * Source.Columns + insideIndex];
                }
            }
            // MaxBy keeps the first of equal scores, so the beginIndex labeling of an earlier
            // SpanLabel type wins ties.
            var best = candidates.MaxBy(candidate =>
            {
                return candidate.Item1;
            }).Item2;
            for (var index = 0; index < group.Count; index++)
            {
                TokenKinds[group[index]] = best[index];
            }
        }
        /// <summary>
        /// Counts Unicode scalar values, not bytes, in the token's text.
        /// </summary>
        internal int RuneCount(int token)
        {
            return Encoding.UTF8.GetString(Utf8, Tokenization.Items[token].Line, Tokenization.Items[token].Column - Tokenization.Items[token].Line).EnumerateRunes().Count();
        }
    }
}
