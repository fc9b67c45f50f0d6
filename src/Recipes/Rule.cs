/*
 * Turns rule text into an ordered list of RuleKey patterns plus a priority, and tests those
 * patterns against citation nodes. A RuleKey matches a group by its label, and a segment either by
 * its text or by the upper-cased name of its primary mark, depending on Kind. RuleKey equality and
 * hashing cover both Text and Kind, so keys can index dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Recipes;

public class RuleKey
{
    private string _content;
    private ReminderKind _type;

    public string Text
    {
        get => _content;
        set => _content = value;
    }

    public ReminderKind Kind
    {
        get => _type;
        set => _type = value;
    }

    public override int GetHashCode()
    {
        return (Text, Kind).GetHashCode();
    }

    public override bool Equals(object? obj)
    {
        return obj is RuleKey other && Text == other.Text && Kind == other.Kind;
    }

    /// <summary>
    /// Kind is ignored for groups, and any node that is neither a group nor a segment returns
    /// false.
    /// </summary>
    public bool Matches(CitationNode input)
    {
        if (input is CitationGroup group)
        {
            return Text == group.Label;
        }
        else if (input is CitationSegment segment)
        {
            if (Kind == ReminderKind.Recurring)
            {
                return Text == segment.Text;
            }
            if (Kind == ReminderKind.Once)
            {
                return Text == NameExtensions.GetName(segment.PrimaryMark).ToUpper();
            }
        }
        return false;
    }
}

public class Rule
{
    private readonly string _type;
    private string _units;
    private readonly int _count;

    public string NodeType => _type;
    /// <summary>
    /// The number read from a trailing ":N" part, or 100 when there is none.
    /// </summary>
    public int Priority => _units_limit;
    public List<RuleKey> Patterns => _segments;
    public int Length => _count;

    private readonly int _units_limit = 100;
    private readonly List<RuleKey> _segments = new List<RuleKey>();
    /// <summary>
    /// The rule text is split on '$' (with the spacing before it) and whitespace. A last part of
    /// the form "$:N", left as ":N" by the split, sets the priority, which defaults to 100. A part
    /// written as &lt;x&gt; is matched literally as text, and any other part is matched against
    /// the mark name.
    /// </summary>
    public Rule(string type, string units)
    {
        _type = type;
        _units = units;

        // "NUM <x>$:50" splits into "NUM", "<x>" and ":50". Two whitespace characters in a row
        // leave an empty part, which becomes a pattern with empty text.
        var parts = _wordBreak.Split(units).ToList();

        var lastPart = parts.Last();
        var match = _wordLimit.Match(lastPart);
        if (match.Success)
        {
            // If the number does not fit an int, the default priority stays, but the part is still
            // dropped.
            if (int.TryParse(match.Groups[1].Value, out var u))
            {
                _units_limit = u;
            }
            ListExtensions.RemoveLast(parts);
        }

        foreach (var part in parts)
        {
            var m = _markerMatch.Match(part);
            if (m.Success)
            {
                _segments.Add(new RuleKey
                {
                    Text = m.Groups[1].Value,
                    Kind = ReminderKind.Recurring
                });
            }
            else
            {
                _segments.Add(new RuleKey
                {
                    Text = part,
                    Kind = ReminderKind.Once
                });
            }
        }
        // Length always equals the pattern count, and callers use it to size the matched run.
        _count = _segments.Count;
    }

    /// <summary>
    /// Applies the same tests as RuleKey.Matches at each position from index and fails when the
    /// rule would run past the end of the list. A node that is neither a group nor a segment passes
    /// any pattern here.
    /// </summary>
    public bool MatchesAt(List<CitationNode> inputs, int index)
    {
        for (int i = 0; i < _segments.Count; i++)
        {
            var segment = _segments[i];
            if (index + i >= inputs.Count)
            {
                return false;
            }

            var input = inputs[index + i];

            if (input is CitationGroup group)
            {
                if (segment.Text != group.Label) return false;
            }
            else if (input is CitationSegment citationSegment)
            {
                if (segment.Kind == ReminderKind.Recurring)
                {
                    if (segment.Text != citationSegment.Text) return false;
                }
                else if (segment.Kind == ReminderKind.Once
                    && segment.Text != NameExtensions.GetName(citationSegment.PrimaryMark).ToUpper())
                {
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Matches a whole part of the form ":N", with an optional leading '$' and surrounding spaces;
    /// group 1 holds the digits.
    /// </summary>
    private static Regex _wordLimit = new Regex(@"^\s*\$?:(\d+)\s*$");
    /// <summary>
    /// Splits at each '$' together with any whitespace before it, and at every single whitespace
    /// character.
    /// </summary>
    private static Regex _wordBreak = new Regex(@"\s*\$|\s");
    /// <summary>
    /// Matches a part wrapped in angle brackets; group 1 holds everything inside them.
    /// </summary>
    private static Regex _markerMatch = new Regex(@"^<(.*)>$");
}
