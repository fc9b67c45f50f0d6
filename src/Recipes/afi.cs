using System;
using System.IO;

namespace Recipes
{
    /// <summary>
    /// Reader of the hidden string table behind <see cref="ResourceStrings"/>. The table and its
    /// decoding are not part of this source, so opening it always fails.
    /// </summary>
    internal static class afi
    {
        internal static Stream oyk(Stream source)
        {
            source?.Dispose();
            throw new NotSupportedException("The string table is not part of this build.");
        }
    }
}
