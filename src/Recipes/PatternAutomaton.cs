using System.Collections.Generic;

namespace Recipes;

/// <summary>
/// One place where a rule matches: the token it starts at and the rule.
/// </summary>
public class PatternMatch
{
    public CitationNode StartToken { get; set; }
    public Rule Pattern { get; set; }
}

/// <summary>
/// Finds every place in a token list where one of the rules matches.
/// </summary>
public class PatternAutomaton
{
    private readonly List<Rule> _rules;

    public PatternAutomaton(List<Rule> rules)
    {
        _rules = rules;
    }

    /// <summary>
    /// Null when no rule matches anywhere.
    /// </summary>
    public List<PatternMatch> FindMatches(List<CitationNode> tokens)
    {
        var matches = new List<PatternMatch>();
        foreach (var rule in _rules)
        {
            for (int i = 0; i < tokens.Count; i++)
            {
                if (rule.MatchesAt(tokens, i))
                {
                    matches.Add(new PatternMatch { StartToken = tokens[i], Pattern = rule });
                }
            }
        }
        return matches.Count > 0 ? matches : null;
    }
}
