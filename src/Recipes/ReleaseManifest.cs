/*
 * Parses a manifest's first-line header and the build version it carries. The whole text becomes
 * Source. Versions order first by an ordinal comparison of the ten-character Id and then by
 * Revision.
 */
using System.Globalization;

namespace Recipes;

internal partial class ReleaseManifest
{
    private ReleaseManifest(string source, BuildVersion version, bool isFromCache)
    {
        Source = source;
        Version = version;
        IsFromCache = isFromCache;
    }

    public string Source { get; }
    public BuildVersion Version { get; }
    public bool IsFromCache { get; }

    public static ReleaseManifest? Parse(string? text, bool isFromCache)
    {
        if (string.IsNullOrEmpty(text))
        {
            return null;
        }

        // Only the text up to the first newline is checked; the rest of the text is kept but not
        // validated here.
        var newlineIndex = text.IndexOf('\n');
        var firstLine = newlineIndex < 0 ? text : text[..newlineIndex];
        var lineComponents = firstLine.Split(' ');

        // The line is split on single spaces, so a doubled space creates an empty token and fails
        // the count of seven. Token 3 must be a looked-up prefix followed by FormatVersion, and
        // token 4 is the version.
        if (lineComponents.Length != 7 ||
            lineComponents[0] != ResourceStrings.Lookup(53689) ||
            lineComponents[1] != ResourceStrings.Lookup(53673) ||
            lineComponents[2] != ResourceStrings.Lookup(53665) ||
            lineComponents[3] != $"{ResourceStrings.Lookup(53335)}{FormatVersion}" ||
            !lineComponents[5].StartsWith(ResourceStrings.Lookup(53333), StringComparison.Ordinal) ||
            lineComponents[6] != ResourceStrings.Lookup(53325)) {
            return null;
        }

        var version = BuildVersion.Parse(lineComponents[4]);
        return version == null ? null : new ReleaseManifest(text, version, isFromCache);
    }

    public sealed record BuildVersion(string Id, int Revision) : IComparable<BuildVersion>
    {
        public static BuildVersion? Parse(string? text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }

            // The text is split at the first dot only. For example, 0123456789.7 gives revision 7,
            // 0123456789 gives revision 0, and 0123456789.x gives null.
            var parts = text.Split('.', 2);
            var id = parts[0];
            if (id.Length != 10 || !IsDigitsOrDashes(id))
            {
                return null;
            }

            var revision = 0;
            // NumberStyles.None rejects signs, whitespace and separators, so only plain digits are
            // accepted.
            if (parts.Length == 2 && !int.TryParse(parts[1], NumberStyles.None, null, out revision))
            {
                return null;
            }

            return new BuildVersion(id, revision);
        }

        private static bool IsDigitsOrDashes(string value)
        {
            foreach (var c in value)
            {
                if ((c < '0' || c > '9') && c != '-')
                {
                    return false;
                }
            }

            return true;
        }

        public int CompareTo(BuildVersion? other)
        {
            if (other == null)
            {
                // A null version sorts below every non-null version.
                return 1;
            }

            // The ordinal comparison uses character codes, so 0000000002 beats 0000000001 whatever
            // the revisions are.
            var result = string.CompareOrdinal(Id, other.Id);
            return result == 0 ? Revision.CompareTo(other.Revision) : result;
        }

        public static bool operator >(BuildVersion left, BuildVersion right) => left.CompareTo(right) > 0;

        public static bool operator <(BuildVersion left, BuildVersion right) => left.CompareTo(right) < 0;

        public override string ToString()
        {
            // A revision of 0 prints only the Id, so the texts X and X.0 format the same and also
            // compare equal.
            if (Revision != 0)
            {
                return $"{Id}{ResourceStrings.Lookup(53704)}{Revision}";
            }

            return Id;
        }
    }
}
