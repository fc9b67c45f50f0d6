/*
 * Converts one parsed ingredient into a mass range for a given food, returning Resolved with a
 * method, NeedsReview, or Unresolved with a reason. Resolve splits the ingredient's measurements
 * by role and handles them in a fixed order: per-unit (package) pairs, then several primaries,
 * then one primary with its equivalents, and finally the additive measurements summed on top.
 * Every single measurement goes through ResolveMeasurement. Mass units convert directly, volume
 * units try the food's servings before falling back to a density, and other units are scored
 * against servings and aliases in ResolveFromServings. Word matching relies on NormalizeText,
 * NormalizeWords, Singularize and static word tables, and the class holds no instance state.
 */
namespace Recipes;

using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Paprika.Shared.Nutrition;
using static Recipes.ResourceStrings;

/// <summary>Converts measured ingredient lines into gram masses using direct units, nutrient servings, aliases and densities.</summary>
public sealed class MassResolver : IQuantityResolver
{
    /// <summary>
    /// Largest relative gap between two midpoints that still counts as agreement, used by Differs
    /// and Spread checks across the class. For example, 100 and 108 differ by 8/108 ≈ 0.074, which
    /// is within tolerance, while 100 and 115 differ by 15/115 ≈ 0.13, which is not.
    /// </summary>
    private const decimal DirectAuthorityTolerance = 0.10m;
    /// <summary>
    /// Wider agreement limit that MassesConflict uses only when one unit is in its imperial group
    /// and the other in its metric group. A pair whose gap falls between 0.10 and 0.12 therefore
    /// counts as differing slightly rather than conflicting.
    /// </summary>
    private const decimal VolumeCalibrationTolerance = 0.12m;

    /// <summary>
    /// Singular words accepted as item counts. ParseServing, IsCountUnit, UnitsMatch and the
    /// implied single-item check all compare against this set, and they first pass the word through
    /// Singularize.
    /// </summary>
    private static readonly HashSet<string> CountUnits = WordSet(
        193510, 193507, 193439, 193433, 193426, 193420, 193414, 193408, 193467, 193461, 193454, 193447,
        193119, 193108, 193096, 193092, 193146, 193138, 193134, 193128, 193122, 193055, 193034, 193030,
        193024, 193084, 193080, 193076, 193070, 193067, 193060, 193247, 193241, 193235, 193228, 193225,
        193216, 193275, 193266, 193261, 193257, 193174, 193171, 193165, 193158, 193152, 193209, 193203,
        193195, 193188, 193184, 192858, 192852, 192846, 192838, 192835, 192892, 192884, 192876, 192869,
        192796, 192793, 192783, 192777, 192768, 192828, 192825, 192818);

    /// <summary>
    /// Narrower count-unit set. Every id here also appears in CountUnits. These words make a
    /// serving usable with no unit and no keywords, and they mark a serving as a named item in
    /// IsNamedItemServing.
    /// </summary>
    private static readonly HashSet<string> StandaloneCountUnits = WordSet(
        193510, 193507, 193439, 193433, 193420, 193414, 193408, 193467, 193461, 193454, 193447, 193119,
        193108, 193228, 193171, 193165, 193225, 193055, 193070, 193158, 193152, 193209, 193195, 193266,
        193275, 193188);

    /// <summary>
    /// Words that make a serving description read as a measure rather than an item.
    /// IsNamedItemServing, NameMatchScore and similar checks reject or zero-score descriptions that
    /// contain any of them.
    /// </summary>
    private static readonly HashSet<string> MeasureWords = WordSet(
        192811, 193426, 193030, 193257, 193241, 192807, 192800, 192983, 192979, 193439, 192968, 192960,
        193018, 193013, 193002, 192994, 192927, 192922);

    /// <summary>
    /// Name endings that must also appear in a serving description before NameMatchScore gives any
    /// qualifier-based score.
    /// </summary>
    private static readonly HashSet<string> QualifiedNameWords = WordSet(
        192916, 192910, 192904, 192901, 192958, 192952, 192949);

    /// <summary>
    /// Extra words that NormalizeWords adds next to the original word when the key appears. Both
    /// forms stay in the set, so overlap counts can rise by one for each synonym hit.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> WordSynonyms = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        [Lookup(192942)] = Lookup(192933),
        [Lookup(192607)] = Lookup(192968),
        [Lookup(192601)] = Lookup(192590),
        [Lookup(193235)] = Lookup(192968),
        [Lookup(192960)] = Lookup(192968),
        [Lookup(192582)] = Lookup(193030),
        [Lookup(192639)] = Lookup(193030),
        [Lookup(192629)] = Lookup(192968),
        [Lookup(192620)] = Lookup(192617),
        [Lookup(193439)] = Lookup(192968),
        [Lookup(192608)] = Lookup(192538),
        [Lookup(192533)] = Lookup(192968),
        [Lookup(192524)] = Lookup(193018),
        [Lookup(193013)] = Lookup(193018),
        [Lookup(192519)] = Lookup(193426),
        [Lookup(192574)] = Lookup(192968),
        [Lookup(193030)] = Lookup(193426),
        [Lookup(192566)] = Lookup(192968),
        [Lookup(192563)] = Lookup(193030),
        [Lookup(192550)] = Lookup(192735)
    };

    /// <summary>
    /// Word pairs that RankServings uses only as a last tie-break. When servings contain both words
    /// of a pair, each serving that holds the first word gets one bonus point.
    /// </summary>
    private static readonly (string First, string Second)[] PairedWords =
    {
        (Lookup(192729), Lookup(192720)),
        (Lookup(193055), Lookup(192729)),
        (Lookup(192735), Lookup(192714)),
        (Lookup(192706), Lookup(192763)),
        (Lookup(192754), Lookup(192745))
    };

    /// <summary>
    /// Multiplier from each canonical mass unit to the result mass. A unit found here makes
    /// ResolveMeasurement return DirectMass with no serving lookup. For example, 2 of the unit with
    /// factor 1000 gives 2000.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, decimal> MassFactors = new Dictionary<string, decimal>(StringComparer.Ordinal)
    {
        [Lookup(192737)] = 0.001m,
        [Lookup(192668)] = 1m,
        [Lookup(192666)] = 1000m,
        [Lookup(192927)] = 28.349523125m,
        [Lookup(192665)] = 453.59237m
    };

    /// <summary>
    /// Size of each canonical volume unit in terms of the unit whose factor is 1. Densities from
    /// ResolveDensity are mass per that base unit, and ScaleAliasWeight scales alias weights by the
    /// ratio of two of these factors.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, decimal> VolumeFactors = new Dictionary<string, decimal>(StringComparer.Ordinal)
    {
        [Lookup(192660)] = 1m,
        [Lookup(192659)] = 1000m,
        [Lookup(192657)] = 100m,
        [Lookup(192983)] = 4.92892159375m,
        [Lookup(192807)] = 14.78676478125m,
        [Lookup(192652)] = 20m,
        [Lookup(192644)] = 29.5735295625m,
        [Lookup(192811)] = 236.5882365m,
        [Lookup(192641)] = 473.176473m,
        [Lookup(192700)] = 946.352946m,
        [Lookup(192699)] = 3785.411784m
    };

    /// <summary>
    /// Two length units, one 2.54 times the other. They are used only to match alias units in
    /// FindAlias and to rescale alias weights in ScaleAliasWeight.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, decimal> LengthFactors = new Dictionary<string, decimal>(StringComparer.Ordinal)
    {
        [Lookup(192695)] = 1m,
        [Lookup(192690)] = 2.54m
    };

    /// <summary>
    /// Maps many spellings, already normalized with one substring removed, to a canonical unit name
    /// that NormalizeUnit returns. A canonical may head several groups. If a spelling appears
    /// twice, the later group wins because BuildSynonyms assigns with the indexer.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> UnitSynonyms = BuildSynonyms(
        (190252, new[] { 187153, 187145, 187198, 187175, 187385 }),
        (187271, new[] { 187271, 187326, 187306 }),
        (186964, new[] { 186964, 186961, 186949, 186945, 187005, 186998 }),
        (186992, new[] { 186992, 186991, 186984, 186977 }),
        (186903, new[] { 186903, 186898, 186897, 186893, 186887 }),
        (179904, new[] { 179904, 186942, 186941, 186937, 186933, 186929, 186925, 186919 }),
        (186739, new[] { 186739, 186734, 186645, 186686, 192088, 191964, 191952, 191943 }),
        (191995, new[] { 191995, 191993, 191988, 191984, 191981, 191975, 191902, 191918 }),
        (191913, new[] { 191913, 191908, 191578, 191569, 191559 }),
        (179910, new[] { 179910, 191610, 191606, 191603, 191596, 191593, 191587, 191518, 191514, 191507, 191500, 191490, 191489, 191547, 191543, 191536, 191531, 191520, 191704, 191694, 191685, 191738, 191731 }),
        (172383, new[] { 172383, 191721, 191714, 191646, 191640, 191639, 191635, 191631, 191624, 191618, 191677, 191669, 191660, 191657, 191651, 191320, 191310, 191304, 191300, 191297, 191348, 191336, 191262, 191251, 191236, 191288, 191278, 191269, 191449, 191443, 191437, 191430, 191427 }),
        (179910, new[] { 191484, 191472 }),
        (191465, new[] { 191465, 191458, 191385 }),
        (191373, new[] { 191373, 191369, 191362, 191360, 191412 }),
        (191019, new[] { 191038, 191025, 191019, 191014 }),
        (191177, new[] { 191010, 191187, 191177, 191229 }),
        (191126, new[] { 191215, 191205, 191126 }),
        (191116, new[] { 191116, 191110, 191105, 191164, 191160, 191156, 191149, 191142 }),
        (191136, new[] { 191136, 190813, 190804 }),
        (187161, new[] { 187161, 190803, 190794, 190793 }),
        (190789, new[] { 190789, 190847 }),
        (190838, new[] { 190838, 190833 }),
        (190825, new[] { 190825, 190819 }),
        (190746, new[] { 190746, 190742, 190739, 190734, 190730 }),
        (190727, new[] { 190727, 190781 }),
        (190768, new[] { 190768, 190760, 190753, 190939, 190926, 190914, 190971 }),
        (190879, new[] { 190960, 190951, 190879, 190866, 190894, 190538 }),
        (190530, new[] { 190530, 190587 }),
        (190577, new[] { 190577, 190573 }),
        (187238, new[] { 190567, 187238, 190562 }),
        (190490, new[] { 190490, 190485, 190477, 190470, 190466 }),
        (190527, new[] { 190527, 190521 }),
        (190512, new[] { 190512, 190506, 190501 }),
        (190496, new[] { 190496, 190682 }),
        (190654, new[] { 190677, 190668, 190660 }),
        (190712, new[] { 190712, 190706, 190696, 190623, 190606 }),
        (190654, new[] { 190654, 190648 }),
        (190643, new[] { 190643, 190637 }),
        (190628, new[] { 190628, 190624 }),
        (190301, new[] { 190301, 190295 }),
        (190286, new[] { 190286, 190283 }),
        (190277, new[] { 190277, 190334 }),
        (190329, new[] { 190329, 190323, 190315, 190308 }),
        (190239, new[] { 190239, 190233 }),
        (186964, new[] { 190224 }),
        (190223, new[] { 190223, 190217, 190208, 190267, 190261 }));

    /// <summary>
    /// Irregular plural-to-singular table that Singularize checks before it applies its trailing-s
    /// rule.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Singulars = BuildSynonyms(
        (193794, new[] { 194768 }),
        (193855, new[] { 194106 }),
        (193848, new[] { 194101 }),
        (194042, new[] { 194092, 194087, 193860, 193900 }),
        (194021, new[] { 194270 }),
        (193950, new[] { 194265, 193912 }),
        (193963, new[] { 194256 }),
        (193845, new[] { 194251 }),
        (194009, new[] { 194300 }),
        (193832, new[] { 194289 }),
        (193988, new[] { 194277 }),
        (194014, new[] { 194201 }),
        (194030, new[] { 194190 }),
        (193945, new[] { 194183, 193870 }),
        (193933, new[] { 194236 }),
        (193924, new[] { 194229 }),
        (193983, new[] { 194218 }),
        (193974, new[] { 194211 }),
        (193996, new[] { 193880 }),
        (194025, new[] { 193918 }),
        (193956, new[] { 193906, 193804, 193801 }),
        (194036, new[] { 193892 }),
        (193939, new[] { 193820 }),
        (193969, new[] { 193812 }));

    /// <inheritdoc />
    public MassResolutionResult Resolve(ParsedIngredientLine line, Ingredient2 ingredient, Food food, decimal? overrideMass = null)
    {
        ArgumentNullException.ThrowIfNull(line);
        ArgumentNullException.ThrowIfNull(ingredient);
        ArgumentNullException.ThrowIfNull(food);

        // A supplied override must be positive. Zero or a negative value throws instead of
        // producing an empty mass.
        if (overrideMass is { } mass && mass <= 0)
        {
            throw new ArgumentOutOfRangeException(Lookup(42412), Lookup(42400));
        }

        // A positive override skips all parsing and lookup and becomes both bounds, with the
        // ManualOverride method.
        if (overrideMass is { } overrideValue)
        {
            return Resolved(overrideValue, overrideValue, MassResolutionMethod.ManualOverride, Lookup(42192));
        }

        // With no measurements, the ingredient name alone may still describe one whole item, such
        // as a name ending in a count word.
        if (ingredient.Parts.Count == 0)
        {
            var impliedResult = ResolveImpliedSingleItem(ingredient, food);
            if (impliedResult is not null)
            {
                return impliedResult;
            }
        }

        // Reached only when the implied single item did not resolve. An empty measurement list has
        // nothing else to try.
        if (ingredient.Parts.Count == 0)
        {
            return Unresolved(Lookup(42237));
        }

        // Each role is handled separately below. A measurement whose role is none of these four is
        // never looked at.
        var primary = ingredient.Parts.Where(measurement => measurement.Role == MeasurementRole.Primary).ToArray();
        var perUnit = ingredient.Parts.Where(measurement => measurement.Role == MeasurementRole.PerUnit).ToArray();
        var additive = ingredient.Parts.Where(measurement => measurement.Role == MeasurementRole.Additive).ToArray();
        var equivalent = ingredient.Parts.Where(measurement => measurement.Role == MeasurementRole.Equivalent).ToArray();

        // Per-unit measurements describe the content of one unit, such as a package weight, and
        // they take priority over every other combination.
        if (perUnit.Length != 0)
        {
            // The anchor supplies the number of packages or containers. containerRelative means
            // the anchor has no number of its own and stands for a single container.
            var (anchor, containerRelative) = SelectPackageMeasurement(primary, perUnit);
            // Per-unit parts that convert directly to mass are the trusted package weights. Every
            // per-unit part is resolved here, including the anchor.
            var directPerUnit = perUnit
                .Select(measurement => (Measurement: measurement, Result: ResolveMeasurement(measurement, ingredient, food)))
                .Where(pair => pair.Result.IsResolved && pair.Result.Method == MassResolutionMethod.DirectMass)
                .ToArray();
            // Non-direct per-unit results, excluding the anchor, are used below to refuse the
            // package shortcut for container-relative anchors that carry other unit information.
            var otherPerUnit = perUnit
                .Where(measurement => !ReferenceEquals(measurement, anchor))
                .Select(measurement => ResolveMeasurement(measurement, ingredient, food))
                .Where(result => result.IsResolved && result.Method != MassResolutionMethod.DirectMass)
                .ToArray();
            // The package shortcut needs an anchor, at least one direct package weight, and no
            // additive parts, because additions are summed only on the later paths.
            if (anchor is not null && directPerUnit.Length != 0 && additive.Length == 0)
            {
                if (!containerRelative || otherPerUnit.Length == 0)
                {
                    // All direct package weights must agree with the first one, within 10% or
                    // within 12% across unit systems. Otherwise this shortcut is skipped and the
                    // general per-unit rules below apply.
                    if (!directPerUnit.Skip(1).Any(pair => MassesConflict(directPerUnit[0].Measurement, directPerUnit[0].Result, pair.Measurement, pair.Result)))
                    {
                        // A container-relative anchor with no usable count stands for exactly one
                        // container.
                        var hasCount = TryQuantity(anchor.Quantity, out var countLower, out var countUpper);
                        if (!hasCount & containerRelative)
                        {
                            countLower = 1;
                            countUpper = 1;
                            hasCount = true;
                        }

                        if (hasCount)
                        {
                            var package = directPerUnit[0].Result;
                            var countText = containerRelative ? Lookup(52012) : QuantityText(anchor.Quantity);
                            var packageNotes = package.Ingredients.ToList();
                            if (containerRelative) packageNotes.Add(Lookup(51916));
                            if (directPerUnit.Skip(1).Any(pair => MassesDifferSlightly(directPerUnit[0].Measurement, directPerUnit[0].Result, pair.Measurement, pair.Result)))
                                packageNotes.Add(Lookup(51546));
                            packageNotes.Add(Lookup(51465));
                            // Multiplies the first package weight by the anchor count, bound by
                            // bound. For example, a count of 2–3 with a package weight of 400–400
                            // gives 800–1200.
                            return Resolved(package.MinQuantity!.Value * countLower, package.MaxQuantity!.Value * countUpper, MassResolutionMethod.PerUnit,
                                countText + Lookup(51699) + package.Notes, packageNotes.Distinct().ToArray());
                        }
                    }
                }
            }

            // The general per-unit rule handles only one primary with one per-unit part and no
            // additions. Any other mix goes to review.
            if (perUnit.Length != 1 || primary.Length != 1 || additive.Length != 0)
            {
                return NeedsReview(Lookup(56254));
            }

            // Some unitless per-unit counts paired with a described primary are rewritten as a
            // plain count measurement, and that count is resolved instead.
            var countMeasurement = AsCountMeasurement(primary[0], perUnit[0]);
            if (countMeasurement is not null)
            {
                var countResult = ResolveMeasurement(countMeasurement, ingredient, food);
                if (!countResult.IsResolved)
                {
                    return countResult;
                }

                return Resolved(countResult.MinQuantity!.Value, countResult.MaxQuantity!.Value, countResult.Method, countResult.Notes,
                    countResult.Ingredients.Concat(new[] { Lookup(55873) }).ToArray());
            }

            // Resolves the size of one unit and then multiplies it by the primary quantity below.
            // If this does not resolve, its own status and reason are returned unchanged.
            var unitResult = ResolveMeasurement(perUnit[0], ingredient, food);
            if (!unitResult.IsResolved)
            {
                return unitResult;
            }

            var isContainer = false;
            var isPackage = false;
            // A primary with no number is allowed only when it is a package or container with an
            // unresolved quantity, and it then counts as one.
            if (!TryQuantity(primary[0].Quantity, out var quantityLower, out var quantityUpper))
            {
                if (primary[0].Ingredient?.Unit is not (UnitKind.Package or UnitKind.Container) || primary[0].Quantity.Kind != QuantityKind.Unresolved)
                {
                    return Unresolved(Lookup(55865));
                }

                quantityLower = 1;
                quantityUpper = 1;
                isContainer = primary[0].Ingredient!.Unit == UnitKind.Container;
                isPackage = !isContainer;
            }

            var unitText = isContainer ? Lookup(52012) : isPackage ? Lookup(55667) : QuantityText(primary[0].Quantity);
            var unitNotes = unitResult.Ingredients.ToList();
            if (isContainer)
                unitNotes.Add(Lookup(51916));
            else if (isPackage)
                unitNotes.Add(Lookup(55609));
            // Per-unit result times the primary quantity. For example, 3 units of 150–150 give
            // 450–450, and the source text is prefixed with the count text.
            return Resolved(unitResult.MinQuantity!.Value * quantityLower, unitResult.MaxQuantity!.Value * quantityUpper, MassResolutionMethod.PerUnit,
                unitText + Lookup(51699) + unitResult.Notes, unitNotes);
        }

        // Several primary measurements are alternative statements of the same amount, so they are
        // checked for agreement instead of being added together.
        if (primary.Length > 1)
        {
            var resolvedPrimary = primary
                .Select(measurement => (Measurement: measurement, Result: ResolveMeasurement(measurement, ingredient, food)))
                .Where(pair => pair.Result.IsResolved)
                .ToArray();
            var resolved = resolvedPrimary.Select(pair => pair.Result).ToArray();
            var direct = resolved.Where(result => result.Method == MassResolutionMethod.DirectMass).ToArray();
            if (direct.Length == 0)
            {
                // Without a direct mass, every primary must resolve, and each midpoint must stay
                // within 10% of the first one. For example, midpoints of 100 and 108 agree, while
                // 100 and 115 go to review.
                if (resolved.Length != primary.Length || resolved.Skip(1).Any(result => Differs(resolved[0], result, DirectAuthorityTolerance)))
                {
                    return NeedsReview(Lookup(55715));
                }

                var first = resolved[0];
                // Agreeing non-direct results are merged into the widest range. For example,
                // 100–100 and 108–108 give 100–108, with the first result's method and source.
                return Resolved(resolved.Min(result => result.MinQuantity!.Value), resolved.Max(result => result.MaxQuantity!.Value), first.Method, first.Notes,
                    first.Ingredients.Concat(new[] { Lookup(55403) }).Distinct().ToArray());
            }

            // Direct masses win over other primaries. Only direct pairs are checked against each
            // other, with the unit-system-aware tolerance.
            var directPairs = resolvedPrimary.Where(pair => pair.Result.Method == MassResolutionMethod.DirectMass).ToArray();
            if (directPairs.Skip(1).Any(pair => MassesConflict(directPairs[0].Measurement, directPairs[0].Result, pair.Measurement, pair.Result)))
            {
                return NeedsReview(Lookup(55501));
            }

            // The first direct primary, in part order, supplies the mass. A slight mismatch
            // between direct primaries only adds a note.
            var chosen = direct[0];
            var chosenNotes = chosen.Ingredients.ToList();
            if (directPairs.Skip(1).Any(pair => MassesDifferSlightly(directPairs[0].Measurement, directPairs[0].Result, pair.Measurement, pair.Result)))
            {
                chosenNotes.Add(Lookup(51546));
            }

            chosenNotes.Add(Lookup(55476));
            return Resolved(chosen.MinQuantity!.Value, chosen.MaxQuantity!.Value, chosen.Method, chosen.Notes, chosenNotes.Distinct().ToArray());
        }

        // The single-primary and equivalents path. best is null when there are no primaries.
        var best = primary.Length == 1 ? ResolveMeasurement(primary[0], ingredient, food) : null;
        var equivalentResults = equivalent
            .Select(measurement => (Measurement: measurement, Result: ResolveMeasurement(measurement, ingredient, food)))
            .Where(pair => pair.Result.IsResolved)
            .ToArray();
        // Once the primary resolved, culinary-default equivalents are dropped, so they can neither
        // replace it nor flag a difference from it.
        if (best?.IsResolved ?? false)
        {
            equivalentResults = equivalentResults.Where(pair => pair.Result.Method != MassResolutionMethod.CulinaryDefault).ToArray();
        }

        var alternatives = equivalentResults.Select(pair => pair.Result).ToArray();
        var directEquivalents = equivalentResults.Where(pair => pair.Result.Method == MassResolutionMethod.DirectMass).ToArray();
        var directAlternatives = alternatives.Where(result => result.Method == MassResolutionMethod.DirectMass).ToArray();
        // Two direct equivalents that disagree beyond tolerance are contradictory, so the whole
        // ingredient goes to review.
        if (directEquivalents.Length != 0 && directEquivalents.Skip(1).Any(pair => MassesConflict(directEquivalents[0].Measurement, directEquivalents[0].Result, pair.Measurement, pair.Result)))
        {
            return NeedsReview(Lookup(55048));
        }

        // No usable primary, so an equivalent stands in. If there are no equivalents either, the
        // primary's own failure, or a generic reason, is returned.
        if (best is null || !best.IsResolved)
        {
            if (alternatives.Length == 0)
            {
                return best ?? Unresolved(Lookup(60287));
            }

            // Among the equivalents, the first direct one is preferred, and otherwise the first
            // resolved one in part order.
            best = directAlternatives.Length != 0 ? directAlternatives[0] : alternatives[0];
            if (directEquivalents.Skip(1).Any(pair => MassesDifferSlightly(directEquivalents[0].Measurement, directEquivalents[0].Result, pair.Measurement, pair.Result)))
            {
                best = Resolved(best.MinQuantity!.Value, best.MaxQuantity!.Value, best.Method, best.Notes, best.Ingredients.Append(Lookup(51546)).Distinct().ToArray());
            }
        }
        else if (best.Method == MassResolutionMethod.DirectMass)
        {
            // A direct primary is checked against direct equivalents with the unit-system-aware
            // tolerance. A conflict goes to review, and a 10–12% cross-system gap only adds a
            // note.
            if (directEquivalents.Any(pair => MassesConflict(primary[0], best, pair.Measurement, pair.Result)))
            {
                return NeedsReview(Lookup(55048));
            }

            if (directEquivalents.Any(pair => MassesDifferSlightly(primary[0], best, pair.Measurement, pair.Result)))
            {
                best = Resolved(best.MinQuantity!.Value, best.MaxQuantity!.Value, best.Method, best.Notes, best.Ingredients.Append(Lookup(51546)).Distinct().ToArray());
            }

            // Non-direct equivalents never override a direct primary. A gap beyond 10% only adds a
            // note.
            if (alternatives.Any(result => result.Method != MassResolutionMethod.DirectMass && Differs(best, result, DirectAuthorityTolerance)))
            {
                best = Resolved(best.MinQuantity!.Value, best.MaxQuantity!.Value, best.Method, best.Notes, best.Ingredients.Concat(new[] { Lookup(60181) }).Distinct().ToArray());
            }
        }
        else if (best.Method != MassResolutionMethod.DirectMass && directAlternatives.Length != 0)
        {
            // A direct-mass equivalent replaces a non-direct primary entirely, and a note records
            // a gap beyond 10% between them.
            var directAlternative = directAlternatives[0];
            var directNotes = directAlternative.Ingredients.ToList();
            if (Differs(best, directAlternative, DirectAuthorityTolerance))
            {
                directNotes.Add(Lookup(60057));
            }

            best = Resolved(directAlternative.MinQuantity!.Value, directAlternative.MaxQuantity!.Value, directAlternative.Method, directAlternative.Notes, directNotes.Distinct().ToArray());
        }
        else if (alternatives.Length != 0 && best.Method is MassResolutionMethod.CulinaryDefault or MassResolutionMethod.CountPortion)
        {
            // A primary that is only a culinary default or a count portion gives way to the first
            // remaining equivalent. At this point none of the equivalents is direct.
            best = alternatives[0];
        }
        else if (alternatives.Any(result => Differs(best, result, DirectAuthorityTolerance)))
        {
            // Otherwise the primary is kept, and a note flags an equivalent whose midpoint is more
            // than 10% away.
            best = Resolved(best.MinQuantity!.Value, best.MaxQuantity!.Value, best.Method, best.Notes, best.Ingredients.Concat(new[] { Lookup(59751) }).Distinct().ToArray());
        }

        // Additive parts are summed onto the chosen mass bound by bound. For example, 200–250 plus
        // 15–15 gives 215–265, and the method stays best's. Any addition that does not resolve is
        // returned as the whole result.
        foreach (var measurement in additive)
        {
            var addition = ResolveMeasurement(measurement, ingredient, food);
            if (!addition.IsResolved)
            {
                return addition;
            }

            best = Resolved(best.MinQuantity!.Value + addition.MinQuantity!.Value, best.MaxQuantity!.Value + addition.MaxQuantity!.Value, best.Method,
                best.Notes + Lookup(59821) + addition.Notes, best.Ingredients.Concat(addition.Ingredients).Distinct().ToArray());
        }

        return best;
    }

    /// <summary>
    /// Returns null unless the last name word, once singularized, is a count unit and either the
    /// modifier text or the name matches a pattern. Two particular last words require the name
    /// pattern itself. The synthetic measurement has an exact quantity of 1 and no unit span, so
    /// ResolveMeasurement sends it to ResolveFromServings with no unit. A null return makes Resolve
    /// fall through to its no-measurements reason.
    /// </summary>
    private static MassResolutionResult? ResolveImpliedSingleItem(Ingredient2 ingredient, Food food)
    {
        var nameWords = NormalizeText(ingredient.Name).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (nameWords.Length == 0)
        {
            return null;
        }

        var lastWord = nameWords[^1];
        if (!CountUnits.Contains(Singularize(lastWord)))
        {
            return null;
        }

        var modifiersMatch = Regex.IsMatch(NormalizeText(string.Join(' ', ingredient.Tertiary.Concat(ingredient.Primary).Select(span => span.Text))), Lookup(65256), RegexOptions.CultureInvariant);
        var nameMatches = Regex.IsMatch(NormalizeText(ingredient.Name), Lookup(64841), RegexOptions.CultureInvariant);
        if ((lastWord == Lookup(64816) || lastWord == Lookup(64809)) && !nameMatches)
        {
            return null;
        }

        if (!modifiersMatch && !nameMatches)
        {
            return null;
        }

        // The synthetic item is a Primary with quantity 1. Its role matters because
        // ResolveFromServings can mark named-item servings only for Primary or Equivalent roles.
        var result = ResolveMeasurement(
            new MeasuredItem(MeasurementRole.Primary, new QuantityValue(Lookup(64991), QuantityKind.Exact, 1m, null, null), null,
                Array.Empty<IngredientSpan>(), Array.Empty<IngredientSpan>(), -1, 1f),
            ingredient, food);
        if (!result.IsResolved)
        {
            return null;
        }

        return Resolved(result.MinQuantity!.Value, result.MaxQuantity!.Value, result.Method, result.Notes, result.Ingredients.Concat(new[] { Lookup(64989) }).ToArray());
    }

    /// <summary>
    /// Picks the measurement whose quantity counts packages, trying the rules in order. First,
    /// exactly one quantified primary container, with every other primary being an unquantified
    /// span of the same normalized unit. Next, a sole container primary, or, if that primary has no
    /// number, one matching quantified per-unit container. If neither is found, the sole primary is
    /// marked container-relative. With no primaries, the anchor is the only quantified per-unit
    /// container. Otherwise the result is null.
    /// </summary>
    private static (MeasuredItem? Measurement, bool ContainerRelative) SelectPackageMeasurement(IReadOnlyList<MeasuredItem> primary, IReadOnlyList<MeasuredItem> perUnit)
    {
        // A quantity counts only if TryQuantity accepts it, which means a non-negative amount or
        // an ordered range.
        var containers = primary.Where(measurement => measurement.Ingredient?.Unit == UnitKind.Container && TryQuantity(measurement.Quantity, out _, out _)).ToArray();
        if (containers.Length == 1)
        {
            var span = containers[0].Ingredient!;
            var containerUnit = NormalizeUnit(span.Text) ?? NormalizeText(span.Text);
            if (primary.All(measurement => ReferenceEquals(measurement, containers[0]) ||
                    measurement.Ingredient is not null && measurement.Quantity.Kind == QuantityKind.Unresolved &&
                    (NormalizeUnit(measurement.Ingredient.Text) ?? NormalizeText(measurement.Ingredient.Text)) == containerUnit))
            {
                return (containers[0], false);
            }
        }

        // The container unit is compared after NormalizeUnit, falling back to NormalizeText, so
        // different spellings of one container still match.
        if (primary.Count == 1 && primary[0].Ingredient?.Unit == UnitKind.Container)
        {
            if (primary[0].Quantity.Kind != QuantityKind.Unresolved)
            {
                return (primary[0], false);
            }

            var span = primary[0].Ingredient!;
            var containerUnit = NormalizeUnit(span.Text) ?? NormalizeText(span.Text);
            var matches = perUnit.Where(measurement => measurement.Ingredient?.Unit == UnitKind.Container && TryQuantity(measurement.Quantity, out _, out _) &&
                (NormalizeUnit(measurement.Ingredient!.Text) ?? NormalizeText(measurement.Ingredient.Text)) == containerUnit).ToArray();
            if (matches.Length == 1)
            {
                return (matches[0], false);
            }

            // No per-unit container matched, so the unquantified primary container itself becomes
            // the anchor, flagged as relative, and Resolve then counts it as one.
            return (primary[0], true);
        }

        if (primary.Count == 0)
        {
            var perUnitContainers = perUnit.Where(measurement => measurement.Ingredient?.Unit == UnitKind.Container && TryQuantity(measurement.Quantity, out _, out _)).ToArray();
            if (perUnitContainers.Length == 1)
            {
                return (perUnitContainers[0], false);
            }
        }

        return (null, false);
    }

    /// <summary>
    /// Needs a primary with no number whose unit normalizes to one particular unit and that carries
    /// exactly one descriptor, paired with a bare per-unit number that has no unit span. The
    /// descriptor must map to one of two unit names, and otherwise the result is null. The returned
    /// item is a copy of the per-unit part, keeping its quantity, recast as a Primary count with
    /// that unit name and no descriptors. The with expressions leave both inputs unchanged.
    /// </summary>
    private static MeasuredItem? AsCountMeasurement(MeasuredItem primary, MeasuredItem perUnit)
    {
        if (primary.Quantity.Kind != QuantityKind.Unresolved || primary.Ingredient is null || NormalizeUnit(primary.Ingredient.Text) != Lookup(64896) ||
            primary.Secondary.Count != 1 || perUnit.Ingredient is not null || !TryQuantity(perUnit.Quantity, out _, out _))
        {
            return null;
        }

        var descriptor = NormalizeText(primary.Secondary[0].Text);
        var unitName = descriptor == Lookup(64948) || descriptor == Lookup(64947)
            ? Lookup(5740)
            : descriptor == Lookup(64718) || descriptor == Lookup(2273) || descriptor == Lookup(5721) || descriptor == Lookup(5752)
                ? Lookup(5641)
                : descriptor;
        if (unitName != Lookup(5740) && unitName != Lookup(5641))
        {
            return null;
        }

        return perUnit with
        {
            Role = MeasurementRole.Primary,
            Ingredient = primary.Ingredient with { Text = unitName, Unit = UnitKind.Count },
            Secondary = Array.Empty<IngredientSpan>()
        };
    }

    /// <summary>
    /// Converts one measurement by the kind of its unit. A mass unit is multiplied out directly. A
    /// volume unit tries the servings first, then a density. One unit is counted in twelves.
    /// Anything else is matched against servings by item unit name. A missing number fails unless
    /// the unit text is one of two words that imply one.
    /// </summary>
    private static MassResolutionResult ResolveMeasurement(MeasuredItem measurement, Ingredient2 ingredient, Food food)
    {
        var hasQuantity = TryQuantity(measurement.Quantity, out var lower, out var upper);
        // An implied one applies only when the quantity is unresolved rather than invalid and a
        // unit span exists. For example, a quantity of -1 is simply unresolved here.
        var impliedOne = !hasQuantity && measurement.Quantity.Kind == QuantityKind.Unresolved && measurement.Ingredient is not null;
        if (impliedOne)
        {
            var spanText = NormalizeText(measurement.Ingredient!.Text);
            impliedOne = spanText == Lookup(5858) || spanText == Lookup(10963);
        }

        if (impliedOne)
        {
            lower = 1;
            upper = 1;
        }
        else if (!hasQuantity)
        {
            return Unresolved(Lookup(10956));
        }

        // An implied one and an approximate quantity each carry a note that follows the result
        // through every branch.
        string[] quantityNotes = impliedOne
            ? new[] { Lookup(10704) }
            : measurement.Quantity.Kind == QuantityKind.Approximate ? new[] { Lookup(10978) } : Array.Empty<string>();
        // With no unit span at all, servings are searched with no unit and loose matching, as with
        // a bare count.
        if (measurement.Ingredient is null)
        {
            return ResolveFromServings(lower, upper, null, measurement, ingredient, food, true, quantityNotes);
        }

        var normalizedUnit = NormalizeUnit(measurement.Ingredient.Text);
        // Direct conversion. For example, a 2–3 quantity with factor 1000 gives 2000–3000, and the
        // source text records the factor and the canonical unit.
        if (normalizedUnit is not null && MassFactors.TryGetValue(normalizedUnit, out var massFactor))
        {
            return Resolved(lower * massFactor, upper * massFactor, MassResolutionMethod.DirectMass,
                $"{QuantityText(measurement.Quantity)}{Lookup(10662)}{measurement.Ingredient.Text}{Lookup(19156)}{massFactor.ToString(CultureInfo.InvariantCulture)}{Lookup(17992)}{normalizedUnit}",
                quantityNotes);
        }

        // Volume servings are tried first because they already encode mass for that volume. A
        // NeedsReview from the servings is returned rather than hidden by the density fallback.
        if (normalizedUnit is not null && VolumeFactors.TryGetValue(normalizedUnit, out var volumeFactor))
        {
            var servingResult = ResolveFromServings(lower, upper, normalizedUnit, measurement, ingredient, food, false, quantityNotes);
            if (servingResult.IsResolved)
            {
                return servingResult;
            }

            if (servingResult.Status == MassResolutionStatus.NeedsReview)
            {
                return servingResult;
            }

            // The density path runs only when no volume serving could be used. A density that is
            // unresolved or needs review is returned as the result.
            var density = ResolveDensity(food, measurement, ingredient);
            if (density.Status != MassResolutionStatus.Resolved)
            {
                return density;
            }

            // Mass equals quantity times unit volume times density. For example, 0.5 of the unit
            // with factor 1000 at a density of 1.03 gives 515.
            return Resolved(lower * volumeFactor * density.MinQuantity!.Value, upper * volumeFactor * density.MaxQuantity!.Value, MassResolutionMethod.DerivedDensity,
                density.Notes + Lookup(17988) + measurement.Ingredient.Text, quantityNotes.Concat(density.Ingredients).ToArray());
        }

        // This unit stands for twelve items. The quantity is multiplied by 12, so 2 becomes 24,
        // and matched loosely against servings of another fixed unit.
        if (normalizedUnit == Lookup(17975))
        {
            return ResolveFromServings(lower * 12m, upper * 12m, Lookup(23759), measurement, ingredient, food, true, quantityNotes);
        }

        // Package and container units match servings loosely, while other item units must match
        // exactly or through the size and alias rules in IsUsable.
        var looseUnitMatch = measurement.Ingredient.Unit is UnitKind.Package or UnitKind.Container;
        return ResolveFromServings(lower, upper, ItemUnitName(measurement), measurement, ingredient, food, looseUnitMatch, quantityNotes);
    }

    /// <summary>
    /// Chooses a per-unit mass from the food's servings by scoring each one, filtering the usable
    /// ones, and re-ranking them with RankServings. The best mass is then multiplied into the
    /// quantity bounds. Size keywords and aliases shape both scoring and filtering. When no serving
    /// is usable, a matching alias weight becomes a culinary default. Ties whose masses spread
    /// beyond 10% become a range, an alias default, or a review.
    /// </summary>
    private static MassResolutionResult ResolveFromServings(
        decimal lower,
        decimal upper,
        string? unit,
        MeasuredItem measurement,
        Ingredient2 ingredient,
        Food food,
        bool looseUnitMatch,
        IReadOnlyList<string> notes)
    {
        // keywords holds only recognized size words, so an empty set switches the scoring and
        // filtering below into their no-keyword rules.
        var keywords = BuildKeywords(measurement, ingredient);
        var hasKeywords = keywords.Count > 0;
        var nameWords = NormalizeText(ingredient.Name).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // True only when the keyword set is exactly one particular word and the name lacks two
        // other words. It lets IsNamedItemServing accept patterned serving descriptions.
        var plainName = keywords.SetEquals(new[] { Lookup(23394) }) && !nameWords.Any(word => word == Lookup(42491) || word == Lookup(41166));
        // Alias lookups happen once, before scoring. keywordAlias and describedAlias exist only
        // when there are keywords, and they feed the named-item and described-match parts of
        // Score.
        var alias = FindMatchingAlias(ingredient, food, unit, keywords);
        var keywordAlias = hasKeywords ? alias : null;
        var describedAlias = hasKeywords ? FindMatchingDescribedAlias(ingredient, food, unit, keywords) : null;
        // Servings with a zero amount or value are dropped first, so every candidate mass is
        // positive. With keywords, an excluded serving survives only if its description matches a
        // keyword.
        var candidates = GetServings(food)
            .Where(serving => serving.Amount > 0 && serving.Value > 0)
            .Where(serving => !hasKeywords || !IsExcludedServing(serving) || KeywordMatchScore(serving, keywords) > 0)
            .Select(Score)
            .Where(IsUsable)
            .ToArray();
        // An alias weight is scaled to the requested unit before use. For example, a weight of 120
        // for a unit with factor 236.5882365, asked for at factor 14.78676478125, becomes 7.5.
        if (candidates.Length == 0)
        {
            if (alias?.Weight is { } aliasWeight)
            {
                aliasWeight = ScaleAliasWeight(alias, unit, aliasWeight);
                return Resolved(lower * aliasWeight, upper * aliasWeight, MassResolutionMethod.CulinaryDefault,
                    $"{Lookup(23349)}{unit ?? alias.Locale}{Lookup(24680)}{aliasWeight}{Lookup(24595)}",
                    notes.Concat(new[] { Lookup(100082) }).ToArray());
            }

            return Unresolved(unit == null ? Lookup(99615) : Lookup(99670) + unit + Lookup(99688));
        }

        // RankServings ranks are multiplied by 10 before they are added, so the +1 tie-break for
        // the exact mass below never outweighs a real rank step. A context conflict costs
        // -100×100×10 = -100000, which still loses to an exact unit match worth 1000000.
        var ranks = RankServings(candidates.Select(candidate => candidate.Source).ToArray(), measurement, ingredient, food);
        candidates = candidates.Select((candidate, index) => candidate with { Rank = candidate.Rank + ranks[index] * 10 }).ToArray();
        // Marked candidates are named-item servings. One keyword picks the heaviest of several
        // marked masses and another picks the lightest, and that mass gets a +1 nudge.
        var markedMasses = candidates.Where(candidate => candidate.IsMarked).Select(candidate => candidate.Mass).ToArray();
        decimal? exactMass = keywords.Contains(Lookup(99626)) && markedMasses.Length > 1
            ? markedMasses.Max()
            : keywords.Contains(Lookup(99620)) && markedMasses.Length > 1 ? markedMasses.Min() : null;
        if (exactMass.HasValue)
        {
            candidates = candidates.Select(candidate => candidate with { Rank = candidate.Rank + (candidate.IsMarked && candidate.Mass == exactMass ? 1 : 0) }).ToArray();
        }

        // The ordering is rank descending, then mass ascending, so among equal ranks top[0] is the
        // lightest serving.
        candidates = candidates.OrderByDescending(candidate => candidate.Rank).ThenBy(candidate => candidate.Mass).ToArray();
        var bestRank = candidates[0].Rank;
        var top = candidates.Where(candidate => candidate.Rank == bestRank).ToArray();
        var descriptorWords = NormalizeWords(string.Join(' ', measurement.Secondary.Select(span => span.Text)));
        var wantsLarger = descriptorWords.Contains(Lookup(99491));
        var wantsSmaller = descriptorWords.Contains(Lookup(99097));
        // A larger or smaller descriptor narrows the tied servings to the heaviest or the lightest
        // mass, but only when exactly one of the two words is present.
        if (top.Length > 1 && wantsLarger != wantsSmaller)
        {
            var targetMass = wantsLarger ? top.Max(candidate => candidate.Mass) : top.Min(candidate => candidate.Mass);
            top = top.Where(candidate => candidate.Mass == targetMass).ToArray();
        }

        if (top.Length > 1)
        {
            // Masses 50 and 60 spread 10/60 ≈ 0.167, which is too wide to pick one. Masses 50 and
            // 54 spread ≈ 0.074, so top[0] with 50 is used.
            if (Spread(top.Select(candidate => candidate.Mass)) > DirectAuthorityTolerance)
            {
                if (keywords.Count > 1)
                {
                    // With more than one size keyword, the tie becomes an honest range: lower
                    // times the smallest mass up to upper times the largest.
                    return Resolved(lower * top.Min(candidate => candidate.Mass), upper * top.Max(candidate => candidate.Mass), MassResolutionMethod.CountPortion,
                        Lookup(99090) + string.Join(Lookup(99135), top.Select(candidate => DescribeServing(candidate.Source))), notes);
                }

                var fallbackAlias = FindMatchingAlias(ingredient, food, unit, keywords);
                if (fallbackAlias?.Weight is { } fallbackWeight)
                {
                    fallbackWeight = ScaleAliasWeight(fallbackAlias, unit, fallbackWeight);
                    return Resolved(lower * fallbackWeight, upper * fallbackWeight, MassResolutionMethod.CulinaryDefault,
                        $"{Lookup(23349)}{unit ?? fallbackAlias.Locale}{Lookup(24680)}{fallbackWeight}{Lookup(24595)}",
                        notes.Concat(new[] { Lookup(120138) }).ToArray());
                }

                return NeedsReview(DescribeAmbiguity(top.Select(candidate => candidate.Source)));
            }
        }

        // A single best candidate, or ties within tolerance, resolve to the first and lightest
        // mass. A named-item choice adds a note.
        var chosen = top[0];
        if (chosen.IsMarked)
        {
            notes = notes.Concat(new[] { Lookup(119942) }).ToArray();
        }

        // Serving-based results for volume units are labelled DerivedDensity, and all others
        // CountPortion.
        var method = unit != null && VolumeFactors.ContainsKey(unit) ? MassResolutionMethod.DerivedDensity : MassResolutionMethod.CountPortion;
        return Resolved(lower * chosen.Mass, upper * chosen.Mass, method, DescribeServing(chosen.Source), notes);

        // Builds a candidate's rank from weighted parts. An exact unit match is worth 1000000 and
        // a described-alias match 500000. The keyword score is multiplied by 1000, giving 100000,
        // 10000 or 1000. The name score is up to 400 and the size score up to 100. Mass per unit
        // is value divided by parsed amount. For example, a value of 240 over amount 2 gives 120.
        ScoredCandidate Score(FoodNutrient serving)
        {
            var (servingUnit, servingAmount) = ParseServing(serving);
            var keywordScore = KeywordMatchScore(serving, keywords);
            var describedMatch = describedAlias is not null && NormalizeWords(describedAlias.Source).IsSubsetOf(NormalizeWords(serving.Unit ?? string.Empty, true));
            var namedItem = hasKeywords && measurement.Role is MeasurementRole.Primary or MeasurementRole.Equivalent &&
                            keywordScore == 0 && keywordAlias is null && IsNamedItemServing(serving, ingredient, plainName);
            var nameScore = unit == null | looseUnitMatch ? NameMatchScore(serving, ingredient, food, hasKeywords) : 0;
            var sizeScore = SizeDescriptorScore(serving, unit, measurement, ingredient, hasKeywords);
            // IsFallback means the serving matched by keyword, name, named item or described
            // alias. IsMarked means a named item only, and those ranks drive the exact-mass choice
            // above.
            return new ScoredCandidate(serving, serving.Value / servingAmount, servingUnit,
                keywordScore * 1000 + nameScore + sizeScore + (describedMatch ? 500000 : 0) + (unit != null && servingUnit == unit ? 1000000 : 0),
                (keywordScore > 0 || nameScore > 0) | namedItem | describedMatch, namedItem);
        }

        // Runs before RankServings ranks are added, so Rank here reflects only the Score parts.
        bool IsUsable(ScoredCandidate candidate)
        {
            if (unit == null)
            {
                if (!hasKeywords)
                {
                    return IsStandaloneCountUnit(candidate.UnitName) && !IsExcludedServing(candidate.Source) || candidate.IsFallback;
                }

                return candidate.IsFallback &&
                       (candidate.UnitName == null ||
                        !MassFactors.ContainsKey(candidate.UnitName) && !VolumeFactors.ContainsKey(candidate.UnitName) ||
                        MatchesKeywordPrefix(candidate.Source, keywords));
            }

            // Size variants of a unit count only when no keyword-matching alias exists, so an
            // alias weight is not pushed aside by a size serving.
            var matches = UnitsMatch(candidate.UnitName, unit, looseUnitMatch) || alias is null && IsSizeVariant(candidate.UnitName, unit);
            if (!matches)
            {
                matches = (unit == Lookup(42393) || unit == Lookup(42380)) && candidate.IsFallback &&
                          (candidate.UnitName == null ||
                           !MassFactors.ContainsKey(candidate.UnitName) && !VolumeFactors.ContainsKey(candidate.UnitName) ||
                           MatchesKeywordPrefix(candidate.Source, keywords));
            }

            if (!matches)
            {
                // For two units, a serving of any unit passes once its Score rank reaches 250, for
                // example from a described-alias name score or any keyword hit.
                matches = (unit == Lookup(42377) || unit == Lookup(42371)) && candidate.Rank >= 250;
            }

            return matches;
        }
    }

    /// <summary>
    /// Prefers a positive food-level Quantity, used directly as the density. Otherwise it derives
    /// mass per base volume unit from each volume serving. For example, a value of 240 for amount 1
    /// of factor 236.5882365 gives about 1.014. Only the best-ranked servings are kept. If their
    /// densities spread beyond 10%, the serving with the largest volume wins, or the result goes to
    /// review when any volume is unknown. Otherwise the median is used.
    /// </summary>
    private static MassResolutionResult ResolveDensity(Food food, MeasuredItem measurement, Ingredient2 ingredient)
    {
        if (food.Quantity is > 0m)
        {
            return Resolved(food.Quantity.Value, food.Quantity.Value, MassResolutionMethod.DerivedDensity, Lookup(125563));
        }

        var densities = GetServings(food)
            .Where(serving => serving.Amount > 0 && serving.Value > 0)
            .Select(serving => (Serving: serving, Parsed: ParseServing(serving)))
            .Where(entry => entry.Parsed.Unit != null && VolumeFactors.ContainsKey(entry.Parsed.Unit))
            .Select(entry => (Serving: entry.Serving, Density: entry.Serving.Value / (entry.Parsed.Amount * VolumeFactors[entry.Parsed.Unit!])))
            .Where(entry => entry.Density > 0)
            .ToArray();
        if (densities.Length == 0)
        {
            return Unresolved(Lookup(125638));
        }

        // Ranks use the same context and name scoring as the serving search, so a density follows
        // the same qualifiers as the mass lookup.
        var ranks = RankServings(densities.Select(entry => entry.Serving).ToArray(), measurement, ingredient, food);
        var bestRank = ranks.Max();
        densities = densities.Where((entry, index) => ranks[index] == bestRank).OrderBy(entry => entry.Density).ToArray();
        if (Spread(densities.Select(entry => entry.Density)) > DirectAuthorityTolerance)
        {
            var volumes = densities.Select(entry => ServingVolume(entry.Serving)).ToArray();
            if (volumes.All(volume => volume.HasValue))
            {
                // The serving with the most volume decides among disagreeing densities. For
                // example, 0.9 and 1.1 spread 0.2/1.1 ≈ 0.18, so neither is used as a median.
                var largest = densities[Enumerable.Range(0, densities.Length).MaxBy(index => volumes[index]!.Value)];
                return Resolved(largest.Density, largest.Density, MassResolutionMethod.DerivedDensity, Lookup(125577) + DescribeServing(largest.Serving), new[] { Lookup(125619) });
            }

            return NeedsReview(DescribeAmbiguity(densities.Select(entry => entry.Serving)));
        }

        // Densities are sorted ascending, so index Length/2 is the middle entry, or the upper
        // middle for an even count. For example, 0.95, 1.0 and 1.02 give 1.0.
        var median = densities[densities.Length / 2];
        return Resolved(median.Density, median.Density, MassResolutionMethod.DerivedDensity, Lookup(125577) + DescribeServing(median.Serving));
    }

    /// <summary>
    /// Falls back to one synthetic entry per NutrientTotals pair, with an amount of 1 and the
    /// pair's key and value, when there are no detailed entries.
    /// </summary>
    private static IReadOnlyList<FoodNutrient> GetServings(Food food)
    {
        if (food.NutrientEntries is { Count: > 0 })
        {
            return food.NutrientEntries;
        }

        return food.NutrientTotals.Select(pair => new FoodNutrient(1m, pair.Key, null, pair.Value)).ToArray();
    }

    /// <summary>
    /// Volume of a serving in base volume units. It needs the whole normalized text to be a volume
    /// unit and returns null otherwise, which sends ResolveDensity to review when densities
    /// disagree.
    /// </summary>
    private static decimal? ServingVolume(FoodNutrient serving)
    {
        var text = !serving.NutrientName.Equals(Lookup(125414), StringComparison.OrdinalIgnoreCase)
            ? serving.NutrientName + Lookup(125331) + serving.Unit
            : serving.Unit ?? string.Empty;
        var normalizedUnit = NormalizeUnit(NormalizeText(text));
        if (normalizedUnit == null || !VolumeFactors.TryGetValue(normalizedUnit, out var factor))
        {
            return null;
        }

        return ParseServing(serving).Amount * factor;
    }

    /// <summary>
    /// Counts shared words, but a pair of opposed words anywhere scores -100. Callers multiply
    /// context scores by 100, so one conflict outweighs any plausible overlap.
    /// </summary>
    private static int WordOverlap(HashSet<string> servingWords, HashSet<string> queryWords)
    {
        if (HasConflictingWords(queryWords, servingWords))
        {
            return -100;
        }

        return queryWords.Intersect(servingWords, StringComparer.Ordinal).Count();
    }

    /// <summary>
    /// Returns one rank per serving, aligned by index with the input. Context words (modifiers,
    /// primary spans and descriptors) decide first, then name words, then alias and paired-word
    /// bonuses. Each later stage is used only when every earlier score is equal and none is
    /// negative.
    /// </summary>
    private static int[] RankServings(IReadOnlyList<FoodNutrient> servings, MeasuredItem measurement, Ingredient2 ingredient, Food food)
    {
        // Serving descriptions are cut at their qualifier pattern before comparison, so trailing
        // qualifiers do not add overlap.
        var servingWords = servings.Select(serving => NormalizeWords(serving.Unit ?? string.Empty, true)).ToArray();
        var contextWords = NormalizeWords(string.Join(' ', ingredient.Tertiary.Select(span => span.Text)
            .Concat(ingredient.Primary.Select(span => span.Text))
            .Concat(measurement.Secondary.Select(span => span.Text))));
        // Some context words imply further words. Several of these additions depend on what the
        // servings contain, so the same ingredient can rank differently against different foods.
        if (contextWords.Contains(Lookup(125321)) && !contextWords.Overlaps(new[] { Lookup(125040), Lookup(125035) }))
        {
            contextWords.Add(Lookup(125035));
        }

        if (contextWords.Contains(Lookup(125024)) && contextWords.Contains(Lookup(124955)) && !servingWords.Any(words => words.Contains(Lookup(41215))) ||
            contextWords.Overlaps(new[] { Lookup(124949), Lookup(124938) }) && !servingWords.Any(words => words.Overlaps(new[] { Lookup(41209), Lookup(41203) })))
        {
            contextWords.UnionWith(new[] { Lookup(124928), Lookup(124985) });
        }

        if (contextWords.Contains(Lookup(124928)))
        {
            if (!servingWords.Any(words => words.Overlaps(new[] { Lookup(41106), Lookup(48597) })))
            {
                if (servingWords.Any(words => words.Contains(Lookup(48588))))
                {
                    contextWords.Add(Lookup(124976));
                }
            }
        }

        var contextScores = servingWords.Select(words => WordOverlap(words, contextWords)).ToArray();
        var nameWords = NormalizeWords(ingredient.Name);
        if (nameWords.Contains(Lookup(125321)) && !nameWords.Overlaps(new[] { Lookup(125040), Lookup(125035) }))
        {
            nameWords.Add(Lookup(125035));
        }

        var nameScores = servingWords.Select(words => WordOverlap(words, nameWords)).ToArray();
        // Context decides when it separates servings or flags a conflict. It is weighted by 100 so
        // that name overlap only breaks ties within the same context score.
        if (contextScores.DefaultIfEmpty(0).Min() < 0 || contextScores.Distinct().Count() > 1)
        {
            return contextScores.Select((score, index) => score * 100 + nameScores[index]).ToArray();
        }

        if (nameScores.DefaultIfEmpty(0).Min() < 0 || nameScores.Distinct().Count() > 1)
        {
            return nameScores;
        }

        // Bonuses apply only when neither context nor name told the servings apart. They start at
        // zero for every serving.
        var bonuses = new int[servings.Count];
        var itemUnit = ItemUnitName(measurement);
        // Paired-word bonuses are skipped when the food has an alias for this unit or the
        // ingredient has aliases of its own.
        if (FindAlias(ingredient, food, itemUnit, false) is null && ingredient.Aliases.Count == 0)
        {
            foreach (var (first, second) in PairedWords)
            {
                if (servingWords.Any(words => words.Contains(first)) && servingWords.Any(words => words.Contains(second)))
                {
                    for (var index = 0; index < bonuses.Length; index++)
                    {
                        if (servingWords[index].Contains(first))
                        {
                            bonuses[index]++;
                        }
                    }
                }
            }
        }

        // A described alias rewards servings whose words equal its source with +2, or contain it
        // with +1, unless the context holds either of two particular words.
        var describedAlias = FindAlias(ingredient, food, itemUnit, true);
        if (describedAlias is not null && !contextWords.Contains(Lookup(124968)) && !contextWords.Contains(Lookup(124960)))
        {
            var aliasWords = NormalizeWords(describedAlias.Source);
            for (var index = 0; index < bonuses.Length; index++)
            {
                var words = NormalizeWords(servings[index].Unit ?? string.Empty, true);
                if (aliasWords.SetEquals(words))
                {
                    bonuses[index] += 2;
                }
                else if (aliasWords.IsSubsetOf(words))
                {
                    bonuses[index]++;
                }
            }
        }

        return nameScores.Select((score, index) => score + bonuses[index]).ToArray();
    }

    /// <summary>
    /// Produces a word set for overlap tests. The text is normalized, optionally cut at its
    /// qualifier, rewritten by six patterns, split and singularized. Synonyms are then added next
    /// to the original words, so one word can contribute two entries.
    /// </summary>
    private static HashSet<string> NormalizeWords(string text, bool stripQualifier = false)
    {
        var normalized = NormalizeText(text);
        if (stripQualifier)
        {
            normalized = Regex.Split(normalized, Lookup(124900), RegexOptions.CultureInvariant)[0].Trim();
        }

        normalized = Regex.Replace(normalized, Lookup(122953), Lookup(122929), RegexOptions.CultureInvariant);
        normalized = Regex.Replace(normalized, Lookup(122918), Lookup(123096), RegexOptions.CultureInvariant);
        normalized = Regex.Replace(normalized, Lookup(123089), Lookup(123135), RegexOptions.CultureInvariant);
        normalized = Regex.Replace(normalized, Lookup(130768), Lookup(130704), RegexOptions.CultureInvariant);
        normalized = Regex.Replace(normalized, Lookup(130368), Lookup(130423), RegexOptions.CultureInvariant);
        normalized = Regex.Replace(normalized, Lookup(130337), Lookup(130554), RegexOptions.CultureInvariant);
        // The set uses ordinal comparison, which relies on NormalizeText having already lowercased
        // and stripped marks.
        var words = normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(Singularize).ToHashSet(StringComparer.Ordinal);
        var expanded = new HashSet<string>(words, StringComparer.Ordinal);
        foreach (var word in words)
        {
            // One synonym is withheld when a particular word is already present, which keeps those
            // two forms from overlapping.
            if (WordSynonyms.TryGetValue(word, out var synonym))
            {
                if (synonym != Lookup(130546) || !words.Contains(Lookup(130540)))
                {
                    expanded.Add(synonym);
                }
            }
        }

        return expanded;
    }

    /// <summary>
    /// True when one set holds a word and the other holds its opposite, checked in both directions.
    /// The first two clauses oppose one word to either of two others.
    /// </summary>
    private static bool HasConflictingWords(HashSet<string> first, HashSet<string> second)
    {
        return Has(first, 130455) && (Has(second, 130446) || Has(second, 130440)) ||
               (Has(first, 130446) || Has(first, 130440)) && Has(second, 130455) ||
               Opposed(130437, 130476) ||
               Opposed(130468, 130143) ||
               Opposed(130132, 130070) ||
               Opposed(67565, 67557) ||
               Opposed(67491, 67162) ||
               Opposed(66547, 66531) ||
               Opposed(66115, 66082);

        static bool Has(HashSet<string> words, int id) => words.Contains(Lookup(id));

        bool Opposed(int left, int right) => Has(first, left) && Has(second, right) || Has(first, right) && Has(second, left);
    }

    /// <summary>
    /// Scores the best keyword against the normalized description: 100 for an exact match, 10 for a
    /// prefix followed by a separator, 1 for a matching singular word, and 0 otherwise or when the
    /// description is blank.
    /// </summary>
    private static int KeywordMatchScore(FoodNutrient serving, IReadOnlySet<string> keywords)
    {
        if (string.IsNullOrWhiteSpace(serving.Unit))
        {
            return 0;
        }

        var normalizedUnit = NormalizeText(serving.Unit);
        var unitWords = normalizedUnit.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(Singularize).ToHashSet(StringComparer.Ordinal);
        return keywords
            .Where(keyword => keyword.Length > 0)
            .Select(keyword => normalizedUnit == keyword
                ? 100
                : normalizedUnit.StartsWith(keyword + Lookup(42239), StringComparison.Ordinal) ? 10 : unitWords.Contains(keyword) ? 1 : 0)
            .DefaultIfEmpty(0)
            .Max();
    }

    /// <summary>
    /// The unit must equal a keyword or begin with the keyword followed by a separator. Unlike
    /// KeywordMatchScore, a word later in the text does not count.
    /// </summary>
    private static bool MatchesKeywordPrefix(FoodNutrient serving, IReadOnlySet<string> keywords)
    {
        var normalizedUnit = NormalizeText(serving.Unit ?? string.Empty);
        return keywords.Any(keyword => normalizedUnit == keyword || normalizedUnit.StartsWith(keyword + Lookup(41931), StringComparison.Ordinal));
    }

    /// <summary>
    /// A serving whose description contains any of four words is excluded. A serving with no
    /// description is never excluded.
    /// </summary>
    private static bool IsExcludedServing(FoodNutrient serving)
    {
        if (serving.Unit != null)
        {
            return NormalizeText(serving.Unit).Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Any(word => word == Lookup(48580) || word == Lookup(48638) || word == Lookup(48633) || word == Lookup(48627));
        }

        return false;
    }

    /// <summary>
    /// Decides whether a serving is one whole item of this ingredient. Excluded servings fail.
    /// Patterned descriptions pass only when allowed and free of measure words. A standalone count
    /// unit passes. Otherwise the parsed unit, or the first word of a patterned description, must
    /// equal the last name word or the last two words joined. Mass, volume and a few other units
    /// never pass.
    /// </summary>
    private static bool IsNamedItemServing(FoodNutrient serving, Ingredient2 ingredient, bool allowPatterned = false)
    {
        if (IsExcludedServing(serving))
        {
            return false;
        }

        var patterned = serving.Unit != null && Regex.IsMatch(serving.Unit, Lookup(66301), RegexOptions.IgnoreCase);
        if (patterned && !allowPatterned)
        {
            return false;
        }

        if (allowPatterned)
        {
            if (NormalizeWords(serving.Unit ?? "", true).Overlaps(MeasureWords))
            {
                return false;
            }
        }

        var servingUnit = ParseServing(serving).Unit;
        if (servingUnit != null && IsStandaloneCountUnit(servingUnit))
        {
            return true;
        }

        var nameWords = NormalizeText(string.Join(' ', ingredient.Tertiary
                .Where(span => span.Modifier == ModifierKind.ItemSize)
                .Select(span => span.Text)
                .Concat(new[] { ingredient.Name })))
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(Singularize)
            .ToArray();
        if (nameWords.Length == 0)
        {
            return false;
        }

        // Name forms for words a and b are {b, ab}, so a serving unit written as one joined word
        // still matches a two-word name.
        var nameForms = new HashSet<string> { nameWords[^1] };
        if (nameWords.Length > 1)
        {
            nameForms.Add(string.Concat(nameWords[^2..]));
        }

        var unitWords = NormalizeText(serving.Unit ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var firstUnitWord = unitWords.Length != 0 ? Singularize(unitWords[0]) : null;
        if (servingUnit != null && nameForms.Contains(servingUnit) || allowPatterned & patterned && firstUnitWord != null && nameForms.Contains(firstUnitWord))
        {
            if (servingUnit != null && servingUnit != "" && servingUnit != Lookup(79765) && servingUnit != Lookup(79800) && !MassFactors.ContainsKey(servingUnit))
            {
                return !VolumeFactors.ContainsKey(servingUnit);
            }
        }

        return false;
    }

    /// <summary>
    /// Folds several spellings into canonical size keywords. A two-word phrase made of a size word
    /// and one of two following words reduces to the size word. Any other text is returned
    /// normalized but otherwise unchanged.
    /// </summary>
    private static string NormalizeKeyword(string text)
    {
        var normalized = NormalizeText(text);
        string? canonical = null;
        if (normalized == Lookup(77994) || normalized == Lookup(85873) || normalized == Lookup(89826) || normalized == Lookup(89756))
        {
            canonical = Lookup(89741);
        }
        else if (normalized == Lookup(89799))
        {
            canonical = Lookup(89735);
        }
        else if (normalized == Lookup(89835) || normalized == Lookup(89825))
        {
            canonical = Lookup(89790);
        }
        else if (normalized == Lookup(89751) || normalized == Lookup(89744))
        {
            canonical = Lookup(89784);
        }

        if (canonical != null)
        {
            return canonical;
        }

        var words = normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var isSizePhrase = words.Length == 2 &&
                           (words[0] == Lookup(89790) || words[0] == Lookup(89735) || words[0] == Lookup(89741)) &&
                           (words[1] == Lookup(89774) || words[1] == Lookup(89771));
        if (!isSizePhrase)
        {
            return normalized;
        }

        return words[0];
    }

    /// <summary>
    /// Collects candidate phrases from size modifiers, measurement descriptors and the name's
    /// first, last, first-two and last-two words. It keeps only those that normalize to one of six
    /// size keywords, so the result is empty for most ingredients.
    /// </summary>
    private static IReadOnlySet<string> BuildKeywords(MeasuredItem measurement, Ingredient2 ingredient)
    {
        var parts = ingredient.Tertiary
            .Where(span => span.Modifier == ModifierKind.ItemSize)
            .Select(span => span.Text)
            .Concat(measurement.Secondary.Select(span => span.Text))
            .ToList();
        var nameWords = NormalizeText(ingredient.Name).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (nameWords.Length != 0)
        {
            parts.Add(nameWords[0]);
            parts.Add(nameWords[^1]);
            if (nameWords.Length > 1)
            {
                parts.Add(string.Join(' ', nameWords.Take(2)));
                parts.Add(string.Join(' ', nameWords.TakeLast(2)));
            }
        }

        return parts
            .Select(NormalizeKeyword)
            .Where(keyword => keyword == Lookup(48617) || keyword == Lookup(48611) || keyword == Lookup(48538) ||
                              keyword == Lookup(48532) || keyword == Lookup(48520) || keyword == Lookup(48514))
            .ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// Names the item unit a serving must match. No span, or either of two units, gives a fixed
    /// default. Otherwise it returns the normalized unit, or for an unknown unit a mapped or
    /// singular word.
    /// </summary>
    private static string ItemUnitName(MeasuredItem measurement)
    {
        if (measurement.Ingredient is null)
        {
            return Lookup(89460);
        }

        var normalizedUnit = NormalizeUnit(measurement.Ingredient.Text);
        if (normalizedUnit == Lookup(89460) || normalizedUnit == Lookup(89440))
        {
            return Lookup(89460);
        }

        var word = Singularize(NormalizeText(measurement.Ingredient.Text));
        return normalizedUnit ?? (word == Lookup(86548) || word == Lookup(86531)
            ? Lookup(92601)
            : word == Lookup(92671) || word == Lookup(92658) || word == Lookup(92646) || word == Lookup(92573) ? Lookup(96044) : word);
    }

    /// <summary>
    /// Returns the best food alias whose words all appear in the name, size words and extra words,
    /// or null. The alias unit must equal the request (score 2), be compatible (score 1), or meet
    /// one of the volume or length exceptions. Described aliases, those with a Source, are searched
    /// only when described is true. Ties go to the higher unit score, then more words, then ordinal
    /// text order.
    /// </summary>
    private static FoodAlias? FindAlias(Ingredient2 ingredient, Food food, string? unit, bool described, IReadOnlyCollection<string>? extraWords = null)
    {
        // A null unit and two particular units share one key, so unit-less lookups find aliases
        // stored under that key.
        var unitKey = unit == null || unit == Lookup(96222) || unit == Lookup(94834) ? Lookup(96222) : Singularize(NormalizeText(unit));
        var sizeWords = string.Join(' ', ingredient.Tertiary.Where(span => span.Modifier == ModifierKind.ItemSize).Select(span => span.Text));
        var extra = string.Join(' ', extraWords ?? Array.Empty<string>());
        var queryWords = NormalizeText($"{ingredient.Name}{Lookup(94722)}{sizeWords}{Lookup(94722)}{extra}")
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(Singularize)
            .ToHashSet(StringComparer.Ordinal);
        return (food.Aliases ?? Array.Empty<FoodAlias>())
            .Select(alias => new { Alias = alias, UnitScore = alias.Locale == unitKey ? 2 : AreCompatibleAliasUnits(alias.Locale, unitKey) ? 1 : 0 })
            .Where(entry =>
                (entry.UnitScore > 0 ||
                 entry.Alias.Locale == Lookup(41615) && VolumeFactors.ContainsKey(unitKey) ||
                 !described && entry.Alias.Weight.HasValue && VolumeFactors.ContainsKey(entry.Alias.Locale) && VolumeFactors.ContainsKey(unitKey) ||
                 !described && entry.Alias.Weight.HasValue && LengthFactors.ContainsKey(entry.Alias.Locale) && LengthFactors.ContainsKey(unitKey)) &&
                (entry.Alias.Source != null) == described)
            .Where(entry => NormalizeText(entry.Alias.Text).Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(Singularize).All(queryWords.Contains))
            .OrderByDescending(entry => entry.UnitScore)
            .ThenByDescending(entry => NormalizeText(entry.Alias.Text).Split(' ', StringSplitOptions.RemoveEmptyEntries).Length)
            .ThenBy(entry => entry.Alias.Text, StringComparer.Ordinal)
            .Select(entry => entry.Alias)
            .FirstOrDefault();
    }

    /// <summary>
    /// One unit accepts two others in that direction only. Otherwise the pair must fall within a
    /// three-unit group or equal one of three fixed pairs. Identical units are handled by FindAlias
    /// before this is reached.
    /// </summary>
    private static bool AreCompatibleAliasUnits(string first, string second)
    {
        if (first == Lookup(167657) && (second == Lookup(167600) || second == Lookup(169010)))
        {
            return true;
        }

        var pair = new HashSet<string>(new[] { first, second }, StringComparer.Ordinal);
        return pair.IsSubsetOf(new[] { Lookup(169174), Lookup(169166), Lookup(169161) }) ||
               pair.SetEquals(new[] { Lookup(169214), Lookup(169210) }) ||
               pair.SetEquals(new[] { Lookup(168534), Lookup(169210) }) ||
               pair.SetEquals(new[] { Lookup(174737), Lookup(174731) });
    }

    /// <summary>
    /// Rescales a weight between two volume units or between two length units. For example, 10 for
    /// the length unit with factor 1, asked for at factor 2.54, gives 25.4. Any other combination
    /// returns the weight unchanged.
    /// </summary>
    private static decimal ScaleAliasWeight(FoodAlias alias, string? unit, decimal weight)
    {
        if (unit != null && VolumeFactors.TryGetValue(unit, out var unitVolume) && VolumeFactors.TryGetValue(alias.Locale, out var aliasVolume))
        {
            return weight * unitVolume / aliasVolume;
        }

        if (unit != null && LengthFactors.TryGetValue(unit, out var unitLength) && LengthFactors.TryGetValue(alias.Locale, out var aliasLength))
        {
            return weight * unitLength / aliasLength;
        }

        return weight;
    }

    /// <summary>
    /// With keywords, the alias text must contain every keyword as a raw space-separated word, and
    /// otherwise the result is null. Without keywords the plain alias is returned.
    /// </summary>
    private static FoodAlias? FindMatchingAlias(Ingredient2 ingredient, Food food, string? unit, IReadOnlySet<string> keywords)
    {
        var alias = FindAlias(ingredient, food, unit, false, keywords);
        if (keywords.Count == 0)
        {
            return alias;
        }

        var aliasWords = alias is not null ? alias.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.Ordinal) : null;
        if (alias is null || !keywords.All(aliasWords!.Contains))
        {
            return null;
        }

        return alias;
    }

    /// <summary>
    /// Like FindMatchingAlias, but for described aliases and comparing singularized alias words. An
    /// empty keyword set always passes the check.
    /// </summary>
    private static FoodAlias? FindMatchingDescribedAlias(Ingredient2 ingredient, Food food, string? unit, IReadOnlySet<string> keywords)
    {
        var alias = FindAlias(ingredient, food, unit, true, keywords);
        if (alias is null)
        {
            return null;
        }

        var aliasWords = alias.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(Singularize).ToHashSet(StringComparer.Ordinal);
        if (!keywords.All(aliasWords.Contains))
        {
            return null;
        }

        return alias;
    }

    /// <summary>
    /// Scores how well a serving names this ingredient, stopping at the first rule that applies. It
    /// gives 400 when the parsed unit is the last name word and a named item outside several
    /// excluded words and units. It gives 250 when the description equals a described alias source,
    /// and 0 when a qualified last word is missing. It gives 300 when an earlier name word appears
    /// without measure words, 100 for one particular word without measure words, and 0 otherwise.
    /// </summary>
    private static int NameMatchScore(FoodNutrient serving, Ingredient2 ingredient, Food food, bool skip = false)
    {
        if (skip)
        {
            return 0;
        }

        var nameWords = NormalizeText(ingredient.Name).Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(Singularize).ToArray();
        var servingUnit = Singularize(ParseServing(serving).Unit ?? string.Empty);
        if (nameWords.Length != 0 && servingUnit == nameWords[^1] && IsNamedItemServing(serving, ingredient, false))
        {
            if (!NormalizeText(serving.Unit ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries)
                    .Any(word => word == Lookup(48568) || word == Lookup(48565) || word == Lookup(48557) || word == Lookup(48548) || word == Lookup(48222)) &&
                servingUnit != "" && servingUnit != Lookup(174725) && servingUnit != Lookup(174767) &&
                !MassFactors.ContainsKey(servingUnit) && !VolumeFactors.ContainsKey(servingUnit))
            {
                return 400;
            }
        }

        if (string.IsNullOrWhiteSpace(serving.Unit))
        {
            return 0;
        }

        var description = NormalizeText(serving.Unit);
        var alias = FindAlias(ingredient, food, Lookup(174759), true);
        if (alias is not null && description == alias.Source)
        {
            return 250;
        }

        var qualifiers = nameWords.SkipLast(1).ToHashSet(StringComparer.Ordinal);
        var descriptionWords = description.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(Singularize).ToArray();
        if (nameWords.Length != 0 && QualifiedNameWords.Contains(nameWords[^1]) && !descriptionWords.Contains(nameWords[^1], StringComparer.Ordinal))
        {
            return 0;
        }

        if (descriptionWords.Any(qualifiers.Contains))
        {
            if (!descriptionWords.Any(MeasureWords.Contains))
            {
                return 300;
            }
        }

        if (!descriptionWords.Contains(Lookup(174753), StringComparer.Ordinal) || descriptionWords.Any(MeasureWords.Contains))
        {
            return 0;
        }

        return 100;
    }

    /// <summary>
    /// Gives 100 or 75 to servings whose description carries size words, but only for a
    /// unit-bearing request whose serving unit loosely matches it. Four units and eight context
    /// words disable it. With keywords present it always returns 0, leaving size to
    /// KeywordMatchScore.
    /// </summary>
    private static int SizeDescriptorScore(FoodNutrient serving, string? unit, MeasuredItem measurement, Ingredient2 ingredient, bool skip)
    {
        if (skip || unit == null || unit == Lookup(174380) || unit == Lookup(174577) || unit == Lookup(174570) || unit == Lookup(174564))
        {
            return 0;
        }

        var contextWords = NormalizeWords(string.Join(' ', ingredient.Tertiary.Select(span => span.Text)
            .Concat(ingredient.Primary.Select(span => span.Text))
            .Concat(measurement.Secondary.Select(span => span.Text))));
        if (contextWords.Overlaps(new[] { Lookup(174561), Lookup(174491), Lookup(174484), Lookup(174478), Lookup(174473), Lookup(174467), Lookup(174523), Lookup(174517) }))
        {
            return 0;
        }

        if (!UnitsMatch(ParseServing(serving).Unit, unit, true))
        {
            return 0;
        }

        var words = NormalizeWords(serving.Unit ?? string.Empty, true);
        if (words.Overlaps(new[] { Lookup(174478), Lookup(174467), Lookup(174511) }))
        {
            return 100;
        }

        var description = NormalizeText(serving.Unit ?? string.Empty);
        if (!description.Contains(Lookup(174500), StringComparison.Ordinal) && !description.Contains(Lookup(174173), StringComparison.Ordinal) && !words.Contains(Lookup(174148)))
        {
            return 0;
        }

        return 75;
    }

    /// <summary>
    /// Splits a serving into a canonical unit and an amount. For one particular nutrient name only
    /// the description is read, and a leading count inside it multiplies the amount. For all other
    /// names the name and description are read together. The fallback is the first unit or count
    /// word, or the whole normalized text, or null when that text is empty.
    /// </summary>
    private static (string? Unit, decimal Amount) ParseServing(FoodNutrient serving)
    {
        var text = !serving.NutrientName.Equals(Lookup(174184), StringComparison.OrdinalIgnoreCase)
            ? serving.NutrientName + Lookup(174125) + serving.Unit
            : serving.Unit ?? string.Empty;
        if (serving.NutrientName.Equals(Lookup(174184), StringComparison.OrdinalIgnoreCase))
        {
            if (Regex.IsMatch(serving.Unit ?? string.Empty, Lookup(172911), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            {
                return (Lookup(172818), serving.Amount);
            }

            // Only the part before the split pattern is searched, and group 1 is taken as the
            // count and group 2 as the unit. For example, amount 1 with a count of 1/2 yields 0.5
            // of that unit.
            var match = Regex.Match(
                Regex.Split(text, Lookup(172856), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)[0],
                Lookup(172844),
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (match.Success && TryParseNumber(match.Groups[1].Value, out var count) && count > 0)
            {
                var countUnit = NormalizeUnit(match.Groups[2].Value);
                if (countUnit != null)
                {
                    return (countUnit, serving.Amount * count);
                }
            }
        }

        var normalized = NormalizeText(text);
        var normalizedUnit = NormalizeUnit(normalized);
        if (normalizedUnit != null)
        {
            return (normalizedUnit, serving.Amount);
        }

        // A word-by-word search finds a unit buried in longer text. Checking order matters: a
        // recognised unit wins over a count word at the same position.
        foreach (var word in normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var wordUnit = NormalizeUnit(word);
            if (wordUnit != null)
            {
                return (wordUnit, serving.Amount);
            }

            var singular = Singularize(word);
            if (CountUnits.Contains(singular))
            {
                return (singular, serving.Amount);
            }
        }

        return (normalized.Length == 0 ? null : normalized, serving.Amount);
    }

    /// <summary>
    /// Accepts a plain invariant-culture decimal, a fraction, or a whole number followed by a
    /// fraction. For example, "1 1/2" gives 1.5 and "3/4" gives 0.75. A zero denominator, as in
    /// "2/0", fails both paths and returns false.
    /// </summary>
    private static bool TryParseNumber(string text, out decimal value)
    {
        var parts = text.Split('/', StringSplitOptions.TrimEntries);
        if (parts.Length == 2)
        {
            var wholeParts = parts[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (wholeParts.Length is 1 or 2 &&
                decimal.TryParse(wholeParts[^1], NumberStyles.Number, CultureInfo.InvariantCulture, out var numerator) &&
                decimal.TryParse(parts[1], NumberStyles.Number, CultureInfo.InvariantCulture, out var denominator) &&
                denominator != 0)
            {
                var whole = wholeParts.Length == 2 && decimal.TryParse(wholeParts[0], NumberStyles.Number, CultureInfo.InvariantCulture, out var wholeValue) ? wholeValue : 0m;
                value = whole + numerator / denominator;
                return true;
            }
        }

        return decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Exact equality always matches. Loose matching also lets two units accept any count unit,
    /// compares singular forms, and accepts one three-unit group and three fixed pairs. A null
    /// candidate never matches.
    /// </summary>
    private static bool UnitsMatch(string? candidate, string unit, bool loose)
    {
        if (candidate == null)
        {
            return false;
        }

        if (candidate == unit)
        {
            return true;
        }

        if (loose)
        {
            if ((unit == Lookup(172569) || unit == Lookup(172600)) && IsCountUnit(candidate))
            {
                return true;
            }

            var candidateWord = Singularize(candidate);
            var unitWord = Singularize(unit);
            var pair = new HashSet<string>(new[] { candidateWord, unitWord }, StringComparer.Ordinal);
            return candidateWord == unitWord ||
                   pair.IsSubsetOf(new[] { Lookup(172597), Lookup(172589), Lookup(172580) }) ||
                   pair.SetEquals(new[] { Lookup(172765), Lookup(172761) }) ||
                   pair.SetEquals(new[] { Lookup(172755), Lookup(172761) }) ||
                   pair.SetEquals(new[] { Lookup(172749), Lookup(172743) });
        }

        return false;
    }

    /// <summary>
    /// True only when the requested unit is one of five size words and the candidate is one of two
    /// particular words, compared after singularizing.
    /// </summary>
    private static bool IsSizeVariant(string? candidate, string unit)
    {
        if (candidate == null)
        {
            return false;
        }

        var candidateWord = Singularize(candidate);
        var unitWord = Singularize(unit);
        var unitIsSize = unitWord == Lookup(172737) || unitWord == Lookup(172793) || unitWord == Lookup(172789) || unitWord == Lookup(172780) || unitWord == Lookup(172772);
        return unitIsSize && (candidateWord == Lookup(172768) || candidateWord == Lookup(172780));
    }

    /// <summary>
    /// Callers pass canonical or singular forms. No pluralization is applied here.
    /// </summary>
    private static bool IsCountUnit(string? unit) => unit != null && CountUnits.Contains(unit);

    private static bool IsStandaloneCountUnit(string? unit) => unit != null && StandaloneCountUnits.Contains(unit);

    /// <summary>
    /// Returns a canonical unit or null. A few exact forms are compared before lowercasing, so
    /// letter case matters for them, and a trailing dot is ignored. Everything else is normalized,
    /// has one substring removed, and is looked up in UnitSynonyms.
    /// </summary>
    private static string? NormalizeUnit(string text)
    {
        var trimmed = text.Trim().TrimEnd('.');
        if (trimmed == Lookup(172694))
        {
            return Lookup(172383);
        }

        if (trimmed == Lookup(172369))
        {
            return Lookup(179910);
        }

        if (trimmed == Lookup(179906))
        {
            return Lookup(179904);
        }

        if (trimmed == Lookup(179854) || trimmed == Lookup(176287) || trimmed == Lookup(187259))
        {
            return Lookup(187255);
        }

        if (trimmed.Equals(Lookup(187248), StringComparison.OrdinalIgnoreCase))
        {
            return Lookup(187238);
        }

        if (trimmed.Equals(Lookup(187232), StringComparison.OrdinalIgnoreCase))
        {
            return Lookup(187161);
        }

        var key = NormalizeText(text).Replace(Lookup(187155), string.Empty, StringComparison.Ordinal);
        return UnitSynonyms.TryGetValue(key, out var canonical) ? canonical : null;
    }

    /// <summary>
    /// Strips diacritics by decomposing, dropping non-spacing marks and recomposing, then
    /// lowercases invariantly and turns hyphens into spaces before the final pattern replacement
    /// and trim. For example, "Crème-Fraîche" becomes "creme fraiche" before that replacement.
    /// </summary>
    private static string NormalizeText(string text) =>
        Regex.Replace(
            new string(text.Normalize(NormalizationForm.FormD)
                    .Where(character => CharUnicodeInfo.GetUnicodeCategory(character) != UnicodeCategory.NonSpacingMark)
                    .ToArray())
                .Normalize(NormalizationForm.FormC)
                .ToLowerInvariant()
                .Replace('-', ' '),
            Lookup(194597),
            Lookup(194770)).Trim();

    /// <summary>
    /// Checks the irregular table first. Otherwise a word ending in s loses that letter unless it
    /// ends with one of three protected endings. A null word throws at the EndsWith call.
    /// </summary>
    private static string Singularize(string word)
    {
        if (word != null && Singulars.TryGetValue(word, out var singular))
        {
            return singular;
        }

        if (!word!.EndsWith('s') || word.EndsWith(Lookup(193952), StringComparison.Ordinal) ||
            word.EndsWith(Lookup(193612), StringComparison.Ordinal) || word.EndsWith(Lookup(193611), StringComparison.Ordinal))
        {
            return word;
        }

        return word.Substring(0, word.Length - 1);
    }

    /// <summary>
    /// Relative range (max − min) / max. For example, 50 and 60 give 10/60 ≈ 0.167. An all-zero
    /// input gives 0, and callers always pass at least one value, since Max throws on an empty
    /// sequence.
    /// </summary>
    private static decimal Spread(IEnumerable<decimal> values)
    {
        var array = values.ToArray();
        var maximum = array.Max();
        if (maximum != 0)
        {
            return (maximum - array.Min()) / maximum;
        }

        return 0;
    }

    /// <summary>
    /// Compares range midpoints relative to the larger one. For example, 100–120 and 100–100 have
    /// midpoints 110 and 100, giving 10/110 ≈ 0.091, which is not different at 0.10. Both results
    /// must be resolved, because null bounds throw.
    /// </summary>
    private static bool Differs(MassResolutionResult first, MassResolutionResult second, decimal tolerance = DirectAuthorityTolerance)
    {
        var firstMiddle = (first.MinQuantity!.Value + first.MaxQuantity!.Value) / 2;
        var secondMiddle = (second.MinQuantity!.Value + second.MaxQuantity!.Value) / 2;
        var larger = Math.Max(firstMiddle, secondMiddle);
        return larger > 0 && Math.Abs(firstMiddle - secondMiddle) / larger > tolerance;
    }

    /// <summary>
    /// Uses the 0.12 tolerance when the two units fall on opposite sides of the imperial and metric
    /// groups, in either order, and 0.10 otherwise. A null or unknown unit always uses 0.10.
    /// </summary>
    private static bool MassesConflict(MeasuredItem first, MassResolutionResult firstResult, MeasuredItem second, MassResolutionResult secondResult)
    {
        var firstUnit = first.Ingredient is null ? null : NormalizeUnit(first.Ingredient.Text);
        var secondUnit = second.Ingredient is null ? null : NormalizeUnit(second.Ingredient.Text);
        var firstImperial = firstUnit == Lookup(193785) || firstUnit == Lookup(193766) || firstUnit == Lookup(193764);
        var firstMetric = firstUnit == Lookup(193763) || firstUnit == Lookup(193694);
        var mixedSystems = firstImperial && (secondUnit == Lookup(193763) || secondUnit == Lookup(193694)) ||
                           firstMetric && (secondUnit == Lookup(193785) || secondUnit == Lookup(193766) || secondUnit == Lookup(193764));
        return Differs(firstResult, secondResult, mixedSystems ? VolumeCalibrationTolerance : DirectAuthorityTolerance);
    }

    /// <summary>
    /// Can be true only for cross-system pairs whose midpoint gap lies between 0.10 and 0.12. For
    /// same-system pairs, differing already means conflicting.
    /// </summary>
    private static bool MassesDifferSlightly(MeasuredItem first, MassResolutionResult firstResult, MeasuredItem second, MassResolutionResult secondResult) =>
        Differs(firstResult, secondResult, DirectAuthorityTolerance) && !MassesConflict(first, firstResult, second, secondResult);

    /// <summary>
    /// A range needs both bounds and 0 ≤ lower ≤ upper. For example, 3–2 fails without falling back
    /// to Amount. A single amount must be non-negative. Anything else returns false with zero
    /// bounds.
    /// </summary>
    private static bool TryQuantity(QuantityValue quantity, out decimal lower, out decimal upper)
    {
        if (quantity.Kind == QuantityKind.Range && quantity.Minimum is not null && quantity.Maximum is not null)
        {
            lower = quantity.Minimum.Value;
            upper = quantity.Maximum.Value;
            return lower >= 0 && upper >= lower;
        }

        if (quantity.Amount is not null)
        {
            lower = upper = quantity.Amount.Value;
            return lower >= 0;
        }

        lower = upper = 0;
        return false;
    }

    private static string QuantityText(QuantityValue quantity) => quantity.Name;

    /// <summary>
    /// Formats a serving as amount, name, optional description and value for use as a result
    /// source. Numbers use the invariant culture.
    /// </summary>
    private static string DescribeServing(FoodNutrient serving) =>
        $"{Lookup(193665)}{serving.Amount.ToString(CultureInfo.InvariantCulture)}{Lookup(193699)}{serving.NutrientName}{(string.IsNullOrWhiteSpace(serving.Unit) ? string.Empty : Lookup(193697) + serving.Unit + Lookup(193372))}{Lookup(193699)}{Lookup(193370)}{serving.Value.ToString(CultureInfo.InvariantCulture)}{Lookup(193369)}";

    /// <summary>
    /// Lists each competing serving for a review reason. For one particular nutrient name with a
    /// description, the description alone serves as the label.
    /// </summary>
    private static string DescribeAmbiguity(IEnumerable<FoodNutrient> servings)
    {
        var descriptions = servings.Select(serving =>
        {
            var description = serving.Unit?.Trim() ?? string.Empty;
            var label = serving.NutrientName.Equals(Lookup(48336), StringComparison.OrdinalIgnoreCase) && description.Length > 0
                ? description
                : serving.NutrientName + (description.Length > 0 ? Lookup(48258) + description + Lookup(48257) : string.Empty);
            return $"{serving.Amount.ToString(CultureInfo.InvariantCulture)}{Lookup(48319)}{label}{Lookup(48317)}{serving.Value.ToString(CultureInfo.InvariantCulture)}{Lookup(48313)}";
        });
        return Lookup(193364) + string.Join(Lookup(193334), descriptions) + Lookup(193333);
    }

    /// <summary>
    /// A missing note list becomes empty, so callers can always enumerate and concatenate
    /// Ingredients.
    /// </summary>
    private static MassResolutionResult Resolved(decimal lower, decimal upper, MassResolutionMethod method, string source, IReadOnlyList<string>? notes = null) =>
        new(MassResolutionStatus.Resolved, lower, upper, method, source, notes ?? Array.Empty<string>());

    /// <summary>
    /// Failure results carry no bounds, the method None and a null source, with the reason as their
    /// only note. Callers must check IsResolved before reading the bounds.
    /// </summary>
    private static MassResolutionResult NeedsReview(string reason) =>
        new(MassResolutionStatus.NeedsReview, null, null, MassResolutionMethod.None, null!, new[] { reason });

    private static MassResolutionResult Unresolved(string reason) =>
        new(MassResolutionStatus.Unresolved, null, null, MassResolutionMethod.None, null!, new[] { reason });

    /// <summary>
    /// Builds an ordinal string set from resource ids, so membership is case-sensitive and relies
    /// on callers normalizing first.
    /// </summary>
    private static HashSet<string> WordSet(params int[] ids) => new(ids.Select(id => Lookup(id)), StringComparer.Ordinal);

    /// <summary>
    /// Flattens canonical-to-variants groups into a variant-to-canonical map. A canonical may list
    /// itself as a variant so that it maps to itself.
    /// </summary>
    private static IReadOnlyDictionary<string, string> BuildSynonyms(params (int Canonical, int[] Variants)[] groups)
    {
        var synonyms = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (canonical, variants) in groups)
        {
            foreach (var variant in variants)
            {
                // Assignment through the indexer means a variant repeated in a later group takes
                // that group's canonical instead of throwing.
                synonyms[Lookup(variant)] = Lookup(canonical);
            }
        }

        return synonyms;
    }

    /// <summary>
    /// A scored serving in ResolveFromServings. Mass is the mass for one unit, Rank is the
    /// accumulated score, IsFallback means it matched by name, keyword or alias, and IsMarked flags
    /// a named-item serving.
    /// </summary>
    private sealed record ScoredCandidate(FoodNutrient Source, decimal Mass, string? UnitName, int Rank, bool IsFallback, bool IsMarked);
}
