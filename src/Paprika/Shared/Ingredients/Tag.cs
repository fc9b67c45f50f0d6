/*
 * Labels for ingredient-line tokens, from numbers and units to punctuation; Other is zero.
 */
namespace Paprika.Shared.Ingredients
{
    public enum Tag
    {
        Other,
        Number,
        Fraction,
        Amount,
        Measurement,
        Unit,
        Modifier,
        Instruction,
        Ingredient,
        Punctuation,
        Adverb
    }
}
