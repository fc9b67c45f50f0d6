/*
 * Holds one bool, Flag, fixed by the constructor since its setter is private.
 */
namespace Recipes;

public class ToggleState2
{
    private bool flag;
    public bool Flag
    {
        get { return flag; }
        private set { flag = value; }
    }

    public ToggleState2(bool value)
    {
        Flag = value;
    }
}
