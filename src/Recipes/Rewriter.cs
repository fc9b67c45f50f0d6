/*
 * Groups runs of tokenized citation nodes into labeled CitationGroup nodes according to rules,
 * repeating until no rule matches so that new groups can feed larger rules. Rules are sorted once,
 * highest priority first and the longer rule first on ties, and a rule's position in that sorted
 * list is its rank. Apply tokenizes the input and then either takes matches from a
 * PatternAutomaton or, by default, runs RewriteLinked, which keeps the nodes in a doubly linked
 * list and draws candidate matches from a heap ordered by rank and then position. Normalize is a
 * simpler path that rescans the whole token list for the first match after every replacement.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Recipes;

/// <summary>
/// Start is an index into the token list that Normalize scans.
/// </summary>
public class RuleMatch
{
    public Rule Rule { get; set; }
    public int Start { get; set; }
}

public class Rewriter
{
    private Tokenizer _tokenizer;
    private PatternAutomaton _automaton;
    /// <summary>
    /// The longest pattern count among the rules, which bounds how far back RewriteLinked looks
    /// after a merge.
    /// </summary>
    private int _maxRuleLength;
    private List<Rule> _rules;
    /// <summary>
    /// Maps each rule's first pattern to the indices of the rules that start with it, in sorted
    /// order, so a node only tries rules whose first pattern it could match.
    /// </summary>
    private Dictionary<RuleKey, List<int>> _tokenTrie;
    public Rewriter(Tokenizer tokenizer, Dictionary<string, List<string>> rules)
    {
        _tokenizer = tokenizer;

        AddRulesToTrie(rules);
    }

    private void AddRulesToTrie(Dictionary<string, List<string>> rules)
    {
        _rules = new List<Rule>();

        foreach (var (key, value) in rules)
        {
            foreach (var info in value)
            {
                var rule = new Rule(key, info);
                _rules.Add(rule);
            }
        }
        // Higher priority comes first, and on equal priority the longer rule comes first. The
        // indices stored in _tokenTrie and in Candidate.RuleIndex refer to this order, so the sort
        // must happen before the index is built.
        _rules.Sort((a, b) => b.Priority != a.Priority ? b.Priority - a.Priority : b.Length - a.Length);

        _automaton = new PatternAutomaton(_rules);
        _maxRuleLength = _rules.Count > 0 ? _rules.Max(r => r.Length) : 0;

        _tokenTrie = new Dictionary<RuleKey, List<int>>();
        for (int index = 0; index < _rules.Count; index++)
        {
            // Rules with no patterns are left out of the index and so never fire in RewriteLinked.
            var segment = _rules[index].Patterns.FirstOrDefault();
            if (segment == null)
            {
                continue;
            }
            // RuleKey equality compares Text and Kind, so rules that share a first pattern share
            // one entry.
            if (!_tokenTrie.TryGetValue(segment, out var entry))
            {
                _tokenTrie[segment] = entry = new List<int>();
            }
            entry.Add(index);
        }
    }

    /// <summary>
    /// With normalizeMatches, each round takes the automaton's matches, picks the one with the
    /// highest priority and then the most patterns, and replaces it; a null result ends the loop.
    /// Otherwise RewriteLinked returns a new node list that replaces OutputNodes.
    /// </summary>
    public CitationChain Apply(string input, bool advancedMatch, bool normalizeMatches = false)
    {
        CitationChain result = _tokenizer.Tokenize(input, advancedMatch);

        if (normalizeMatches)
        {
            while (true)
            {
                var options = _automaton.FindMatches(result.OutputNodes);
                if (options == null) break;

                var chosen = options.OrderByDescending(o => o.Pattern.Priority).ThenByDescending(o => o.Pattern.Length).First();
                ReplaceMatch(chosen, result.OutputNodes);
            }
        }
        else
        {
            result.OutputNodes = RewriteLinked(result.OutputNodes);
        }

        return result;
    }

    /// <summary>
    /// Each cell remembers its position in the tokenizer output, which Candidate uses to break
    /// ties; the first loop below seeds the queue with every match that starts at every node.
    /// </summary>
    private List<CitationNode> RewriteLinked(List<CitationNode> nodes)
    {
        if (nodes.Count == 0)
        {
            return nodes;
        }

        var head = new Node(nodes[0], 0);
        var tail = head;
        for (int i = 1; i < nodes.Count; i++)
        {
            var node = new Node(nodes[i], i) { Previous = tail };
            tail.Next = node;
            tail = node;
        }

        var queue = new CandidateQueue();
        for (var node = head; node != null; node = node.Next)
        {
            EnqueueCandidates(queue, node, null);
        }

        // Candidates come out best rank first, then leftmost. A candidate that shares a node with
        // an earlier merge is stale and is skipped, because IsConsumed is set on every node a
        // merge swallows.
        while (queue.Dequeue(out var candidate))
        {
            if (!candidate.IsUsable)
            {
                continue;
            }

            var matched = candidate.Nodes;
            var first = matched[0];
            var last = matched[matched.Length - 1];

            var children = new List<CitationNode>(matched.Length);
            foreach (var node in matched)
            {
                children.Add(node.Value);
            }

            // The group takes the first child's index so that later ties still order it by
            // original position, and it is spliced in between the neighbors of the matched run.
            var group = new Node(new CitationGroup(candidate.Rule.NodeType, children), first.Index)
            {
                Previous = first.Previous,
                Next = last.Next
            };
            if (first.Previous != null)
            {
                first.Previous.Next = group;
            }
            if (last.Next != null)
            {
                last.Next.Previous = group;
            }
            // A merge that swallows the head makes the group the new head, otherwise the final
            // walk would start from a consumed cell.
            if (first == head)
            {
                head = group;
            }

            foreach (var node in matched)
            {
                node.IsConsumed = true;
            }

            // Only matches that contain the new group can be new. Such a match starts at most
            // _maxRuleLength - 1 nodes before it, so the group and that many predecessors are
            // rescanned, keeping only candidates that include the group; Math.Max keeps the group
            // itself checked.
            var back = group;
            for (int step = 0; step < Math.Max(_maxRuleLength, 1) && back != null; step++)
            {
                EnqueueCandidates(queue, back, group);
                back = back.Previous;
            }
        }

        // Walking from head skips the consumed cells, since no remaining link points to them.
        var output = new List<CitationNode>();
        for (var node = head; node != null; node = node.Next)
        {
            output.Add(node.Value);
        }
        return output;
    }

    /// <summary>
    /// Looks up every rule whose first pattern could match start, tries each in full, and queues
    /// the matches; with required set, only matches that include that node are queued.
    /// </summary>
    private void EnqueueCandidates(CandidateQueue queue, Node start, Node? required)
    {
        foreach (var key in KeysFor(start.Value))
        {
            if (!_tokenTrie.TryGetValue(key, out var indices))
            {
                continue;
            }

            foreach (var index in indices)
            {
                var rule = _rules[index];
                var matched = MatchFrom(rule, start);
                if (matched == null)
                {
                    continue;
                }
                if (required == null || Array.IndexOf(matched, required) >= 0)
                {
                    queue.Enqueue(new Candidate(rule, index, matched));
                }
            }
        }
    }

    /// <summary>
    /// Produces the index keys that RuleKey.Matches would accept for this node: a group matches by
    /// label whatever the kind, so both kinds are listed, and a segment matches a Once key by its
    /// upper-cased mark name and a Recurring key by its text. Other node types get no keys.
    /// </summary>
    private static RuleKey[] KeysFor(CitationNode node)
    {
        if (node is CitationGroup group)
        {
            return new[]
            {
                new RuleKey { Text = group.Label, Kind = ReminderKind.Once },
                new RuleKey { Text = group.Label, Kind = ReminderKind.Recurring }
            };
        }
        if (node is CitationSegment segment)
        {
            return new[]
            {
                new RuleKey { Text = NameExtensions.GetName(segment.PrimaryMark).ToUpper(), Kind = ReminderKind.Once },
                new RuleKey { Text = segment.Text, Kind = ReminderKind.Recurring }
            };
        }
        return Array.Empty<RuleKey>();
    }

    /// <summary>
    /// Walks Next links one pattern at a time and returns the matched nodes in order, or null when
    /// the list ends early or a pattern fails.
    /// </summary>
    private static Node[]? MatchFrom(Rule rule, Node start)
    {
        var matched = new Node[rule.Length];
        var current = start;
        for (int i = 0; i < rule.Patterns.Count; i++)
        {
            if (current == null || !rule.Patterns[i].Matches(current.Value))
            {
                return null;
            }
            matched[i] = current;
            current = current.Next;
        }
        return matched;
    }

    /// <summary>
    /// Each round finds the first match in rule order, then leftmost, replaces it, and restarts the
    /// scan on the changed list.
    /// </summary>
    internal CitationChain Normalize(string input, bool advancedMatch)
    {
        CitationChain result = _tokenizer.Tokenize(input, advancedMatch);
        while (true)
        {
            var match = FindFirstMatch(result.OutputNodes);
            if (match == null) break;

            Replace(match, result.OutputNodes);
        }
        return result;
    }

    private RuleMatch? FindFirstMatch(List<CitationNode> tokens)
    {
        foreach (var rule in _rules)
        {
            for (int i = 0; i < tokens.Count; i++)
            {
                if (rule.MatchesAt(tokens, i))
                {
                    return new RuleMatch { Rule = rule, Start = i };
                }
            }
        }
        return null;
    }

    private void Replace(RuleMatch match, List<CitationNode> tokens)
    {
        int start = match.Start;
        var rule = match.Rule;
        var matches = ListExtensions.Slice(tokens, start, start + rule.Length);
        CitationNode q = new CitationGroup(rule.NodeType, matches);

        ListExtensions.ReplaceRange(tokens, start, start + rule.Length, q);
    }

    private void ReplaceMatch(PatternMatch match, List<CitationNode> tokens)
    {
        // The match carries its first token by reference, so its position is looked up again in
        // the current list; if that token is not found, nothing is replaced.
        int start = ListExtensions.IndexWhere(tokens, t => ReferenceEquals(t, match.StartToken));
        if (start < 0)
        {
            return;
        }

        var rule = match.Pattern;
        var matches = ListExtensions.Slice(tokens, start, start + rule.Length);
        CitationNode q = new CitationGroup(rule.NodeType, matches);

        ListExtensions.ReplaceRange(tokens, start, start + rule.Length, q);
    }

    /// <summary>
    /// Linked-list cell for RewriteLinked; IsConsumed marks cells absorbed into a group so that
    /// stale candidates holding them are dropped.
    /// </summary>
    private sealed class Node
    {
        public CitationNode Value { get; }
        public int Index { get; }
        public Node? Previous { get; set; }
        public Node? Next { get; set; }
        public bool IsConsumed { get; set; }

        public Node(CitationNode value, int index)
        {
            Value = value;
            Index = index;
        }
    }

    /// <summary>
    /// A rule match found in the linked list, kept together with the rule's rank in the sorted
    /// list.
    /// </summary>
    private readonly struct Candidate
    {
        public readonly Rule Rule;
        public readonly int RuleIndex;
        public readonly Node[] Nodes;

        public Candidate(Rule rule, int ruleIndex, Node[] nodes)
        {
            Rule = rule;
            RuleIndex = ruleIndex;
            Nodes = nodes;
        }

        public bool IsUsable
        {
            get
            {
                foreach (var node in Nodes)
                {
                    if (node.IsConsumed)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Orders by rank, lower first, and then by original position; rule 0 at position 5 comes
        /// before rule 1 at position 0.
        /// </summary>
        public bool IsBefore(Candidate other)
        {
            if (RuleIndex != other.RuleIndex)
            {
                return RuleIndex < other.RuleIndex;
            }
            return Nodes[0].Index < other.Nodes[0].Index;
        }
    }

    /// <summary>
    /// Binary min-heap stored in a list under IsBefore: the children of slot i sit at 2i + 1 and 2i
    /// + 2, so slot 0 always holds the best candidate.
    /// </summary>
    private sealed class CandidateQueue
    {
        private readonly List<Candidate> _heap = new List<Candidate>();

        public void Enqueue(Candidate candidate)
        {
            _heap.Add(candidate);
            // Sifts the new entry up while it comes before its parent; for child 4 the parent is
            // (4 - 1) / 2 = 1.
            int child = _heap.Count - 1;
            while (child > 0)
            {
                int parent = (child - 1) / 2;
                if (!_heap[child].IsBefore(_heap[parent]))
                {
                    break;
                }
                (_heap[child], _heap[parent]) = (_heap[parent], _heap[child]);
                child = parent;
            }
        }

        public bool Dequeue(out Candidate candidate)
        {
            if (_heap.Count == 0)
            {
                candidate = default;
                return false;
            }

            // Takes the root, moves the last entry to the top and sifts it down, swapping with the
            // better child until neither child comes before it.
            candidate = _heap[0];
            var last = _heap[_heap.Count - 1];
            _heap.RemoveAt(_heap.Count - 1);
            if (_heap.Count > 0)
            {
                _heap[0] = last;
                int parent = 0;
                while (true)
                {
                    int left = 2 * parent + 1;
                    int right = left + 1;
                    int best = parent;
                    if (left < _heap.Count && _heap[left].IsBefore(_heap[best]))
                    {
                        best = left;
                    }
                    if (right < _heap.Count && _heap[right].IsBefore(_heap[best]))
                    {
                        best = right;
                    }
                    if (best == parent)
                    {
                        break;
                    }
                    (_heap[parent], _heap[best]) = (_heap[best], _heap[parent]);
                    parent = best;
                }
            }
            return true;
        }
    }
}
