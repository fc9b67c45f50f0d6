/*
 * Defines one immutable value type that carries a block's sizes, offsets and float arrays.
 */
namespace Recipes
{
    /// <summary>
    /// Parameters from Padding onward are optional and default to zero or to null arrays.
    /// </summary>
    public sealed record BlockRecord(
        int Rows,
        int Columns,
        float[] Weights,
        int Offset,
        float[] Biases,
        int Stride,
        float[] Scales,
        float[] Masks,
        int Padding = 0,
        float[] Extras = null,
        int Shift = 0,
        float[] Gains = null,
        int Levels = 0,
        float[] Ranks = null,
        float[] Tags = null,
        float[] Marks = null,
        float[] Signs = null,
        int Steps = 0,
        float[] Caps = null);
}
