/*
 * Turns one line of text into an IngredientEntry2 by tokenizing it and reshaping the resulting
 * flat node list in a fixed order of passes. Labelled segments become GroupNode trees, Image nodes
 * become IngredientGroup3 nodes that absorb neighbouring nodes, and those groups are wrapped into
 * IngredientEntry2 nodes together with any connected groups that follow. The first entry found
 * then gets a Unit2 from FindUnit, and the nodes before and after it go into its Extras or
 * Instructions lists. Every helper builds its own NodeCursor over the list it is given and removes
 * what it absorbs with TakeNodes, so each pass sees the list as earlier passes left it. The unit
 * parsers at the bottom read CitationGroup children by position and label and fill the Unit2
 * fields, node lists and Sibling or Nested sub-units.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Recipes
{
    /// <summary>
    /// A single shared instance is reached through Instance, but the constructor is public, so
    /// other instances can also be created.
    /// </summary>
    public class MethodBodyRewriter : QuantityParser
    {
        /// <summary>
        /// The Lazy wrapper builds the instance on first access; with the default Lazy mode only
        /// one instance is created even when several threads race on the first access.
        /// </summary>
        public static MethodBodyRewriter Instance => _lazyInstance.Value;
        private static readonly Lazy<MethodBodyRewriter> _lazyInstance = new Lazy<MethodBodyRewriter>(() => new MethodBodyRewriter());

        /// <summary>
        /// Static, so one tokenizer object serves every MethodBodyRewriter instance and every call
        /// to RewriteMethodBody.
        /// </summary>
        private static Rewriter _tokenizer = new CustomDictionary();

        /// <summary>
        /// Returns a new or reused IngredientEntry2 on every path and never null. Each pass below
        /// resets Position to 0 and walks the list once. A pass that replaces or absorbs nodes
        /// changes the list that the later passes read, so reordering the passes changes the
        /// result.
        /// </summary>
        public IngredientEntry2 RewriteMethodBody(string text, bool ordered = true)
        {
            // The raw chain is kept and stored in line.Measure at the end; ordered is passed
            // straight through, and the third argument is always false here.
            CitationChain stLineToTokens = _tokenizer.Apply(text, ordered, false);
            // Copying OutputNodes into a new List means the rewriting below never changes the
            // chain's own node list, which is returned untouched in Measure.
            NodeCursor stParseTree = new NodeCursor(new List<CitationNode>(stLineToTokens.OutputNodes));

            // Pass 1 replaces every top-level segment with the looked-up label by a GroupNode tree
            // built from that CitationGroup.
            stParseTree.Position = 0;
            while (stParseTree.InRange())
            {
                // Matches(false) tests the chained expectation forward from Position, so only the
                // current node is checked here.
                if (stParseTree.ExpectSegment(new string[] { ResourceStrings.Lookup(68269) }).Matches(false))
                {
                    GroupNode groupNode = BuildGroupNode(stParseTree.Peek(0) as CitationGroup);
                    stParseTree.ReplaceCurrent(groupNode);
                }
                // ReplaceCurrent swaps one node for one, so the list length is unchanged and
                // stepping by one visits every node.
                stParseTree.Position += 1;
            }

            // Pass 2 turns each Image-kind node into an IngredientGroup3 and pulls the GroupNodes
            // just before it into that group.
            stParseTree.Position = 0;
            while (stParseTree.InRange())
            {
                if (stParseTree.ExpectKind(new InstructionField[] { InstructionField.Image }).Matches(false))
                {
                    IngredientGroup3 ingredientGroup = new IngredientGroup3(stParseTree.Peek(0) as CitationSegment);
                    stParseTree.ReplaceCurrent(ingredientGroup);
                    // AttachPrecedingGroups removes the absorbed GroupNodes from this same list,
                    // so the new group's index moves left by the number of nodes it pulled in.
                    AttachPrecedingGroups(stParseTree.Nodes, ingredientGroup);
                }
                stParseTree.Position += 1;
            }

            // Pass 3 runs only after pass 2 has created every IngredientGroup3, so each group
            // absorbs following nodes but stops at the next group, which matches none of
            // AttachFollowingNodes' patterns.
            stParseTree.Position = 0;
            while (stParseTree.InRange())
            {
                if (stParseTree.ExpectType(new Type[] { typeof(IngredientGroup3) }).Matches(false))
                {
                    // The absorbed nodes are removed from the list, so the next step lands on
                    // whatever followed them.
                    AttachFollowingNodes(stParseTree.Nodes, stParseTree.Peek(0) as IngredientGroup3);
                }
                stParseTree.Position += 1;
            }

            // Pass 4 wraps each IngredientGroup3 in an IngredientEntry2 and moves the
            // connector-and-group runs that follow it into that entry.
            stParseTree.Position = 0;
            while (stParseTree.InRange())
            {
                if (stParseTree.ExpectType(new Type[] { typeof(IngredientGroup3) }).Matches(false))
                {
                    IngredientEntry2 entry = new IngredientEntry2(stParseTree.Peek(0));
                    stParseTree.ReplaceCurrent(entry);
                    // Groups taken by CollectEntryNodes leave the list, so the loop never wraps
                    // them in an entry of their own. For example, group, connector, group becomes
                    // one entry holding all three nodes.
                    CollectEntryNodes(stParseTree.Nodes, entry);
                }
                stParseTree.Position += 1;
            }

            // Only the first IngredientEntry2 is used. Any later entry stays in the list and is
            // later moved into Instructions or Extras like any other node.
            IngredientEntry2 foundEntry = null;
            stParseTree.Position = 0;
            while (stParseTree.InRange())
            {
                if (stParseTree.ExpectType(new Type[] { typeof(IngredientEntry2) }).Matches(false))
                {
                    foundEntry = stParseTree.Peek(0) as IngredientEntry2;
                    break;
                }
                stParseTree.Position += 1;
            }

            IngredientEntry2 line = null;
            if (foundEntry != null)
            {
                line = foundEntry;
                // FindUnit searches the whole remaining list, not just the entry, and removes the
                // nodes it uses. It runs before the IndexOf calls below so those indices reflect
                // the shortened list.
                line.Ingredient = FindUnit(stParseTree.Nodes);
                // Called after Ingredient is assigned so the refresh sees the unit just found.
                line.RefreshLines();

                // Walks left from the node before the entry. Each TakeNodes removes the node at
                // Position and the step back reaches its left neighbour, so Extras receives the
                // nodes nearest-first. For example, a, b, entry puts b and then a into Extras, and
                // the walk ends when Position drops to -1.
                stParseTree.Position = stParseTree.Nodes.IndexOf(line) - 1;
                while (stParseTree.InRange())
                {
                    line.Extras.AddRange(stParseTree.TakeNodes(1, false));
                    stParseTree.Position -= 1;
                }

                // Scans Extras only, so a mark is recognised only if it appears before the entry
                // in the original line.
                bool hasStartMark = false;
                bool hasEndMark = false;
                foreach (CitationNode extra in line.Extras)
                {
                    CitationSegment segment = extra as CitationSegment;
                    if (segment != null)
                    {
                        // Text comparison is an exact string equality against the looked-up mark.
                        if (segment.Text == ResourceStrings.Lookup(86815))
                        {
                            hasStartMark = true;
                        }
                        else if (segment.Text == ResourceStrings.Lookup(86806))
                        {
                            hasEndMark = true;
                        }
                    }
                }

                // Position never moves in this loop. Each TakeNodes removes the node at Position,
                // so the loop ends only once the list has no node left at that index.
                stParseTree.Position = stParseTree.Nodes.IndexOf(line) + 1;
                while (stParseTree.InRange())
                {
                    // The flags are fixed before the loop, so the whole tail goes to one list. A
                    // start mark without an end mark before the entry sends every following node
                    // to Extras; any other combination, including both marks or neither, sends
                    // them to Instructions.
                    if (hasStartMark && !hasEndMark)
                    {
                        line.Extras.AddRange(stParseTree.TakeNodes(1, false));
                    }
                    else
                    {
                        line.Instructions.AddRange(stParseTree.TakeNodes(1, false));
                    }
                }
            }
            else
            {
                // No entry was formed, so the line gets an empty entry and the whole list is
                // treated as Extras, possibly minus the nodes taken by a unit.
                line = new IngredientEntry2(null);
                // A snapshot of the list before FindUnit removes anything, so the nodes can be put
                // back.
                List<CitationNode> originalNodes = new List<CitationNode>(stParseTree.Nodes);
                Unit2 unit = FindUnit(stParseTree.Nodes);
                // If a unit has neither Quantity nor Margin and FindUnit took every node, the unit
                // is dropped and the nodes are restored. For example, a line made only of one
                // Length segment becomes a unit holding just Plural, and that segment ends up in
                // Extras instead of Ingredient.
                if (unit != null && unit.Quantity == null && unit.Margin == null && stParseTree.Nodes.Count == 0)
                {
                    stParseTree.Nodes.Clear();
                    stParseTree.Nodes.AddRange(originalNodes);
                }
                else
                {
                    // Unit may still be null here, in which case Ingredient is set to null.
                    line.Ingredient = unit;
                }
                line.RefreshLines();

                // Takes every remaining node in order, left to right, since each TakeNodes shifts
                // the next node into Position 0.
                stParseTree.Position = 0;
                while (stParseTree.InRange())
                {
                    line.Extras.AddRange(stParseTree.TakeNodes(1, false));
                }
            }

            // Measure holds the original token chain, whose OutputNodes were copied and never
            // modified.
            line.Measure = stLineToTokens;
            return line;
        }

        /// <summary>
        /// Moves GroupNodes that appear before ingredientGroup into its Children, scanning leftward
        /// until a stop node. Nodes that are neither GroupNodes nor stop nodes are skipped and left
        /// in the list.
        /// </summary>
        private void AttachPrecedingGroups(List<CitationNode> nodes, IngredientGroup3 ingredientGroup)
        {
            NodeCursor cursor = new NodeCursor(nodes);
            // Starts just left of the group; if the group is first in the list, Position is -1 and
            // the loop body never runs.
            cursor.Position = cursor.Nodes.IndexOf(ingredientGroup) - 1;
            while (cursor.InRange())
            {
                if (cursor.ExpectType(new Type[] { typeof(GroupNode) }).Matches(false))
                {
                    // Inserting at the front while walking leftward keeps the original
                    // left-to-right order. For example, g1, x, g2, group gives Children starting
                    // g1, g2, with x left in place.
                    ingredientGroup.Children.Insert(0, cursor.Peek(0));
                    // Removing the node at Position leaves the step back to Position - 1 pointing
                    // at the node that stood just left of the removed one.
                    cursor.TakeNodes(1, false);
                }
                else if (cursor.ExpectType(new Type[] { typeof(IngredientGroup3) }).Matches(false)
                    || cursor.ExpectKind(new InstructionField[] { InstructionField.Length }).Matches(false)
                    || cursor.ExpectText(new string[] { ResourceStrings.Lookup(86392) }).Matches(false))
                {
                    // Another IngredientGroup3, a Length node or the looked-up text ends the scan,
                    // so a group never takes GroupNodes lying beyond one of these.
                    break;
                }
                cursor.Position -= 1;
            }
        }

        /// <summary>
        /// Absorbs the run of nodes following ingredientGroup, putting GroupNodes in Children and
        /// segments in Items, and stops at the first node that fits none of the patterns. Position
        /// stays fixed because each absorbed node is removed and the next one slides into place.
        /// </summary>
        private void AttachFollowingNodes(List<CitationNode> nodes, IngredientGroup3 ingredientGroup)
        {
            NodeCursor cursor = new NodeCursor(nodes);
            cursor.Position = cursor.Nodes.IndexOf(ingredientGroup) + 1;
            while (cursor.InRange())
            {
                // The stop test runs before any absorption. A separator text followed by a Length
                // and an Instruction node, optionally with a GroupNode after the separator, is
                // left outside the group, so that separator is never taken by the
                // separator-plus-GroupNode branch below.
                if (cursor.ExpectText(new string[] { ResourceStrings.Lookup(86374), ResourceStrings.Lookup(86282) })
                        .ExpectKind(new InstructionField[] { InstructionField.Length })
                        .ExpectKind(new InstructionField[] { InstructionField.Instruction })
                        .Matches(false)
                    || cursor.ExpectText(new string[] { ResourceStrings.Lookup(86374), ResourceStrings.Lookup(86282) })
                        .ExpectType(new Type[] { typeof(GroupNode) })
                        .ExpectKind(new InstructionField[] { InstructionField.Length })
                        .ExpectKind(new InstructionField[] { InstructionField.Instruction })
                        .Matches(false))
                {
                    break;
                }

                if (cursor.ExpectType(new Type[] { typeof(GroupNode) }).Matches(false))
                {
                    // Only the GroupNode is taken here; the node after it is examined on the next
                    // iteration.
                    ingredientGroup.Children.AddRange(cursor.TakeNodes(1, false));
                }
                else if (cursor.ExpectText(new string[] { ResourceStrings.Lookup(86374), ResourceStrings.Lookup(86282) })
                    .ExpectType(new Type[] { typeof(GroupNode) })
                    .Matches(false))
                {
                    // Takes the separator text together with the GroupNode after it, so both go
                    // into Children.
                    ingredientGroup.Children.AddRange(cursor.TakeNodes(2, false));
                }
                else if (cursor.ExpectKind(new InstructionField[] { InstructionField.Image }).Matches(false))
                {
                    // LINQ's Cast throws InvalidCastException if a taken node is not a
                    // CitationSegment, so these branches assume the matched nodes are segments.
                    ingredientGroup.Items.AddRange(cursor.TakeNodes(1, false).Cast<CitationSegment>());
                }
                else if (cursor.ExpectKind(new InstructionField[] { InstructionField.Length }).Matches(false))
                {
                    ingredientGroup.Items.AddRange(cursor.TakeNodes(1, false).Cast<CitationSegment>());
                }
                else if (cursor.ExpectText(new string[] { ResourceStrings.Lookup(86492) })
                    .ExpectKind(new InstructionField[] { InstructionField.Length })
                    .Matches(false))
                {
                    // Two nodes, a looked-up text and then a Length segment, go into Items
                    // together.
                    ingredientGroup.Items.AddRange(cursor.TakeNodes(2, false).Cast<CitationSegment>());
                }
                else
                {
                    // The last accepted form is three nodes: a looked-up text, a Length node and
                    // another looked-up text. Anything else ends the run.
                    if (!cursor.ExpectText(new string[] { ResourceStrings.Lookup(86473) })
                        .ExpectKind(new InstructionField[] { InstructionField.Length })
                        .ExpectText(new string[] { ResourceStrings.Lookup(86471) })
                        .Matches(false))
                    {
                        break;
                    }
                    ingredientGroup.Items.AddRange(cursor.TakeNodes(3, false).Cast<CitationSegment>());
                }
            }
        }

        /// <summary>
        /// Appends to entry.Nodes the connector-and-IngredientGroup3 runs that directly follow the
        /// entry. Each branch is tried in order and the first that fits decides how many nodes are
        /// taken. The scan stops at the first node that starts none of these forms.
        /// </summary>
        private void CollectEntryNodes(List<CitationNode> nodes, IngredientEntry2 entry)
        {
            NodeCursor cursor = new NodeCursor(nodes);
            cursor.Position = cursor.Nodes.IndexOf(entry) + 1;
            while (cursor.InRange())
            {
                // Any one of eight connector texts followed by a group takes two nodes.
                if (cursor.ExpectText(new string[] { ResourceStrings.Lookup(86406), ResourceStrings.Lookup(86402), ResourceStrings.Lookup(86085), ResourceStrings.Lookup(93559), ResourceStrings.Lookup(93557), ResourceStrings.Lookup(93550), ResourceStrings.Lookup(93549), ResourceStrings.Lookup(93547) })
                    .ExpectType(new Type[] { typeof(IngredientGroup3) })
                    .Matches(false))
                {
                    // Position is not advanced; TakeNodes shortens the list so the next candidate
                    // is already at Position.
                    entry.Nodes.AddRange(cursor.TakeNodes(2, false));
                }
                else if (cursor.ExpectText(new string[] { ResourceStrings.Lookup(93549) })
                    .ExpectText(new string[] { ResourceStrings.Lookup(86406), ResourceStrings.Lookup(86402), ResourceStrings.Lookup(93559), ResourceStrings.Lookup(93557) })
                    .ExpectType(new Type[] { typeof(IngredientGroup3) })
                    .Matches(false))
                {
                    // Reached only when the single connector that also appears in the first list
                    // is followed by a second connector rather than by a group, for example
                    // connector, connector, group. All three nodes are taken.
                    entry.Nodes.AddRange(cursor.TakeNodes(3, false));
                }
                else if (cursor.ExpectText(new string[] { ResourceStrings.Lookup(93543) })
                    .ExpectText(new string[] { ResourceStrings.Lookup(86085) })
                    .ExpectType(new Type[] { typeof(IngredientGroup3) })
                    .Matches(false))
                {
                    // A different two-connector lead-in followed by a group also takes three
                    // nodes.
                    entry.Nodes.AddRange(cursor.TakeNodes(3, false));
                }
                else if (cursor.ExpectText(new string[] { ResourceStrings.Lookup(93541) })
                    .ExpectType(new Type[] { typeof(IngredientGroup3) })
                    .ExpectText(new string[] { ResourceStrings.Lookup(93539) })
                    .Matches(false))
                {
                    // A group framed by an opening text before it and a closing text after it is
                    // taken as three nodes.
                    entry.Nodes.AddRange(cursor.TakeNodes(3, false));
                }
                else if (cursor.ExpectText(new string[] { ResourceStrings.Lookup(93541) })
                    .ExpectText(new string[] { ResourceStrings.Lookup(86402) })
                    .ExpectType(new Type[] { typeof(IngredientGroup3) })
                    .ExpectText(new string[] { ResourceStrings.Lookup(93539) })
                    .Matches(false))
                {
                    // Same framing with an extra connector between the opening text and the group,
                    // taking four nodes.
                    entry.Nodes.AddRange(cursor.TakeNodes(4, false));
                }
                else
                {
                    // A bare IngredientGroup3 right after the entry or after an earlier run is
                    // also absorbed; any other node stops the scan.
                    if (!cursor.ExpectType(new Type[] { typeof(IngredientGroup3) }).Matches(false))
                    {
                        break;
                    }
                    entry.Nodes.AddRange(cursor.TakeNodes(1, false));
                }
            }
        }

        /// <summary>
        /// Tries three searches in order and returns the first non-null result, or null if all
        /// fail. A consuming search tests only the first node, then the last node is tested, and
        /// finally a non-consuming scan tries every position. The first two remove the nodes they
        /// use from the list.
        /// </summary>
        private Unit2 FindUnit(List<CitationNode> nodes)
        {
            Unit2 unit = FindLeadingUnit(nodes, true);
            if (unit == null)
            {
                unit = FindTrailingUnit(nodes);
            }
            if (unit == null)
            {
                unit = FindLeadingUnit(nodes, false);
            }
            return unit;
        }

        /// <summary>
        /// Builds a Unit2 from a known pattern. With consume true, only the node at Position 0 is
        /// tested and the matched nodes are removed. With consume false, every position is tested
        /// against the first nine patterns and their nodes stay in the list. Longer patterns ending
        /// in the looked-up trailing text are tried before the same segment alone, so the trailing
        /// text is taken together with the segment when present.
        /// </summary>
        private Unit2 FindLeadingUnit(List<CitationNode> nodes, bool consume)
        {
            Unit2 unit = null;
            NodeCursor cursor = new NodeCursor(nodes);
            cursor.Position = 0;
            while (cursor.InRange())
            {
                if (cursor.ExpectSegment(new string[] { ResourceStrings.Lookup(93537) }).ExpectText(new string[] { ResourceStrings.Lookup(93013) }).Matches(false))
                {
                    // The segment match is on a CitationGroup, so the cast gives the group whose
                    // children ParseCompoundUnit reads.
                    unit = ParseCompoundUnit(cursor.Peek(0) as CitationGroup);
                    if (consume)
                    {
                        cursor.TakeNodes(2, false);
                    }
                    break;
                }
                if (cursor.ExpectSegment(new string[] { ResourceStrings.Lookup(93537) }).Matches(false))
                {
                    unit = ParseCompoundUnit(cursor.Peek(0) as CitationGroup);
                    if (consume)
                    {
                        cursor.TakeNodes(1, false);
                    }
                    break;
                }
                if (cursor.ExpectSegment(new string[] { ResourceStrings.Lookup(92999) }).Matches(false))
                {
                    unit = ParseNestedMeasure(cursor.Peek(0) as CitationGroup);
                    if (consume)
                    {
                        cursor.TakeNodes(1, false);
                    }
                    break;
                }
                if (cursor.ExpectSegment(new string[] { ResourceStrings.Lookup(92995) }).Matches(false))
                {
                    unit = ParseNestedPluralMeasure(cursor.Peek(0) as CitationGroup);
                    if (consume)
                    {
                        cursor.TakeNodes(1, false);
                    }
                    break;
                }
                if (cursor.ExpectSegment(new string[] { ResourceStrings.Lookup(93055) }).ExpectText(new string[] { ResourceStrings.Lookup(93013) }).Matches(false))
                {
                    unit = ParseMeasure(cursor.Peek(0) as CitationGroup);
                    if (consume)
                    {
                        cursor.TakeNodes(2, false);
                    }
                    break;
                }
                if (cursor.ExpectSegment(new string[] { ResourceStrings.Lookup(93055) }).Matches(false))
                {
                    unit = ParseMeasure(cursor.Peek(0) as CitationGroup);
                    if (consume)
                    {
                        cursor.TakeNodes(1, false);
                    }
                    break;
                }
                if (cursor.ExpectSegment(new string[] { ResourceStrings.Lookup(93050) }).ExpectText(new string[] { ResourceStrings.Lookup(93013) }).Matches(false))
                {
                    unit = ParsePluralMeasure(cursor.Peek(0) as CitationGroup);
                    if (consume)
                    {
                        cursor.TakeNodes(2, false);
                    }
                    break;
                }
                if (cursor.ExpectSegment(new string[] { ResourceStrings.Lookup(93050) }).Matches(false))
                {
                    unit = ParsePluralMeasure(cursor.Peek(0) as CitationGroup);
                    if (consume)
                    {
                        cursor.TakeNodes(1, false);
                    }
                    break;
                }
                if (cursor.ExpectSegment(new string[] { ResourceStrings.Lookup(93049) }).ExpectText(new string[] { ResourceStrings.Lookup(93013) }).Matches(false))
                {
                    CitationGroup amountGroup = cursor.Peek(0) as CitationGroup;
                    // A bare amount gives a unit with only a Quantity, recording the amount group
                    // in QuantityNode and FirstGroup.
                    unit = new Unit2(ParseAmount(amountGroup), null);
                    unit.QuantityNode = amountGroup;
                    unit.FirstGroup.Add(amountGroup);
                    if (consume)
                    {
                        cursor.TakeNodes(2, false);
                    }
                    break;
                }
                // This and all later patterns require consume, so the non-consuming scan never
                // builds a unit from a bare amount segment without trailing text, an ingredient
                // segment, or a loose Length, Temperature or GroupNode node.
                if (consume && cursor.ExpectSegment(new string[] { ResourceStrings.Lookup(93049) }).Matches(false))
                {
                    CitationGroup amountGroup = cursor.Peek(0) as CitationGroup;
                    unit = new Unit2(ParseAmount(amountGroup), null);
                    unit.QuantityNode = amountGroup;
                    unit.FirstGroup.Add(amountGroup);
                    cursor.TakeNodes(1, false);
                    break;
                }
                if (consume && cursor.ExpectSegment(new string[] { ResourceStrings.Lookup(93044) }).Matches(false))
                {
                    unit = BuildIngredient(cursor.Peek(0) as CitationGroup);
                    cursor.TakeNodes(1, false);
                    break;
                }
                if (consume && cursor.ExpectKind(new InstructionField[] { InstructionField.Length }).ExpectText(new string[] { ResourceStrings.Lookup(93013) }).Matches(false))
                {
                    CitationSegment segment = cursor.Peek(0) as CitationSegment;
                    unit = new Unit2(null, null);
                    // A loose Length segment fills only the plural-side fields and leaves Quantity
                    // null.
                    unit.Plural = segment.Text;
                    unit.PluralNode = segment;
                    unit.SecondGroup.Add(segment);
                    cursor.TakeNodes(2, false);
                    break;
                }
                if (consume && cursor.ExpectKind(new InstructionField[] { InstructionField.Length }).Matches(false))
                {
                    CitationSegment segment = cursor.Peek(0) as CitationSegment;
                    unit = new Unit2(null, null);
                    unit.Plural = segment.Text;
                    unit.PluralNode = segment;
                    unit.SecondGroup.Add(segment);
                    cursor.TakeNodes(1, false);
                    break;
                }
                if (consume && cursor.ExpectKind(new InstructionField[] { InstructionField.Temperature }).ExpectText(new string[] { ResourceStrings.Lookup(93013) }).Matches(false))
                {
                    CitationSegment segment = cursor.Peek(0) as CitationSegment;
                    unit = new Unit2(null, null);
                    // A loose Temperature segment fills Singular instead of Plural.
                    unit.Singular = segment.Text;
                    unit.SingularNode = segment;
                    unit.SecondGroup.Add(segment);
                    cursor.TakeNodes(2, false);
                    break;
                }
                if (consume && cursor.ExpectKind(new InstructionField[] { InstructionField.Temperature }).Matches(false))
                {
                    CitationSegment segment = cursor.Peek(0) as CitationSegment;
                    unit = new Unit2(null, null);
                    unit.Singular = segment.Text;
                    unit.SingularNode = segment;
                    unit.SecondGroup.Add(segment);
                    cursor.TakeNodes(1, false);
                    break;
                }
                if (consume && cursor.ExpectType(new Type[] { typeof(GroupNode) }).ExpectKind(new InstructionField[] { InstructionField.Length }).ExpectText(new string[] { ResourceStrings.Lookup(93013) }).Matches(false))
                {
                    GroupNode groupNode = cursor.Peek(0) as GroupNode;
                    CitationSegment segment = cursor.Peek(1) as CitationSegment;
                    unit = new Unit2(null, null);
                    // The GroupNode's Head supplies the Annotation and the following Length
                    // segment supplies Plural; both nodes are recorded in SecondGroup.
                    unit.Annotation = groupNode.Head.Text;
                    unit.PrefixNode = groupNode.Head;
                    unit.SecondGroup.Add(groupNode.Head);
                    unit.Plural = segment.Text;
                    unit.PluralNode = segment;
                    unit.SecondGroup.Add(segment);
                    cursor.TakeNodes(3, false);
                    break;
                }
                if (consume && cursor.ExpectType(new Type[] { typeof(GroupNode) }).ExpectKind(new InstructionField[] { InstructionField.Length }).Matches(false))
                {
                    GroupNode groupNode = cursor.Peek(0) as GroupNode;
                    CitationSegment segment = cursor.Peek(1) as CitationSegment;
                    unit = new Unit2(null, null);
                    unit.Annotation = groupNode.Head.Text;
                    unit.PrefixNode = groupNode.Head;
                    unit.SecondGroup.Add(groupNode.Head);
                    unit.Plural = segment.Text;
                    unit.PluralNode = segment;
                    unit.SecondGroup.Add(segment);
                    cursor.TakeNodes(2, false);
                    break;
                }
                if (consume)
                {
                    // In consuming mode a first node that fits no pattern ends the search, so only
                    // Position 0 is ever examined.
                    break;
                }
                cursor.Position += 1;
            }

            // Runs for any found unit without a Sibling, whatever consume is. It scans the whole
            // list and removes the nodes it uses, even in the non-consuming search.
            if (unit != null && unit.Sibling == null)
            {
                cursor.Position = 0;
                while (cursor.InRange())
                {
                    // The three-node form with a leading text is tested before the two-node form
                    // at each position, so its leading text is removed along with the rest.
                    if (cursor.ExpectText(new string[] { ResourceStrings.Lookup(93043), ResourceStrings.Lookup(93041) })
                        .ExpectText(new string[] { ResourceStrings.Lookup(93092) })
                        .ExpectSegment(new string[] { ResourceStrings.Lookup(93055) })
                        .Matches(false))
                    {
                        // The measure is the third node of the match, at offset 2 from Position.
                        unit.Sibling = ParseMeasure(cursor.Peek(2) as CitationGroup);
                        cursor.TakeNodes(3, false);
                        break;
                    }
                    if (cursor.ExpectText(new string[] { ResourceStrings.Lookup(93092) })
                        .ExpectSegment(new string[] { ResourceStrings.Lookup(93055) })
                        .Matches(false))
                    {
                        unit.Sibling = ParseMeasure(cursor.Peek(1) as CitationGroup);
                        cursor.TakeNodes(2, false);
                        break;
                    }
                    cursor.Position += 1;
                }
            }
            return unit;
        }

        /// <summary>
        /// Examines only the tail of the list. Single-node patterns are tested at the last node,
        /// and with Matches(true) the chained pattern is aligned so its final element sits at the
        /// last node. This is why the parsers read the first measure through negative Peek offsets
        /// and TakeNodes(n, true) removes the n nodes ending there.
        /// </summary>
        private Unit2 FindTrailingUnit(List<CitationNode> nodes)
        {
            Unit2 unit = null;
            NodeCursor cursor = new NodeCursor(nodes);
            // For an empty list this is -1.
            cursor.Position = cursor.Nodes.Count - 1;
            if (cursor.ExpectSegment(new string[] { ResourceStrings.Lookup(91670) }).Matches(false))
            {
                unit = ParseCompoundUnit(cursor.Peek(0) as CitationGroup);
                cursor.TakeNodes(1, false);
            }
            else if (cursor.ExpectSegment(new string[] { ResourceStrings.Lookup(91869) }).Matches(false))
            {
                unit = ParseNestedMeasure(cursor.Peek(0) as CitationGroup);
                cursor.TakeNodes(1, false);
            }
            else if (cursor.ExpectSegment(new string[] { ResourceStrings.Lookup(91883) }).Matches(false))
            {
                unit = ParseNestedPluralMeasure(cursor.Peek(0) as CitationGroup);
                cursor.TakeNodes(1, false);
            }
            else if (cursor.ExpectText(new string[] { ResourceStrings.Lookup(91415), ResourceStrings.Lookup(91413) })
                .ExpectSegment(new string[] { ResourceStrings.Lookup(91411) })
                .Matches(true))
            {
                // The amount group is the final node, at Peek(0); the preceding text is removed
                // along with it.
                CitationGroup amountGroup = cursor.Peek(0) as CitationGroup;
                unit = new Unit2(ParseAmount(amountGroup), null);
                unit.QuantityNode = amountGroup;
                unit.FirstGroup.Add(amountGroup);
                cursor.TakeNodes(2, true);
            }
            else if (cursor.ExpectText(new string[] { ResourceStrings.Lookup(91415), ResourceStrings.Lookup(91413) })
                .ExpectSegment(new string[] { ResourceStrings.Lookup(91670) })
                .Matches(true))
            {
                unit = ParseCompoundUnit(cursor.Peek(0) as CitationGroup);
                cursor.TakeNodes(2, true);
            }
            else if (cursor.ExpectText(new string[] { ResourceStrings.Lookup(91415), ResourceStrings.Lookup(91413) })
                .ExpectSegment(new string[] { ResourceStrings.Lookup(91440) })
                .ExpectText(new string[] { ResourceStrings.Lookup(179775) })
                .ExpectSegment(new string[] { ResourceStrings.Lookup(91440) })
                .Matches(true))
            {
                // For text, measure, text, measure the nodes sit at offsets -3 to 0, so Peek(-2)
                // is the first measure and Peek(0) the second, which becomes Sibling.
                unit = ParseMeasure(cursor.Peek(-2) as CitationGroup);
                unit.Sibling = ParseMeasure(cursor.Peek(0) as CitationGroup);
                cursor.TakeNodes(4, true);
            }
            else if (cursor.ExpectText(new string[] { ResourceStrings.Lookup(91415), ResourceStrings.Lookup(91413) })
                .ExpectSegment(new string[] { ResourceStrings.Lookup(91440) })
                .ExpectText(new string[] { ResourceStrings.Lookup(91415), ResourceStrings.Lookup(91413) })
                .ExpectText(new string[] { ResourceStrings.Lookup(179775) })
                .ExpectSegment(new string[] { ResourceStrings.Lookup(91440) })
                .Matches(true))
            {
                // The five-node form has an extra text between the first measure and the joining
                // text, so the first measure sits at Peek(-3).
                unit = ParseMeasure(cursor.Peek(-3) as CitationGroup);
                unit.Sibling = ParseMeasure(cursor.Peek(0) as CitationGroup);
                cursor.TakeNodes(5, true);
            }
            else if (cursor.ExpectText(new string[] { ResourceStrings.Lookup(91415), ResourceStrings.Lookup(91413) })
                .ExpectSegment(new string[] { ResourceStrings.Lookup(91440) })
                .Matches(true))
            {
                // Tested only after the four- and five-node forms, because those forms end in the
                // same text-plus-measure tail and would otherwise be cut short here.
                unit = ParseMeasure(cursor.Peek(0) as CitationGroup);
                cursor.TakeNodes(2, true);
            }
            else if (cursor.ExpectText(new string[] { ResourceStrings.Lookup(91415), ResourceStrings.Lookup(91413) })
                .ExpectSegment(new string[] { ResourceStrings.Lookup(179768) })
                .Matches(true))
            {
                unit = ParsePluralMeasure(cursor.Peek(0) as CitationGroup);
                cursor.TakeNodes(2, true);
            }
            return unit;
        }

        /// <summary>
        /// Builds a GroupNode tree from a CitationGroup's child groups, choosing by Label. One
        /// label gives a TextNode, two labels give a nested GroupNode, one recurses into another
        /// full GroupNode, and one flattens its text nodes into this node. Segment children and
        /// other labels are ignored.
        /// </summary>
        private GroupNode BuildGroupNode(CitationGroup group)
        {
            GroupNode groupNode = new GroupNode(group);
            foreach (CitationNode child in group.Children)
            {
                CitationGroup childGroup = child as CitationGroup;
                if (childGroup != null)
                {
                    if (childGroup.Label == ResourceStrings.Lookup(179702))
                    {
                        TextNode textNode = BuildTextNode(childGroup);
                        groupNode.Children.Add(textNode);
                    }
                    else if (childGroup.Label == ResourceStrings.Lookup(179701) || childGroup.Label == ResourceStrings.Lookup(179634))
                    {
                        GroupNode nestedNode = BuildNestedGroupNode(childGroup);
                        groupNode.Children.Add(nestedNode);
                    }
                    else if (childGroup.Label == ResourceStrings.Lookup(179300))
                    {
                        GroupNode innerNode = BuildGroupNode(childGroup);
                        groupNode.Children.Add(innerNode);
                    }
                    else if (childGroup.Label == ResourceStrings.Lookup(179177))
                    {
                        AddTextNodes(childGroup, groupNode);
                    }
                }
            }
            return groupNode;
        }

        /// <summary>
        /// Like BuildGroupNode but one level only. One group label sets Kind to Online, and child
        /// groups become TextNodes or are flattened through AddTextNodes.
        /// </summary>
        private GroupNode BuildNestedGroupNode(CitationGroup group)
        {
            GroupNode groupNode = new GroupNode(group);
            if (group.Label == ResourceStrings.Lookup(178811))
            {
                groupNode.Kind = ConnectionState2.Online;
            }
            foreach (CitationNode child in group.Children)
            {
                CitationGroup childGroup = child as CitationGroup;
                if (childGroup != null)
                {
                    if (childGroup.Label == ResourceStrings.Lookup(178802))
                    {
                        TextNode textNode = BuildTextNode(childGroup);
                        groupNode.Children.Add(textNode);
                    }
                    else if (childGroup.Label == ResourceStrings.Lookup(178801))
                    {
                        AddTextNodes(childGroup, groupNode);
                    }
                }
            }
            return groupNode;
        }

        /// <summary>
        /// Adds TextNodes straight into target, recursing through child groups with one label.
        /// However deep those groups nest, their text nodes land side by side in target.Children.
        /// </summary>
        private void AddTextNodes(CitationGroup group, GroupNode target)
        {
            foreach (CitationNode child in group.Children)
            {
                CitationGroup childGroup = child as CitationGroup;
                if (childGroup != null)
                {
                    if (childGroup.Label == ResourceStrings.Lookup(178713))
                    {
                        TextNode textNode = BuildTextNode(childGroup);
                        target.Children.Add(textNode);
                    }
                    else if (childGroup.Label == ResourceStrings.Lookup(178703))
                    {
                        AddTextNodes(childGroup, target);
                    }
                }
            }
        }

        /// <summary>
        /// Each matching child overwrites Name, so the last Weight segment or labelled group in
        /// child order decides it. With no match, Name is left as TextNode's default.
        /// </summary>
        private TextNode BuildTextNode(CitationGroup group)
        {
            TextNode textNode = new TextNode();
            foreach (CitationNode child in group.Children)
            {
                CitationSegment segment = child as CitationSegment;
                if (segment != null)
                {
                    if (segment.PrimaryMark == InstructionField.Weight)
                    {
                        textNode.Name = segment.Text;
                    }
                }
                else
                {
                    CitationGroup childGroup = child as CitationGroup;
                    if (childGroup != null)
                    {
                        if (childGroup.Label == ResourceStrings.Lookup(178698))
                        {
                            textNode.Name = FormatAmountName(childGroup);
                        }
                        else if (childGroup.Label == ResourceStrings.Lookup(178750))
                        {
                            textNode.Name = childGroup.Text;
                        }
                        else if (childGroup.Label == ResourceStrings.Lookup(177123))
                        {
                            textNode.Name = childGroup.Text;
                        }
                    }
                }
            }
            return textNode;
        }

        /// <summary>
        /// Reads only the first child as the amount and appends the looked-up suffix to the
        /// amount's ToString text.
        /// </summary>
        private string FormatAmountName(CitationGroup group)
        {
            return ParseAmount(group.Children[0] as CitationGroup).ToString() + ResourceStrings.Lookup(177033);
        }

        /// <summary>
        /// Reads the children in order; some labels create or replace the unit, others attach to
        /// the current one. The attaching labels and Length segments assume an earlier child
        /// already set unit. A later creating child discards what earlier children set, so the last
        /// creating child wins.
        /// </summary>
        private Unit2 ParseCompoundUnit(CitationGroup group)
        {
            Unit2 unit = null;
            foreach (CitationNode child in group.Children)
            {
                CitationGroup childGroup = child as CitationGroup;
                if (childGroup != null)
                {
                    if (childGroup.Label == ResourceStrings.Lookup(177082))
                    {
                        // An amount child starts a fresh unit holding only Quantity.
                        unit = new Unit2(null, null);
                        unit.Quantity = ParseAmount(childGroup);
                        unit.QuantityNode = childGroup;
                        unit.FirstGroup.Add(childGroup);
                    }
                    else if (childGroup.Label == ResourceStrings.Lookup(177072))
                    {
                        // A nested measure goes into Nested; its node is recorded in
                        // OptionalNodes, not FirstGroup or SecondGroup.
                        unit.Nested = ParseNestedMeasure(childGroup);
                        unit.OptionalNodes.Add(childGroup);
                    }
                    else if (childGroup.Label == ResourceStrings.Lookup(177068))
                    {
                        if (unit == null)
                        {
                            // The same label serves as the base measure when it comes first and as
                            // Nested when a unit already exists.
                            unit = ParseMeasure(childGroup);
                        }
                        else
                        {
                            unit.Nested = ParseMeasure(childGroup);
                            unit.OptionalNodes.Add(childGroup);
                        }
                    }
                    else if (childGroup.Label == ResourceStrings.Lookup(177058))
                    {
                        // Replaces any unit built so far.
                        unit = ParsePluralMeasure(childGroup);
                    }
                    else if (childGroup.Label == ResourceStrings.Lookup(177057))
                    {
                        unit = BuildIngredient(childGroup);
                    }
                    else if (childGroup.Label == ResourceStrings.Lookup(176726))
                    {
                        unit.Nested = ParseNestedPluralMeasure(childGroup);
                        unit.OptionalNodes.Add(childGroup);
                    }
                    else if (childGroup.Label == ResourceStrings.Lookup(176716))
                    {
                        // The annotation group's text becomes Annotation and the group is kept as
                        // PrefixNode.
                        unit.Annotation = childGroup.Text;
                        unit.PrefixNode = childGroup;
                        unit.SecondGroup.Add(childGroup);
                    }
                }
                else
                {
                    CitationSegment segment = child as CitationSegment;
                    if (segment != null && segment.PrimaryMark == InstructionField.Length)
                    {
                        // A Length segment sets Plural on the current unit and overwrites any
                        // earlier one.
                        unit.Plural = segment.Text;
                        unit.PluralNode = segment;
                        unit.SecondGroup.Add(segment);
                    }
                }
            }
            return unit;
        }

        /// <summary>
        /// Returns ParseMeasure of the first child group with the looked-up label, or null if there
        /// is none.
        /// </summary>
        private Unit2 ParseNestedMeasure(CitationGroup group)
        {
            foreach (CitationNode child in group.Children)
            {
                CitationGroup childGroup = child as CitationGroup;
                if (childGroup != null && childGroup.Label == ResourceStrings.Lookup(176741))
                {
                    return ParseMeasure(childGroup);
                }
            }
            return null;
        }

        /// <summary>
        /// Same lookup as ParseNestedMeasure with a different label, parsing through
        /// ParsePluralMeasure.
        /// </summary>
        private Unit2 ParseNestedPluralMeasure(CitationGroup group)
        {
            foreach (CitationNode child in group.Children)
            {
                CitationGroup childGroup = child as CitationGroup;
                if (childGroup != null && childGroup.Label == ResourceStrings.Lookup(176662))
                {
                    return ParsePluralMeasure(childGroup);
                }
            }
            return null;
        }

        /// <summary>
        /// Reads a measure group by child position. Child 0 gives the base unit, either from
        /// BuildIngredient or as a Quantity. Child 1 gives Singular or Annotation, and the later
        /// children depend on how many there are: a third Temperature segment, a Sibling amount and
        /// unit, or a Nested amount and unit. Later children assume child 0 produced a unit.
        /// </summary>
        private Unit2 ParseMeasure(CitationGroup group)
        {
            Unit2 unit = null;
            CitationGroup firstGroup = group.Children[0] as CitationGroup;
            if (firstGroup != null)
            {
                if (firstGroup.Label == ResourceStrings.Lookup(176650))
                {
                    unit = BuildIngredient(firstGroup);
                }
                else if (firstGroup.Label == ResourceStrings.Lookup(176702))
                {
                    unit = new Unit2(null, null);
                    unit.Quantity = ParseAmount(firstGroup);
                    unit.QuantityNode = firstGroup;
                    unit.FirstGroup.Add(firstGroup);
                }
            }

            // The second child is recorded in SecondGroup even when it matches none of the cases.
            if (group.Children.Count >= 2)
            {
                CitationNode second = group.Children[1];
                CitationSegment secondSegment = second as CitationSegment;
                if (secondSegment != null)
                {
                    if (secondSegment.PrimaryMark == InstructionField.Temperature)
                    {
                        unit.Singular = secondSegment.Text;
                        unit.SingularNode = secondSegment;
                    }
                    else if (secondSegment.PrimaryMark == InstructionField.Instruction)
                    {
                        unit.Annotation = secondSegment.Text;
                        unit.PrefixNode = secondSegment;
                    }
                }
                else
                {
                    CitationGroup secondGroup = second as CitationGroup;
                    if (secondGroup != null && secondGroup.Label == ResourceStrings.Lookup(176701))
                    {
                        unit.Annotation = secondGroup.Text;
                        unit.PrefixNode = secondGroup;
                    }
                }
                unit.SecondGroup.Add(second);
            }

            // With exactly three children, a Temperature segment in third place sets Singular,
            // overwriting any Singular from child 1. For example, amount, Instruction segment,
            // Temperature segment gives Quantity, Annotation and Singular.
            if (group.Children.Count == 3)
            {
                CitationNode third = group.Children[2];
                CitationSegment thirdSegment = third as CitationSegment;
                if (thirdSegment != null && thirdSegment.PrimaryMark == InstructionField.Temperature)
                {
                    unit.Singular = thirdSegment.Text;
                    unit.SingularNode = thirdSegment;
                }
                unit.SecondGroup.Add(third);
            }
            else if (group.Children.Count == 4)
            {
                // With four children, children 2 and 3 form a second amount and unit stored as
                // Sibling, and both nodes go into SecondGroup.
                CitationNode third = group.Children[2];
                CitationNode fourth = group.Children[3];
                CitationGroup amountGroup = third as CitationGroup;
                if (amountGroup != null)
                {
                    unit.Sibling = new Unit2(ParseAmount(amountGroup), null);
                    unit.Sibling.QuantityNode = amountGroup;
                    unit.Sibling.FirstGroup.Add(amountGroup);
                }
                CitationSegment unitSegment = fourth as CitationSegment;
                if (unitSegment != null)
                {
                    unit.Sibling.Singular = unitSegment.Text;
                    unit.Sibling.SingularNode = unitSegment;
                }
                unit.SecondGroup.Add(third);
                unit.SecondGroup.Add(fourth);
            }
            else if (group.Children.Count == 5)
            {
                // With five children, children 3 and 4 form a Nested amount and unit. Child 2, the
                // node between the two measures, is kept only in OptionalNodes with them.
                CitationNode third = group.Children[2];
                CitationNode fourth = group.Children[3];
                CitationNode fifth = group.Children[4];
                CitationGroup amountGroup = fourth as CitationGroup;
                if (amountGroup != null)
                {
                    unit.Nested = new Unit2(ParseAmount(amountGroup), null);
                    unit.Nested.QuantityNode = amountGroup;
                    unit.Nested.FirstGroup.Add(fourth);
                }
                CitationSegment unitSegment = fifth as CitationSegment;
                if (unitSegment != null)
                {
                    unit.Nested.Singular = unitSegment.Text;
                    unit.Nested.SingularNode = unitSegment;
                }
                unit.OptionalNodes.Add(third);
                unit.OptionalNodes.Add(fourth);
                unit.OptionalNodes.Add(fifth);
            }
            return unit;
        }

        /// <summary>
        /// Handles two layouts. If child 0 is a Length segment, the plural unit comes first, child
        /// 1 is a separator, child 2 is the amount, and KeepRaw is set. Otherwise the amount comes
        /// first, followed by an optional unit or annotation and an optional trailing segment.
        /// </summary>
        private Unit2 ParsePluralMeasure(CitationGroup group)
        {
            Unit2 unit = null;
            CitationSegment leadingSegment = group.Children[0] as CitationSegment;
            if (leadingSegment != null && leadingSegment.PrimaryMark == InstructionField.Length)
            {
                // In the unit-first layout the amount is read from index 2, so the group needs at
                // least three children.
                CitationGroup amountGroup = group.Children[2] as CitationGroup;
                if (amountGroup != null)
                {
                    if (amountGroup.Label == ResourceStrings.Lookup(176809))
                    {
                        unit = BuildIngredient(amountGroup);
                    }
                    else if (amountGroup.Label == ResourceStrings.Lookup(176479))
                    {
                        unit = new Unit2(null, null);
                        unit.Quantity = ParseAmount(amountGroup);
                        unit.QuantityNode = amountGroup;
                        unit.FirstGroup.Add(amountGroup);
                    }
                }
                CitationNode separator = group.Children[1];
                unit.Plural = leadingSegment.Text;
                unit.PluralNode = leadingSegment;
                unit.SecondGroup.Add(leadingSegment);
                unit.SecondGroup.Add(separator);
                // KeepRaw is set only for the unit-first layout.
                unit.KeepRaw = true;
            }
            else
            {
                CitationGroup amountGroup = group.Children[0] as CitationGroup;
                if (amountGroup != null)
                {
                    if (amountGroup.Label == ResourceStrings.Lookup(176809))
                    {
                        unit = BuildIngredient(amountGroup);
                    }
                    else if (amountGroup.Label == ResourceStrings.Lookup(176479))
                    {
                        unit = new Unit2(null, null);
                        unit.Quantity = ParseAmount(amountGroup);
                        unit.QuantityNode = amountGroup;
                        unit.FirstGroup.Add(amountGroup);
                    }
                }

                // Child 1 is recorded in SecondGroup whether or not it set Plural or Annotation.
                if (group.Children.Count >= 2)
                {
                    CitationNode second = group.Children[1];
                    CitationSegment secondSegment = second as CitationSegment;
                    if (secondSegment != null)
                    {
                        if (secondSegment.PrimaryMark == InstructionField.Length)
                        {
                            unit.Plural = secondSegment.Text;
                            unit.PluralNode = secondSegment;
                        }
                        else if (secondSegment.PrimaryMark == InstructionField.Instruction)
                        {
                            unit.Annotation = secondSegment.Text;
                            unit.PrefixNode = secondSegment;
                        }
                    }
                    else
                    {
                        CitationGroup secondGroup = second as CitationGroup;
                        if (secondGroup != null && secondGroup.Label == ResourceStrings.Lookup(176158))
                        {
                            unit.Annotation = secondGroup.Text;
                            unit.PrefixNode = secondGroup;
                        }
                    }
                    unit.SecondGroup.Add(second);
                }

                // Any segment in third place sets Plural whatever its mark, overwriting a Plural
                // set from child 1. For example, amount, Instruction segment, other segment gives
                // Annotation from child 1 and Plural from child 2.
                if (group.Children.Count >= 3)
                {
                    CitationSegment thirdSegment = group.Children[2] as CitationSegment;
                    if (thirdSegment != null)
                    {
                        unit.Plural = thirdSegment.Text;
                        unit.PluralNode = thirdSegment;
                        unit.SecondGroup.Add(thirdSegment);
                    }
                }
            }
            return unit;
        }
    }
}
