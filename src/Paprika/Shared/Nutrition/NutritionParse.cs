/*
 * Declares the enums used in ingredient-parse and nutrition-analysis data. Most of them carry a
 * JsonConverter attribute with JsonStringEnumConverter<T>, so System.Text.Json writes and reads
 * them as member names rather than numbers. The six without the attribute use the serializer's
 * default numeric form unless other serializer options say otherwise.
 */
using System.Text.Json.Serialization;

namespace Paprika.Shared.Nutrition;

/// <summary>
/// Because the JSON holds member names, renaming a member changes the serialized text and stops
/// older text from reading back. Reordering members only changes the underlying numbers, which this
/// form does not write.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<LineKind>))]
public enum LineKind
{
	Ingredient,
	Heading,
	Other
}

[JsonConverter(typeof(JsonStringEnumConverter<IngredientGroupKind>))]
public enum IngredientGroupKind
{
	Single,
	Alternative,
	Conjoined
}

[JsonConverter(typeof(JsonStringEnumConverter<SpanLabel>))]
public enum SpanLabel
{
	Quantity,
	Unit,
	Modifier,
	Ingredient,
	Preparation,
	Comment,
	Descriptor,
	Size,
	Product,
	State,
	UnitFormPreparation,
	Start,
	End
}

[JsonConverter(typeof(JsonStringEnumConverter<QuantityKind>))]
public enum QuantityKind
{
	Exact,
	Range,
	Approximate,
	Unresolved,
	Scalar,
	ScalarRange,
	Missing,
	Unknown,
	Count,
	Fixed,
	Interval,
	Number,
	Single
}

[JsonConverter(typeof(JsonStringEnumConverter<RelationKind>))]
public enum RelationKind
{
	None,
	AmountUnit,
	Modifies,
	Equivalent,
	Additive,
	PerUnit,
	AppliesTo,
	Alternative,
	Conjoined,
	SharedHead,
	Range,
	Plus
}

[JsonConverter(typeof(JsonStringEnumConverter<ParseStatus>))]
public enum ParseStatus
{
	Complete,
	Truncated,
	LowConfidence,
	NotIngredient
}

[JsonConverter(typeof(JsonStringEnumConverter<SemanticObjectKind>))]
public enum SemanticObjectKind
{
	Measurement,
	Alternative,
	Conjoined,
	Additive,
	Range,
	Table,
	Batch,
	Conjunction
}

[JsonConverter(typeof(JsonStringEnumConverter<RichRelationKind>))]
public enum RichRelationKind
{
	Modifies,
	AppliesTo,
	Equivalent,
	PerUnit,
	Yields,
	ComponentOf,
	Corefers,
	SharedHead,
	Alternative,
	HasQuantity,
	HasUnit,
	AppliesIf,
	AppliesWhen,
	SecondsFor,
	PartThatProduced
}

/// <summary>
/// This enum has no converter attribute, so by default System.Text.Json stores the underlying
/// number. Inserting or reordering members here changes which member an already stored number maps
/// to.
/// </summary>
public enum MassResolutionStatus
{
	Resolved,
	NeedsReview,
	Unresolved
}

public enum MassResolutionMethod
{
	None,
	ManualOverride,
	DirectMass,
	ExactPortion,
	DerivedDensity,
	CountPortion,
	CulinaryDefault,
	PerUnit
}

public enum FoodSelectionSource
{
	None,
	Automatic,
	Manual
}

public enum RecipeAnalysisStatus
{
	Complete,
	NeedsReview
}

public enum FoodMatchKind
{
	ExactDescription,
	ExactAlias,
	FullText
}

public enum FoodLinkReviewReason
{
	None,
	NoCandidates,
	LowConfidence,
	Ambiguous,
	ReviewedMissingCandidate,
	ReviewedAbstention
}

[JsonConverter(typeof(JsonStringEnumConverter<MeasurementRole>))]
public enum MeasurementRole
{
	Primary,
	Equivalent,
	Additive,
	PerUnit,
	Quantity,
	Measurement,
	Adjective,
	Alternative,
	Requested
}

[JsonConverter(typeof(JsonStringEnumConverter<UnitKind>))]
public enum UnitKind
{
	StandardMass,
	StandardVolume,
	Count,
	Container,
	Unknown,
	Weight,
	Volume,
	Package,
	Mass,
	Ounce,
	/// <summary>
	/// The underscore is part of the name the converter writes, because the attribute sets no
	/// naming policy.
	/// </summary>
	Fluid_Ounce,
	Item,
	Measure
}

[JsonConverter(typeof(JsonStringEnumConverter<ModifierKind>))]
public enum ModifierKind
{
	Quantity,
	Unit,
	Ingredient,
	AmountConstraint,
	UnitQualifier,
	ItemSize,
	FoodQualifier
}

[JsonConverter(typeof(JsonStringEnumConverter<ModifierSubtype>))]
public enum ModifierSubtype
{
	Approximate,
	Minimum,
	Maximum,
	FillMethod,
	UnitSize,
	CountableItemSize,
	AmountConstraintKind,
	MinimumAmount,
	MaximumAmount,
	SizeQualifierKind,
	UnitQualifierKind
}
