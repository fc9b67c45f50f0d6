/*
 * Bundles an operation's outcome as a Severity, a success flag and an Exception. The setters are
 * private, so all three are fixed by the constructor and an instance cannot change after creation.
 */
using System;

namespace Recipes;

public class OperationResult
{
    private Severity result;
    public Severity Result
    {
        get { return result; }
        private set { result = value; }
    }

    private bool succeeded;
    public bool Succeeded
    {
        get { return succeeded; }
        private set { succeeded = value; }
    }

    private Exception error;
    public Exception Error
    {
        get { return error; }
        private set { error = value; }
    }

    public OperationResult(Severity result, bool succeeded, Exception error)
    {
        Result = result;
        Succeeded = succeeded;
        Error = error;
    }
}
