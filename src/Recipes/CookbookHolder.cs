/*
 * Wraps a Cookbook given at construction; the private setter keeps it from being replaced outside.
 */
using Paprika.Shared.Models;

namespace Recipes;

public class CookbookHolder
{
    private Cookbook cookbook;
    public Cookbook Cookbook
    {
        get => cookbook;
        private set { cookbook = value; }
    }

    public CookbookHolder(Cookbook cookbook)
    {
        Cookbook = cookbook;
    }
}
