/*
 * Carries one Severity, set by the constructor and read-only afterwards.
 */
namespace Recipes;

public class ResultHolder
{
    private Severity result;
    public Severity Result
    {
        get { return result; }
        private set { result = value; }
    }

    public ResultHolder(Severity result)
    {
        Result = result;
    }
}
