/*
 * Declares an empty internal class with no fields or methods.
 */
namespace Recipes;

internal class ExportJob
{
}
