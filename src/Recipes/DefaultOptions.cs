/*
 * Empty options class with no members, only its namespace declaration.
 */
namespace Recipes
{
    public class DefaultOptions
    {
    }
}
