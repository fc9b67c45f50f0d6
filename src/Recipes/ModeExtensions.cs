/*
 * Converts Direction values to display titles and to fixed names, and parses those names back, so
 * GetName and ParseMode round-trip for North, East and South.
 */
using System.Collections.Generic;

namespace Recipes
{
    public static class ModeExtensions
    {
        public static string GetTitle(this Direction feature)
        {
            return feature switch
            {
                Direction.North => Strings.RowText,
                Direction.East => Strings.CellText,
                Direction.South => Strings.GridText,
                _ => null
            };
        }

        /// <summary>
        /// Unlisted values get "Workplans" here, whereas GetTitle returns null for them.
        /// </summary>
        public static string GetName(this Direction feature)
        {
            return feature switch
            {
                Direction.North => "Workplans",
                Direction.East => "Work Program",
                Direction.South => "Contract Document",
                _ => "Workplans"
            };
        }

        /// <summary>
        /// Comparison is exact and case-sensitive; any other string, including null, falls back to
        /// North, e.g. "work program" yields North, not East.
        /// </summary>
        public static Direction ParseMode(string s)
        {
            if (s == "Workplans")
            {
                return Direction.North;
            }
            else if (s == "Work Program")
            {
                return Direction.East;
            }
            else if (s == "Contract Document")
            {
                return Direction.South;
            }

            return Direction.North;
        }

        /// <summary>
        /// Contains North and East only.
        /// </summary>
        public static List<Direction> AllModes = new List<Direction>() { Direction.North, Direction.East };
    }
}
