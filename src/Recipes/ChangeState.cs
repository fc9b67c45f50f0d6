/*
 * String constants naming change states; SavedSearch.ToDictionary tests Status against the same
 * "default" text.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;

namespace Recipes
{
    public class ChangeState
    {
        public const string Modified = "modified";

        public const string Unmodified = "unmodified";

        public const string Deleted = "deleted";

        public const string Default = "default";
    }
}
