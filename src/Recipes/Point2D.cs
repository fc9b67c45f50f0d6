/*
 * Mutable integer coordinate pair; as a struct, assignment copies both fields.
 */
namespace Recipes;

internal struct Point2D
{
    public int X;
    public int Y;
}
