/*
 * Turns free-text recipe lines into per-ingredient food matches, gram estimates and nutrient
 * totals. Analyze splits the text into nonblank lines, runs the parser on each one and sends every
 * ingredient span through override lookup, the linker and the quantity resolver. Spans that cannot
 * be matched or weighed become notes in a shared omitted list. A span that is negligible by
 * shouldSkipNegligible is counted but left out of the totals. derive computes the totals only when
 * every counted span has a food and either a resolved mass or a negligible skip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Paprika.Shared.Nutrition;

namespace Recipes;

/// <summary>
/// The parser and linker must be non-null, and maxCandidates must be within 1 to 50 inclusive, so 0
/// and 51 both throw. When no resolver is given, a MassResolver is used.
/// </summary>
public sealed class RecipeAnalyzer(IParser parser, IFoodLinker linker, IQuantityResolver? resolver = null, int maxCandidates = 10)
{
    public const int MaxTextLength = 65_536;
    public const int MaxLineCount = 250;
    private readonly IParser parser = parser ?? throw new ArgumentNullException(nameof(parser));
    private readonly IFoodLinker linker = linker ?? throw new ArgumentNullException(nameof(linker));
    private readonly IQuantityResolver resolver = resolver ?? new MassResolver();
    private readonly int maximumCandidates = maxCandidates is >= 1 and <= 50 ? maxCandidates : throw new ArgumentOutOfRangeException(nameof(maxCandidates));

    /// <summary>
    /// Validation failures throw before any parsing starts. An unknown manual food label in an
    /// override also throws, partway through, and in that case nothing is returned.
    /// </summary>
    public RecipeAnalysisResult Analyze(RecipeDraft request)
    {
        ArgumentNullException.ThrowIfNull(request, nameof(request));
        // Title carries the recipe text. Its length is checked before line-break normalization and
        // is counted in UTF-16 characters.
        if (string.IsNullOrWhiteSpace(request.Title)) throw new ArgumentException("Recipe instructions are required.", nameof(request));
        if (request.Title.Length > MaxTextLength) throw new ArgumentException($"Recipe instructions are limited to {MaxTextLength} characters.", nameof(request));
        if (request.Servings <= 0m) throw new ArgumentOutOfRangeException(nameof(request), "Recipe servings must be positive.");
        // Every line-break form is folded to '\n' before splitting. SourceLine is the index before
        // blank lines are dropped, so "a\r\n\nb" yields "a" at 0 and "b" at 2, and numbering
        // matches the user's text.
        var lines = request.Title
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Replace('\u0085', '\n')
            .Replace('\u2028', '\n')
            .Replace('\u2029', '\n')
            .Split('\n')
            .Select((text, index) => (Text: text, SourceLine: index))
            .Where(static line => !string.IsNullOrWhiteSpace(line.Text))
            .ToArray();
        // Only nonblank lines count toward the limit, so 300 lines with 100 blank ones still pass.
        if (lines.Length > MaxLineCount) throw new ArgumentException($"Recipe instructions are limited to {MaxLineCount} nonblank counted ingredient lines.", nameof(request));

        // An empty Lines list together with Overrides is allowed; only a non-empty list conflicts.
        if (request.Lines is { Count: > 0 } && request.Overrides is not null)
            throw new ArgumentException("Ingredient overrides and component overrides are mutually exclusive.", nameof(request));
        if (request.Overrides is { Version: not 1 })
            throw new ArgumentException("Unsupported recipe component override version.", nameof(request));

        // ToDictionary throws on a repeated (Index, Length) pair. The same applies to a repeated
        // (SourceLine, IngredientText) pair in the component overrides below.
        var compactOverrides = (request.Lines ?? Array.Empty<IngredientEntry>()).ToDictionary(static item => (item.Index, item.Length));
        var componentOverrides = (request.Overrides?.Overrides ?? Array.Empty<RecipeLineOverride>())
            .SelectMany(line => line.Ingredients.Select(ingredient => (Key: (line.SourceLine, ingredient.IngredientText), Value: ingredient)))
            .ToDictionary(static item => item.Key, static item => new IngredientEntry(0, 0, item.Value.FdcId is { } fdcId ? $"{ResourceStrings.Lookup(47766)}{fdcId}" : null, item.Value.ManualGrams, item.Value.Excluded == 1, item.Value.QuantityOverride, item.Value.UnitOverride));

        var sections = new List<MealSection>();
        var analyzedIngredients = new List<FoodLookupRequest>();
        var omitted = new List<string>();
        bool allParsed = true;

        foreach (var lineSpec in lines)
        {
            // The trimmed line is normalized for the parser, while the raw text is kept alongside
            // it in the section.
            var normalizedText = NormalizeLine(lineSpec.Text.Trim());
            var parsed = parser.Parse(normalizedText);
            // Any non-default Kind is recorded as a section with no lookups, and its line
            // contributes nothing to the ingredients or the notes.
            if (parsed.Kind != default)
            {
                sections.Add(new MealSection(lineSpec.SourceLine, lineSpec.Text, normalizedText, parsed, Array.Empty<FoodLookupRequest>()));
                continue;
            }

            // Probes the positional dictionary with the source line and span id first, then falls
            // back to the name-keyed dictionary. If neither has a match, it returns null.
            IngredientEntry? FindOverride(Ingredient2 span)
            {
                if (compactOverrides.TryGetValue((lineSpec.SourceLine, span.IngredientId), out var byPosition)) return byPosition;
                return componentOverrides.TryGetValue((lineSpec.Text, span.Name), out var byName) ? byName : null;
            }

            // In each Alternative group, items whose override is not enabled are kept in order and
            // all but the first go into the set. For a group [A, B, C] with no overrides, B and C
            // are collected. If A's override is enabled, A is filtered out first, so only C is
            // collected.
            var preferredSpanIds = parsed.Groups
                .Where(static g => g.Kind == IngredientGroupKind.Alternative)
                .SelectMany(g => g.Items.Where(item => FindOverride(item)?.IsEnabled != true).Skip(1))
                .Select(static item => item.IngredientId)
                .ToHashSet();

            // Links the span, possibly rewritten by a quantity or unit override, then chooses a
            // food and resolves its mass. The result carries any notes about why the span was not
            // counted.
            FoodLookupRequest ResolveSpan(Ingredient2 span)
            {
                var overrideEntry = FindOverride(span);
                var adjusted = EnrichMeasurementPreparation(span, overrideEntry);
                var review = linker.Link(adjusted, maximumCandidates);
                // Enabled-override spans and collected alternative spans return early with no
                // food, no resolution and the flag set. Later steps keep these entries out of the
                // counted list.
                if (overrideEntry?.IsEnabled == true || preferredSpanIds.Contains(span.IngredientId))
                    return new FoodLookupRequest(lineSpec.SourceLine, span, review, null, FoodSelectionSource.None, null, true, false, Array.Empty<string>());

                Food? selectedFood;
                FoodSelectionSource source;
                if (overrideEntry?.Label is { } label && !string.IsNullOrWhiteSpace(label))
                {
                    // An exact ordinal Id match among the linker's own candidates is preferred.
                    // The linker's direct lookup is used only when no candidate matches.
                    selectedFood = review.Matches.Select(static match => match.Food).FirstOrDefault(food => food.Id.Equals(label, StringComparison.Ordinal)) ?? linker.FindFood(label);
                    // Throwing here aborts the whole Analyze call rather than leaving the span
                    // unmatched.
                    if (selectedFood is null) throw new ArgumentException(ResourceStrings.Lookup(47763) + label + ResourceStrings.Lookup(47804), ResourceStrings.Lookup(51977));
                    source = FoodSelectionSource.Manual;
                }
                else
                {
                    selectedFood = review.Food;
                    source = selectedFood is null ? FoodSelectionSource.None : FoodSelectionSource.Automatic;
                }

                var omissions = new List<string>();
                MassResolutionResult? resolution = null;
                bool skippedAdditive = false;
                if (selectedFood is null) omissions.Add(ResourceStrings.Lookup(57194) + span.Name + ResourceStrings.Lookup(56895));
                else
                {
                    // A manual gram value from the override, when present, is passed through to
                    // the resolver.
                    resolution = resolver.Resolve(parsed, adjusted, selectedFood, overrideEntry?.Grams);
                    skippedAdditive = shouldSkipNegligible(adjusted, parsed, normalizedText, resolution);
                    // A skipped span gets a single explanatory note instead of the resolver's
                    // warnings. Its mass stays unresolved, but it still counts toward
                    // completeness.
                    if (skippedAdditive) omissions.Add(FormatSkippedNote(span.Name, adjusted));
                    else if (!resolution.IsResolved) omissions.AddRange(resolution.Ingredients);
                }
                return new FoodLookupRequest(lineSpec.SourceLine, span, review, selectedFood, source, resolution, false, skippedAdditive, omissions);
            }

            // A span listed in several groups is resolved once, and the first occurrence wins.
            var entries = parsed.Groups
                .SelectMany(static g => g.Items)
                .DistinctBy(static item => item.IngredientId)
                .Select(ResolveSpan)
                .ToArray();

            foreach (var group in parsed.Groups.Where(static g => g.Kind == IngredientGroupKind.Alternative))
            {
                var spanIds = group.Items.Select(static item => item.IngredientId).ToHashSet();
                // If more than one member of an alternative group is still counted after
                // resolution, the line is flagged. That clears allParsed, so the recipe cannot be
                // complete.
                if (entries.Count(entry => spanIds.Contains(entry.Filter.IngredientId) && !entry.IncludeBranded) > 1)
                {
                    allParsed = false;
                    omitted.Add($"{ResourceStrings.Lookup(46733)}{lineSpec.SourceLine + 1}{ResourceStrings.Lookup(46347)}");
                }
            }

            sections.Add(new MealSection(lineSpec.SourceLine, lineSpec.Text, normalizedText, parsed, entries));
            // Only counted entries feed the totals, but every entry is kept in the section for
            // display.
            analyzedIngredients.AddRange(entries.Where(static entry => !entry.IncludeBranded));
            // Each entry note is prefixed with the 1-based line number.
            foreach (var note in entries.SelectMany(static entry => entry.Tags))
                omitted.Add($"{ResourceStrings.Lookup(46733)}{lineSpec.SourceLine + 1}{ResourceStrings.Lookup(46485)}{note}");
        }

        // With nothing counted, complete below is false, so no totals are derived.
        if (analyzedIngredients.Count == 0) omitted.Add(ResourceStrings.Lookup(46480));
        // Complete requires every counted item to have a selected food and either a resolved mass
        // or a negligible-additive skip, with no alternative group left with more than one counted
        // member. Status is only Complete when every item also resolved its mass, so a recipe with
        // skipped additives still gets totals but reports NeedsReview.
        bool complete = allParsed && analyzedIngredients.Count > 0 && analyzedIngredients.All(static i => i.Scope is not null && (i.Locale?.IsResolved == true || i.IncludeRecipes));
        bool resolved = complete && analyzedIngredients.All(static i => i.Locale?.IsResolved == true);
        // derive dereferences MinQuantity and MaxQuantity with '!', which depends on the complete
        // check guaranteeing a food and a resolved mass for every non-skipped item.
        Recipe? derived = complete ? derive(analyzedIngredients, request.Servings) : null;
        return new RecipeAnalysisResult(resolved ? RecipeAnalysisStatus.Complete : RecipeAnalysisStatus.NeedsReview, sections, derived, omitted);
    }

    /// <summary>
    /// Decides whether an unresolved span is small or vague enough to leave out of the totals
    /// without blocking the recipe. It returns false whenever there is no resolution, the mass
    /// already resolved, or the parse status is anything other than default or LowConfidence.
    /// </summary>
    private static bool shouldSkipNegligible(Ingredient2 ingredient, ParsedIngredientLine parsed, string originalText, MassResolutionResult? resolution)
    {
        if (resolution is null || resolution.IsResolved || (parsed.Status != default && parsed.Status != ParseStatus.LowConfidence)) return false;
        var measurements = ingredient.Parts.Where(static m => m.Role == MeasurementRole.Primary).ToArray();
        if (measurements.Length == 1)
        {
            // A lone measurement in a minor or standard unit is skipped only when the resolver's
            // warnings contain both markers.
            if (ingredient.Parts.Count == 1 && warningsContainMarkers(resolution) && (usesMinorUnit(measurements[0]) || usesStandardUnit(measurements[0]))) return true;
            if (usesNegligibleAdditiveUnit(measurements[0])) return true;
            var kind = measurements[0].Quantity.Kind;
            // "about X" style wording counts as a deliberate approximation and is not skipped.
            // Likewise, an unresolved quantity written as "X tbsp" is an explicit unknown and is
            // not skipped. The lookbehind stops "BOX tbsp" from matching.
            return kind == QuantityKind.Approximate && !UncountedQuantityPattern.IsMatch(originalText)
                || kind == QuantityKind.Unresolved && !ExplicitUnknownPattern.IsMatch(originalText);
        }
        // Several primary measurements, or only non-primary parts, are never skipped.
        if (measurements.Length != 0 || ingredient.Parts.Count > 0) return false;

        // With no measurement on the span, the line's quantity and unit segments are examined. The
        // span is skipped only if every one of them belongs to some other ingredient.
        var appliesSources = parsed.Segments.Where(static s => s.Label == SpanLabel.Quantity).Select(static s => s.Id).ToHashSet();
        var unitIds = parsed.Segments.Where(static s => s.Label == SpanLabel.Unit).Select(static s => s.Id).ToHashSet();
        if (appliesSources.Count > 0 || unitIds.Count > 0)
        {
            var excludedTargets = ingredient.Indices.ToHashSet();
            excludedTargets.Add(ingredient.IngredientId);
            var appliesTargets = parsed.Segments.Where(static s => s.Label == SpanLabel.Ingredient).Select(static s => s.Id).ToHashSet();
            // Seeds the closure with quantities that apply to another ingredient segment rather
            // than to this span or its indices.
            var closureIds = parsed.Notes
                .Where(r => r.Kind == RelationKind.AppliesTo && appliesSources.Contains(r.SourceId) && appliesTargets.Contains(r.TargetId) && !excludedTargets.Contains(r.TargetId))
                .Select(static r => r.SourceId)
                .ToHashSet();
            // Any quantity that applies directly to this span means it does have an amount, so it
            // is not skipped.
            bool appliesToIngredient = parsed.Notes.Any(r => r.Kind == RelationKind.AppliesTo && appliesSources.Contains(r.SourceId) && excludedTargets.Contains(r.TargetId));

            // Grows the closure through Range, Alternative and Plus links until it stops changing.
            // If q1 applies to another ingredient and q2 is Range-linked to q1, the first pass
            // adds q2 and the second pass changes nothing, so the loop ends.
            while (true)
            {
                var expanded = closureIds.ToHashSet();
                foreach (var relation in parsed.Notes.Where(static r => r.Kind is RelationKind.Range or RelationKind.Alternative or RelationKind.Plus))
                {
                    if (appliesSources.Contains(relation.SourceId) && closureIds.Contains(relation.TargetId)) expanded.Add(relation.SourceId);
                    if (appliesSources.Contains(relation.TargetId) && closureIds.Contains(relation.SourceId)) expanded.Add(relation.TargetId);
                }
                if (expanded.SetEquals(closureIds)) break;
                closureIds = expanded;
            }

            var coveredUnits = parsed.Notes
                .Where(r => r.Kind == RelationKind.AmountUnit && closureIds.Contains(r.SourceId))
                .Select(static r => r.TargetId)
                .ToHashSet();
            // Skip only when every quantity is in the closure and every unit hangs off one of them
            // through an AmountUnit relation.
            if (appliesToIngredient || appliesSources.Except(closureIds).Any() || unitIds.Except(coveredUnits).Any()) return false;
            return true;
        }

        // With no quantity or unit segments at all, trailing "plus"/"+" and leading connective
        // words are stripped. The span is skipped unless what remains contains an explicit "X
        // unit".
        string residue = QuantityTrailingStopWords.Replace(originalText, "");
        residue = QuantityLeadingStopWords.Replace(residue, "");
        return !ExplicitUnknownPattern.IsMatch(residue);
    }

    /// <summary>
    /// The checks run in priority order: a standard unit with a default quantity kind, then a
    /// negligible or minor unit, then a vague quantity, then the generic note. A span matching
    /// several cases gets the first note.
    /// </summary>
    private static string FormatSkippedNote(string name, Ingredient2 ingredient)
    {
        var measurements = ingredient.Parts.Where(static m => m.Role == MeasurementRole.Primary).ToArray();
        if (measurements.Length == 1 && measurements[0].Quantity.Kind == default && usesStandardUnit(measurements[0]))
        {
            // When the measurement has no unit span, a fixed resource text stands in for the unit.
            var unitText = measurements[0].Ingredient?.Text ?? ResourceStrings.Lookup(45388);
            return $"{ResourceStrings.Lookup(45435)}{unitText}{ResourceStrings.Lookup(45429)}{name}{ResourceStrings.Lookup(45409)}" + ResourceStrings.Lookup(45333);
        }
        if (measurements.Length == 1 && (usesNegligibleAdditiveUnit(measurements[0]) || usesMinorUnit(measurements[0])))
            return ResourceStrings.Lookup(45468) + name + ResourceStrings.Lookup(45451);
        if (measurements.Length == 1 && measurements[0].Quantity.Kind is QuantityKind.Approximate or QuantityKind.Unresolved)
            return ResourceStrings.Lookup(45468) + name + ResourceStrings.Lookup(45110);
        return ResourceStrings.Lookup(45188) + name + ResourceStrings.Lookup(45221);
    }

    private static bool usesNegligibleAdditiveUnit(MeasuredItem measurement)
    {
        if (measurement.Ingredient is null) return false;
        // The unit text is lower-cased and the characters matched by the resource pattern are
        // removed. The result must equal a set member exactly, using ordinal comparison.
        var key = Regex.Replace(measurement.Ingredient.Text.ToLowerInvariant(), ResourceStrings.Lookup(52993), "");
        return NegligibleUnits.Contains(key);
    }

    private static bool usesStandardUnit(MeasuredItem measurement)
    {
        if (measurement.Ingredient is null) return false;
        var key = Regex.Replace(measurement.Ingredient.Text.ToLowerInvariant(), ResourceStrings.Lookup(53046), "");
        return StandardUnits.Contains(key);
    }

    private static bool usesMinorUnit(MeasuredItem measurement)
    {
        if (measurement.Ingredient is null) return false;
        var key = Regex.Replace(measurement.Ingredient.Text.ToLowerInvariant(), ResourceStrings.Lookup(53038), "");
        return MinorUnits.Contains(key);
    }

    private static bool warningsContainMarkers(MassResolutionResult resolution)
    {
        // Both markers must appear somewhere in the joined warnings, compared case-insensitively.
        // They need not be in the same warning.
        var joined = string.Join(ResourceStrings.Lookup(53026), resolution.Ingredients);
        return joined.Contains(ResourceStrings.Lookup(53194), StringComparison.OrdinalIgnoreCase) && joined.Contains(ResourceStrings.Lookup(53230), StringComparison.OrdinalIgnoreCase);
    }

    private static Ingredient2 EnrichMeasurementPreparation(Ingredient2 ingredient, IngredientEntry? edit)
    {
        // Without a quantity or unit override the span is returned untouched.
        if (edit?.Quantity is null && edit?.Unit is null) return ingredient;
        var measurement = ingredient.Parts.FirstOrDefault(static m => m.Role == MeasurementRole.Primary);
        QuantityValue? quantity = measurement?.Quantity;
        IngredientSpan? unit = measurement?.Ingredient;

        if (edit?.Quantity is { } quantityText)
            quantity = string.IsNullOrWhiteSpace(quantityText.Text) ? null : AmountParser.ParseIngredientQuantity(quantityText.Text);
        if (edit?.Unit is { } unitText)
            unit = string.IsNullOrWhiteSpace(unitText.Text) ? null : new IngredientSpan(-1, SpanLabel.Unit, unitText.Text.Trim(), 0, 0, 1f, ParseUnitKind(unitText.Text), null, null);

        var measurements = ingredient.Parts.Where(static m => m.Role != MeasurementRole.Primary).ToList();
        // A new primary is created only when a quantity survives, so clearing the quantity drops
        // the primary even if a unit was given. Span lists and the quantity span id carry over
        // from the old primary, with -1 used when there was none.
        if (quantity is not null) measurements.Insert(0, new MeasuredItem(MeasurementRole.Primary, quantity, unit, measurement?.Primary ?? Array.Empty<IngredientSpan>(), measurement?.Secondary ?? Array.Empty<IngredientSpan>(), measurement?.QuantitySpanId ?? -1, 1f));

        // The 'with' expression builds a new Ingredient2 instead of changing the parsed one.
        var result = ingredient with { Parts = measurements };
        return result;
    }

    private static UnitKind ParseUnitKind(string text)
    {
        // Keeps only lowercase ASCII letters and digits, so "Fl. Oz" becomes "floz" and "G."
        // becomes "g". The checks run in order and the first matching kind wins.
        var key = Regex.Replace(text.ToLowerInvariant(), @"[^a-z0-9]", "").Trim();
        if (key == "g" || MatchesAny(key, 53137, 53121, 53180, 53179, 52827, 52500, 52490, 52514, 52084, 57169, 7902, 10259, 9999, 9993, 23637, 23654, 23649))
            return UnitKind.StandardMass;
        if (key == "l" || MatchesAny(key, 53122, 52565, 52560, 52557, 52480, 52534, 52697, 52681, 52732, 52723, 52710, 57158, 57210, 58921, 7885, 7932, 7929, 7922, 10024, 9464, 9458, 9357, 23626, 23571, 23562, 23557, 22625, 22549, 22298, 22286))
            return UnitKind.StandardVolume;
        if (MatchesAny(key, 22274, 52524, 52627, 58917, 62656, 62716, 7737, 7919, 7912, 7909, 10232, 9034, 23619))
            return UnitKind.Container;
        if (MatchesAny(key, 52598, 7832, 10262, 10219, 19182, 24197, 24248, 23868, 23854, 23643, 23576, 23612, 22653, 22644, 22639, 22630))
            return UnitKind.Count;
        return UnitKind.Unknown;
    }

    /// <summary>
    /// Each id is resolved through ResourceStrings and compared to the key with exact ordinal
    /// string equality.
    /// </summary>
    private static bool MatchesAny(string key, params int[] ids) => ids.Any(id => key == ResourceStrings.Lookup(id));

    /// <summary>
    /// For each nutrient, adds per-100-gram values scaled by the low and high gram estimates. At 20
    /// per 100 g and 150 to 200 g, the item adds 30 to the minimum and 40 to the maximum; with 4
    /// servings, those become 7.5 and 10 per serving.
    /// </summary>
    private static Recipe derive(IReadOnlyList<FoodLookupRequest> items, decimal servings)
    {
        var excludedNames = items.Where(static i => i.IncludeRecipes).Select(static i => i.Filter.Name).Distinct(StringComparer.Ordinal).ToArray();
        var totals = Nutrients.Select(nutrient =>
        {
            decimal minimum = 0m, maximum = 0m;
            // Skipped spans start the missing list for every nutrient. A food that lacks the
            // nutrient adds its name for that nutrient only.
            var missing = new List<string>(excludedNames);
            foreach (var item in items)
            {
                if (item.IncludeRecipes) continue;
                if (!item.Scope.Serving.Nutrients.TryGetValue(nutrient.Id, out var per100Grams)) missing.Add(item.Filter.Name);
                else
                {
                    minimum += per100Grams * item.Locale.MinQuantity!.Value / 100m;
                    maximum += per100Grams * item.Locale.MaxQuantity!.Value / 100m;
                }
            }
            // Servings was checked positive in Analyze, so these divisions never divide by zero.
            return new FoodItem(nutrient.Id, nutrient.Name, nutrient.Unit, minimum, maximum, minimum / servings, maximum / servings, missing.Count == 0, missing);
        }).ToArray();

        // The recipe is flagged when any span was skipped or any nutrient has a missing
        // contributor.
        return new Recipe(servings, totals, excludedNames.Length != 0 || totals.Any(static t => !t.IsVerified), excludedNames);
    }

    private static string NormalizeLine(string text)
    {
        var stripped = Regex.Replace(text, ResourceStrings.Lookup(22127), string.Empty);
        // If stripping leaves only whitespace, the trimmed original is kept, so the parser never
        // receives an empty line.
        return string.IsNullOrWhiteSpace(stripped) ? text : stripped;
    }

    /// <summary>
    /// The order of this table sets the order of the nutrient totals that derive produces.
    /// </summary>
    private static readonly (string Id, string Name, string Unit)[] Nutrients = UnitTable.Units;
    private static readonly Regex ExplicitUnknownPattern = new(@"(?<![A-Za-z])X\s+(?:g|ml|oz|fl|tsp|tbsp|cup|pound|slice|piece|bag|can|package|bottle|jar|sprig|clove|pinch|dash)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex UncountedQuantityPattern = new(@"(?<![A-Za-z])(?:about|approximately|approx|around|almost|roughly|generous|scant)\s+X\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex QuantityTrailingStopWords = new(@"\b(?:plus|\+)$", RegexOptions.CultureInvariant);
    private static readonly Regex QuantityLeadingStopWords = new(@"^(?:plus|with|and|about)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly HashSet<string> NegligibleUnits = new(new[] { ResourceStrings.Lookup(21082), ResourceStrings.Lookup(21080), ResourceStrings.Lookup(21077), ResourceStrings.Lookup(21071), ResourceStrings.Lookup(21063) }, StringComparer.Ordinal);
    private static readonly HashSet<string> MinorUnits = new(new[] { ResourceStrings.Lookup(21114), ResourceStrings.Lookup(21108), ResourceStrings.Lookup(21100), ResourceStrings.Lookup(21095) }, StringComparer.Ordinal);
    private static readonly HashSet<string> StandardUnits = new(new[]
    {
        ResourceStrings.Lookup(21023), ResourceStrings.Lookup(21016), ResourceStrings.Lookup(21011), ResourceStrings.Lookup(21002), ResourceStrings.Lookup(20994),
        ResourceStrings.Lookup(21050), ResourceStrings.Lookup(21043), ResourceStrings.Lookup(21036), ResourceStrings.Lookup(21030), ResourceStrings.Lookup(21214),
        ResourceStrings.Lookup(21207), ResourceStrings.Lookup(21199), ResourceStrings.Lookup(21188), ResourceStrings.Lookup(21185), ResourceStrings.Lookup(21243),
        ResourceStrings.Lookup(21235), ResourceStrings.Lookup(21224), ResourceStrings.Lookup(21218), ResourceStrings.Lookup(21146), ResourceStrings.Lookup(21140),
        ResourceStrings.Lookup(21135), ResourceStrings.Lookup(21126), ResourceStrings.Lookup(31728), ResourceStrings.Lookup(31721), ResourceStrings.Lookup(31647),
        ResourceStrings.Lookup(31678), ResourceStrings.Lookup(31258), ResourceStrings.Lookup(31458), ResourceStrings.Lookup(130922), ResourceStrings.Lookup(130912),
        ResourceStrings.Lookup(130841), ResourceStrings.Lookup(130827), ResourceStrings.Lookup(130818), ResourceStrings.Lookup(130876)
    }, StringComparer.Ordinal);
}
