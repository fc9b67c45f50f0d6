/*
 * Wraps one settable bool, Enabled, whose starting value the constructor takes.
 */
namespace Recipes;

internal class FlagWrapper
{
    private bool enabled;
    public bool Enabled
    {
        get { return enabled; }
        set { enabled = value; }
    }

    public FlagWrapper(bool enabled)
    {
        Enabled = enabled;
    }
}
