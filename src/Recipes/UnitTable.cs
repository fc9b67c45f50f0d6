/*
 * Holds a fixed table of 15 triples of looked-up strings, plus a parallel list of the first string
 * from each triple. Each row is a unit entry. Several rows share the same third string, so that
 * field groups rows rather than naming each one. The order of UnitNames follows the order of the
 * rows in Units.
 */
using System.Linq;

namespace Recipes;

internal static class UnitTable
{
    /// <summary>
    /// The order of the rows matters, because UnitNames is built from them in the same sequence.
    /// </summary>
    internal static readonly (string, string, string)[] Units =
    [
        (ResourceStrings.Lookup(39070), ResourceStrings.Lookup(38890), ResourceStrings.Lookup(38803)),
        (ResourceStrings.Lookup(41864), ResourceStrings.Lookup(47463), ResourceStrings.Lookup(47368)),
        (ResourceStrings.Lookup(47366), ResourceStrings.Lookup(47416), ResourceStrings.Lookup(47368)),
        (ResourceStrings.Lookup(46860), ResourceStrings.Lookup(46896), ResourceStrings.Lookup(47368)),
        (ResourceStrings.Lookup(47057), ResourceStrings.Lookup(47101), ResourceStrings.Lookup(47087)),
        (ResourceStrings.Lookup(47082), ResourceStrings.Lookup(47075), ResourceStrings.Lookup(47087)),
        (ResourceStrings.Lookup(47002), ResourceStrings.Lookup(46985), ResourceStrings.Lookup(47368)),
        (ResourceStrings.Lookup(47028), ResourceStrings.Lookup(46784), ResourceStrings.Lookup(47368)),
        (ResourceStrings.Lookup(46834), ResourceStrings.Lookup(46823), ResourceStrings.Lookup(47368)),
        (ResourceStrings.Lookup(46744), ResourceStrings.Lookup(46727), ResourceStrings.Lookup(47368)),
        (ResourceStrings.Lookup(46776), ResourceStrings.Lookup(46372), ResourceStrings.Lookup(47368)),
        (ResourceStrings.Lookup(46556), ResourceStrings.Lookup(46544), ResourceStrings.Lookup(46534)),
        (ResourceStrings.Lookup(46530), ResourceStrings.Lookup(46575), ResourceStrings.Lookup(47087)),
        (ResourceStrings.Lookup(51331), ResourceStrings.Lookup(51376), ResourceStrings.Lookup(47087)),
        (ResourceStrings.Lookup(51373), ResourceStrings.Lookup(51361), ResourceStrings.Lookup(47087)),
    ];

    /// <summary>
    /// Evaluated during static initialization after Units, giving 15 names that match row by row
    /// with Units.
    /// </summary>
    internal static readonly string[] UnitNames = [.. Units.Select(term => term.Item1)];
}
