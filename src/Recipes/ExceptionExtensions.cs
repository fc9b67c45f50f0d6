/*
 * Combines an exception's message with its immediate inner exception's message, wrapped in
 * separator strings from ResourceStrings; deeper inner levels are left out.
 */
using System;

namespace Recipes;

public static class ExceptionExtensions
{
    public static string GetFullMessage(this Exception exception)
    {
        string text = exception.Message;
        if (exception.InnerException != null) text = text + ResourceStrings.Lookup(19542) + exception.InnerException.Message + ResourceStrings.Lookup(19538);

        return text;
    }
}
