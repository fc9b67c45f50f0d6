/*
 * Turns parsed node lists into ingredient lines, display text, a canonical key string and
 * quantities. IngredientEntry2 holds IngredientGroup3 nodes. RefreshLines first marks groups
 * chained by "+" as optional and then asks each group for one Sense per plural alternative. Key
 * then builds a separator-delimited string from those lines and caches it on first read.
 * NodeCursor walks a node list and matches chains of queued expectations; every call to Matches
 * clears the queue, so expectations must be queued again just before each check. QuantityParser
 * rewrites a string into nodes and reads a Fraction from a leading "/" or "%" group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace Recipes 
{
    /// <summary>
    /// Combines its own Items with the segments of its Children, and expands plural leaves into one
    /// line per alternative.
    /// </summary>
    public class IngredientGroup3 : CitationNode
    {
        private bool _optional = false;
        
        public List<CitationNode> Children {
            get => _nodes;
            set => _nodes = value;
        }
        
        public List<CitationSegment> Items {
            get => _text;
            set => _text = value;
        }
        
        /// <summary>
        /// IngredientEntry2.InOrderOfIngredients sets this to true. BuildLines takes it as the
        /// starting value of the optional flag for every line it makes.
        /// </summary>
        public bool IsOptional {
            get => _optional;
            set => _optional = value;
        }
        
        private List<CitationNode> _nodes = new List<CitationNode>();
        private List<CitationSegment> _text = new List<CitationSegment>();
        
        /// <summary>
        /// The given segment becomes the first item; Children start empty.
        /// </summary>
        public IngredientGroup3(CitationSegment text) {
            Items.Add(text);
        }
        
        /// <summary>
        /// Gathers rows from GroupNode children, bare segment children and this group's own Items
        /// into a new list ordered by Position. Children of any other type are ignored.
        /// </summary>
        public List<CitationSegment> AllItems {
            get {
                List<CitationSegment> items = new List<CitationSegment>();
                foreach (CitationNode node in Children) {
                    if (node is GroupNode group) {
                        items.AddRange(group.Rows);
                    }
                    else if (node is CitationSegment segment) {
                        items.Add(segment);
                    }
                }
                
                foreach (CitationSegment item in Items) {
                    items.Add(item);
                }
                
                // List.Sort is not stable, so segments that share a Position may come out in
                // either order.
                items.Sort((a, b) => a.Position.CompareTo(b.Position));
                return items;
            }
        }
        
        /// <summary>
        /// Makes one Sense per plural leaf, each holding every non-plural name plus that one
        /// alternative. With no plural leaves it makes a single Sense of the non-plural names. With
        /// no leaves at all it makes one Sense with no names. Every line gets the same markers,
        /// taken from the texts of Items.
        /// </summary>
        public List<Sense> BuildLines() {
            bool optional = IsOptional;
            List<string> markers = Items.Select(x => x.Text).ToList();
            List<TextNode> leaves = new List<TextNode>();
            // Only GroupNode children supply leaves; bare segment children add nothing to the
            // names.
            foreach (CitationNode node in Children) {
                if (node is GroupNode group) {
                    leaves.AddRange(group.FlattenLeaves(false));
                }
            }
            
            List<TextNode> required = leaves.Where(x => !x.IsPlural).ToList();
            List<TextNode> alternatives = leaves.Where(x => x.IsPlural).ToList();
            List<Sense> lines = new List<Sense>();
            if (leaves.Count > 0) {
                if (alternatives.Count > 0) {
                    for (int i = 0; i < alternatives.Count; i++) {
                        TextNode alternative = alternatives[i];
                        // Once the flag is true it stays true, so only the first alternative keeps
                        // IsOptional. With required [salt] and alternatives [butter, oil] on a
                        // non-optional group, this gives [salt, butter] not optional and [salt,
                        // oil] optional.
                        if (!optional) {
                            optional = i > 0;
                        }
                        
                        List<TextNode> names = required.Concat(new List<TextNode> { alternative }).ToList();
                        lines.Add(new Sense(UniqueNames(names.Select(x => x.Name).ToList()), markers, optional));
                    }
                }
                else {
                    lines.Add(new Sense(UniqueNames(required.Select(x => x.Name).ToList()), markers, optional));
                }
            }
            else {
                lines.Add(new Sense(new List<string>(), markers, optional));
            }
            
            return lines;
        }
        
        /// <summary>
        /// Removes repeated names and keeps the first occurrence in order, so ["a", "b", "a"]
        /// becomes ["a", "b"]. Comparison is ordinal and case-sensitive through List.Contains.
        /// </summary>
        private List<string> UniqueNames(List<string> a) {
            List<string> names = new List<string>();
            foreach (string name in a) {
                if (!names.Contains(name)) {
                    names.Add(name);
                }
            }
            
            return names;
        }
    }

    /// <summary>
    /// An entry made of main Nodes, Extras and Instructions. It produces its lines through
    /// ToRecipes, its display text through Format, a cached Key, and an equivalence test against
    /// another entry.
    /// </summary>
    public class IngredientEntry2 : CitationNode
    {
        private Unit2 _ingredient;
        private CitationChain _measure;
        /// <summary>
        /// Stays null until RefreshLines or the setter runs. IsEquivalentTo reads Lines.Count
        /// directly, so both entries need Lines assigned first.
        /// </summary>
        private List<Sense> _lines;
        /// <summary>
        /// Holds the computed key, with the empty string standing for no key. Nothing here resets
        /// it, so changes to Lines or nodes made after the first read of Key are not reflected.
        /// </summary>
        private string? _instructionFormatted;
        
        public Unit2 Ingredient {
            get => _ingredient;
            set => _ingredient = value;
        }
        
        public CitationChain Measure {
            get => _measure;
            set => _measure = value;
        }
        
        public List<CitationNode> Nodes {
            get => _nodes;
            set => _nodes = value;
        }
        
        public List<CitationNode> Extras {
            get => _extras;
            set => _extras = value;
        }
        
        public List<CitationNode> Instructions {
            get => _instructions;
            set => _instructions = value;
        }
        
        public List<Sense> Lines {
            get => _lines;
            set => _lines = value;
        }
        
        private List<CitationNode> _nodes = new List<CitationNode>();
        private List<CitationNode> _extras = new List<CitationNode>();
        private List<CitationNode> _instructions = new List<CitationNode>();
        
        public IngredientEntry2(CitationNode a = null) {
            if (a != null) {
                Nodes.Add(a);
            }
        }
        
        /// <summary>
        /// Rebuilds Lines from Nodes. As a side effect, groups following a "+" are marked optional.
        /// Running it twice gives the same result because the flag is only ever set to true.
        /// </summary>
        public void RefreshLines() {
            Lines = ToRecipes();
        }
        
        public string Quantity => Ingredient?.Text ?? "";
        
        public string FullText => Format(true);
        
        public string MainText => Format(false);
        
        /// <summary>
        /// Collects segments from each kind of instruction node, orders them by Position and joins
        /// their tokens' FullText.
        /// </summary>
        public string Instruction {
            get {
                List<CitationSegment> all = new List<CitationSegment>();
                foreach (CitationNode node in Instructions) {
                    if (node is IngredientGroup3 group) {
                        all.AddRange(group.AllItems);
                    }
                    else if (node is CitationSegment segment) {
                        all.Add(segment);
                    }
                    else if (node is CitationGroup citationGroup) {
                        all.AddRange(citationGroup.Segments);
                    }
                    else if (node is IngredientEntry2 entry) {
                        all.AddRange(entry.AllItems);
                    }
                    else if (node is GroupNode groupNode) {
                        all.AddRange(groupNode.Rows);
                    }
                }
                
                all.Sort((a, b) => a.Position.CompareTo(b.Position));
                List<Token> allText = new List<Token>();
                foreach (CitationSegment segment in all) {
                    allText.AddRange(segment.Tokens);
                }
                
                // After trimming, leading commas and spaces are removed, so ", stirred well"
                // becomes "stirred well".
                return string.Join("", allText.Select(x => x.FullText)).Trim().TrimStart(',', ' ');
            }
        }
        
        public List<CitationSegment> AllItems => AllNodes(true);
        
        /// <summary>
        /// Collects segments from Nodes, expanding IngredientGroup3 through its AllItems. When all
        /// is true it also adds the Extras segments, then sorts everything by Position.
        /// </summary>
        private List<CitationSegment> AllNodes(bool all) {
            List<CitationSegment> textNodes = new List<CitationSegment>();
            foreach (CitationNode node in Nodes) {
                if (node is IngredientGroup3 group) {
                    textNodes.AddRange(group.AllItems);
                }
                else if (node is CitationSegment segment) {
                    textNodes.Add(segment);
                }
            }
            
            if (all) {
                textNodes.AddRange(OnlyTextCollapsed());
            }
            
            textNodes.Sort((a, b) => a.Position.CompareTo(b.Position));
            return textNodes;
        }
        
        /// <summary>
        /// Flattens Extras into segments. IngredientGroup3 or IngredientEntry2 nodes placed in
        /// Extras are skipped.
        /// </summary>
        private List<CitationSegment> OnlyTextCollapsed() {
            List<CitationSegment> textNodes = new List<CitationSegment>();
            foreach (CitationNode node in Extras) {
                if (node is CitationSegment segment) {
                    textNodes.Add(segment);
                }
                else if (node is GroupNode group) {
                    textNodes.AddRange(group.Rows);
                }
                else if (node is CitationGroup citationGroup) {
                    textNodes.AddRange(citationGroup.Segments);
                }
            }
            
            return textNodes;
        }
        
        /// <summary>
        /// Joins each token's BodyWithSuffix with no separator and trims the result. FullText
        /// includes Extras and MainText leaves them out.
        /// </summary>
        private string Format(bool all) {
            List<string> values = new List<string>();
            List<CitationSegment> nodes = AllNodes(all);
            for (int i = 0; i < nodes.Count; i++) {
                CitationSegment node = nodes[i];
                List<Token> texts = node.Tokens;
                for (int j = 0; j < texts.Count; j++) {
                    Token text = texts[j];
                    string textValue = text.BodyWithSuffix;
                    // When a segment's Next neighbour is a Duration segment that is not in this
                    // list, and the segment's last token has no suffix, a space is added. This
                    // keeps the text of the next listed segment from being joined straight onto
                    // it. The last segment never gets this space.
                    if (i < nodes.Count - 1 && j == texts.Count - 1 && text.Suffix.Length == 0 && node.Next != null 
                        && node.Next.PrimaryMark == InstructionField.Duration && !nodes.Contains(node.Next))
                    {
                        textValue += " ";
                    }
                    
                    values.Add(textValue);
                }
            }
            
            return string.Join("", values).Trim();
        }
        
        /// <summary>
        /// Walks left from the "+" node and collects the run of IngredientGroup3 nodes before it,
        /// stepping over "(" segments. It stops at any other node. Every collected group except the
        /// leftmost one, plus the group after the "+", is marked optional.
        /// </summary>
        private void InOrderOfIngredients(List<CitationNode> all, CitationNode node, IngredientGroup3 optional) {
            List<IngredientGroup3> before = new List<IngredientGroup3> { optional };
            NodeCursor before2 = new NodeCursor(all);
            // IndexOf finds the first equal node. If the node were absent, Position would be -2
            // and the loop would not run.
            before2.Position = before2.Nodes.IndexOf(node) - 1;
            while (before2.InRange()) {
                // A failed Matches clears the queue, so the "(" check on the next branch starts
                // fresh.
                if (before2.ExpectType(typeof(IngredientGroup3)).Matches(false)) {
                    before.Insert(0, before2.Peek(0) as IngredientGroup3);
                }
                else if (!before2.ExpectText("(").Matches(false)) {
                    break;
                }
                before2.Position--;
            }
            
            // For [G1, G2, "+", G3] the list is [G1, G2, G3], and G2 and G3 become optional while
            // G1 keeps its flag.
            for (int i = 0; i < before.Count; i++) {
                if (i > 0) {
                    before[i].IsOptional = true;
                }
            }
        }
        
        /// <summary>
        /// Works in two passes. The first pass marks optional groups, and the second collects the
        /// lines of every IngredientGroup3 in Nodes. The order matters because BuildLines reads
        /// IsOptional.
        /// </summary>
        private List<Sense> ToRecipes() {
            NodeCursor find = new NodeCursor(Nodes);
            while (find.InRange()) {
                // Checks that the current node is the segment "+" and that the node after it is an
                // IngredientGroup3. The type check compares the exact runtime type name, so
                // subclasses do not match.
                if (find.ExpectText("+").ExpectType(typeof(IngredientGroup3)).Matches(false)) {
                    InOrderOfIngredients(find.Nodes, find.Peek(0), find.Peek(1) as IngredientGroup3);
                }
                find.Position++;
            }
            
            List<Sense> recipes = new List<Sense>();
            foreach (CitationNode node in Nodes) {
                if (node is IngredientGroup3 optional) {
                    List<Sense> recipe = optional.BuildLines();
                    recipes.AddRange(recipe);
                }
            }
            
            return recipes;
        }
        
        /// <summary>
        /// Returns null when the computed key is empty. Because the empty string is also cached, a
        /// null result is worked out only once.
        /// </summary>
        public string? Key {
            get {
                string formatted = _instructionFormatted ?? (_instructionFormatted = CalcRecipesFormatted() ?? "");
                return formatted.Length == 0 ? null : formatted;
            }
        }
        
        /// <summary>
        /// Without lines, the key is "0", a record separator, "Container", another record separator
        /// and FullText, or null if FullText is blank. With lines, each line becomes '1' or '0' for
        /// IsPrimary, a unit separator, its sorted markers, a unit separator and its sorted
        /// resolved names, ended by a group separator. The sorted Plain texts from Extras come
        /// last.
        /// </summary>
        private string? CalcRecipesFormatted() {
            List<Sense> recipes = Lines ?? new List<Sense>();
            if (recipes.Count is 0) {
                string format = FullText;
                return !StringExtensions.IsBlank(format) ? ("0\u001eContainer\u001e" + format) : null;
            }
            
            System.Text.StringBuilder formatted = new System.Text.StringBuilder();
            foreach (Sense recipe in recipes) {
                // For a primary line with markers ["b", "a", "a"] whose glosses resolve to ["x"],
                // this appends 1, a unit separator, "a,b", a unit separator, "x" and a group
                // separator.
                formatted.Append(recipe.IsPrimary ? '1' : '0');
                formatted.Append('\u001f');
                formatted.Append(string.Join(",", RecipeFormatedNames(recipe.Markers)));
                formatted.Append('\u001f');
                formatted.Append(string.Join(",", RecipeFormatedNames(EntryIndex.Instance.ResolveNames(recipe.Glosses))));
                formatted.Append('\u001d');
            }

            // Only Extras segments marked Plain are added to the key.
            IEnumerable<string> fixedTexts = OnlyTextCollapsed().Where(x => x.PrimaryMark == InstructionField.Plain).Select(x => x.Text);
            formatted.Append(string.Join(",", RecipeFormatedNames(fixedTexts)));
            return formatted.ToString();
        }
   
        /// <summary>
        /// Drops duplicates and sorts with ordinal comparison, so the key does not depend on input
        /// order, repeats or culture.
        /// </summary>
        private static IEnumerable<string> RecipeFormatedNames(IEnumerable<string> a) 
            => a.Distinct().OrderBy(n => n, StringComparer.Ordinal);

        /// <summary>
        /// Lines are compared pairwise in order, so the same lines in a different order do not
        /// count as equivalent. Plain Extras texts are compared as sets, ignoring order and
        /// repeats.
        /// </summary>
        public bool IsEquivalentTo(IngredientEntry2 recipe) {
            if (Lines.Count != recipe.Lines.Count) {
                return false;
            }
            
            // The counts are equal here, so both entries have no lines. They match only on
            // identical FullText that is not blank.
            if (Lines.Count == 0 || recipe.Lines.Count == 0) {
                return FullText == recipe.FullText && !StringExtensions.IsBlank(FullText);
            }
            
            for (int i = 0; i < Lines.Count; i++) {
                if (!Lines[i].SameAs(recipe.Lines[i])) {
                    return false;
                }
            }
            
            IEnumerable<string> textNodes1 = OnlyTextCollapsed().Where(x => x.PrimaryMark == InstructionField.Plain).Select(x => x.Text);
            IEnumerable<string> textNodes2 = recipe.OnlyTextCollapsed().Where(x => x.PrimaryMark == InstructionField.Plain).Select(x => x.Text);
            if (!new HashSet<string>(textNodes1).SetEquals(new HashSet<string>(textNodes2))) {
                return false;
            }
            
            return true;
        }
    }

    /// <summary>
    /// A movable index into a node list. Expectations are queued with the Expect methods and tested
    /// from Position by Matches.
    /// </summary>
    public class NodeCursor
    {
        private readonly List<CitationNode> _nodes;
        /// <summary>
        /// Each entry pairs a check kind with accepted strings. Unknown compares type names, Server
        /// compares group labels, Validation compares the names of a segment's primary mark, and
        /// Network compares segment texts.
        /// </summary>
        private List<(ErrorKind, List<string>)> _find;
        private int _position;
        
        public List<CitationNode> Nodes => _nodes;
        
        public int Position {
            get => _position;
            set => _position = value;
        }

        public NodeCursor(List<CitationNode> a) {
            _nodes = a;
            _find = new List<(ErrorKind, List<string>)>();
            Position = 0;
        }
        
        public NodeCursor ExpectSegment(params string[] a) {
            _find.Add((ErrorKind.Server, a.ToList()));
            return this;
        }
        
        public NodeCursor ExpectText(params string[] a) {
            _find.Add((ErrorKind.Network, a.ToList()));
            return this;
        }
        
        public NodeCursor ExpectKind(params InstructionField[] a) {
            _find.Add((ErrorKind.Validation, a.Select(x => NameExtensions.GetName(x)).ToList()));
            return this;
        }
        
        public NodeCursor ExpectType(params System.Type[] a) {
            _find.Add((ErrorKind.Unknown, a.Select(x => x.Name).ToList()));
            return this;
        }
        
        public bool InRange() {
            return Position >= 0 && Position < Nodes.Count;
        }
        
        /// <summary>
        /// Replaces the node at Position without moving the cursor, so the next step looks at the
        /// new node.
        /// </summary>
        public void ReplaceCurrent(CitationNode a) {
            Nodes[Position] = a;
        }
        
        /// <summary>
        /// Returns null instead of throwing when the offset falls outside the list. Matches relies
        /// on this to fail at either end.
        /// </summary>
        public CitationNode? Peek(int a) {
            if (Position + a < 0) {
                return null;
            }
            
            if (Position + a >= Nodes.Count) {
                return null;
            }
            
            return Nodes[Position + a];
        }
        
        /// <summary>
        /// Removes a nodes and returns them. When b is false they start at Position; when b is true
        /// they end at it. With Position 5 and a of 2, this takes indices 5 and 6, or 4 and 5.
        /// Position itself does not move.
        /// </summary>
        public List<CitationNode> TakeNodes(int a, bool b = false) {
            int i = b ? Position - a + 1 : Position;
            int j = b ? Position + 1 : Position + a;
            List<CitationNode> range = ListExtensions.Slice(Nodes, i, j);
            Nodes.RemoveRange(i, a);
            return range;
        }
        
        public void ClearExpectations() {
            _find = new List<(ErrorKind, List<string>)>();                
        }
        
        /// <summary>
        /// Checks one queued expectation per node, starting at Position. Going forward, the first
        /// queued entry is checked at offset 0, the second at offset 1, and so on. When back is
        /// true, the last queued entry is checked at offset 0 and earlier ones at -1, -2 and so on.
        /// Any failure, including running off the list, returns false. The queue is cleared on
        /// every exit.
        /// </summary>
        public bool Matches(bool back = false) {
            int i = 0;
            IEnumerable<(ErrorKind, List<string>)> _ = back ? _find.AsEnumerable().Reverse() : _find;
            foreach ((ErrorKind a, List<string> b) in _) {
                CitationNode? node = Peek(i);
                if (node == null) {
                    ClearExpectations();
                    return false;
                }
                
                // The check compares the runtime type's Name only, so types that share a simple
                // name in different namespaces also match.
                if (a is ErrorKind.Unknown) {
                    bool found = false;
                    foreach (string str in b) {
                        if (node.GetType().Name == str) {
                            found = true;
                            break;
                        }
                    }
                    
                    if (!found) {
                        ClearExpectations();
                        return false;
                    }
                }
                else if (a is ErrorKind.Server) {
                    // The node must be a CitationGroup whose Label is one of the given strings.
                    if (!(node is CitationGroup group) || !b.Contains(group.Label)) {
                        ClearExpectations();
                        return false;
                    }
                }
                else if (a is ErrorKind.Validation) {
                    if (!(node is CitationSegment segment) || !b.Contains(NameExtensions.GetName(segment.PrimaryMark))) {
                        ClearExpectations();
                        return false;
                    }
                }
                else if (a is ErrorKind.Network) {
                    if (!(node is CitationSegment text) || !b.Contains(text.Text)) {
                        ClearExpectations();
                        return false;
                    }
                }
                
                if (back) {
                    i--;
                }
                else {
                    i++;
                }
            }
            
            ClearExpectations();
            return true;
        }
    }

    /// <summary>
    /// Reads amounts from rewritten quantity nodes as Fraction values.
    /// </summary>
    public class QuantityParser
    {
        /// <summary>
        /// Builds a Unit2 from a group with 3, 4 or 5 children. The first child is the quantity and
        /// the child at index 2 (for 3 children) or 3 (for 4 or 5) is the margin. Any other count,
        /// or a chosen child that is not a CitationGroup, gives null.
        /// </summary>
        protected Unit2? BuildIngredient(CitationGroup quantityNode) {
            CitationGroup? first = null;
            CitationGroup? second = null;
            if (quantityNode.Children.Count is 3) {
                first = quantityNode.Children[0] as CitationGroup;
                second = quantityNode.Children[2] as CitationGroup;
            }
            
            if (quantityNode.Children.Count is 4) {
                first = quantityNode.Children[0] as CitationGroup;
                second = quantityNode.Children[3] as CitationGroup;
            }
            
            if (quantityNode.Children.Count is 5) {
                first = quantityNode.Children[0] as CitationGroup;
                second = quantityNode.Children[3] as CitationGroup;
            }

            if (first is not null && second is not null) {
                Unit2 quantity = new Unit2(null, null) {
                    Quantity = ParseAmount(first),
                    QuantityNode = first,
                    Margin = ParseAmount(second),
                    MarginNode = second
                };
                
                // All of the group's children go into FirstGroup, including the separators between
                // quantity and margin.
                quantity.FirstGroup.AddRange(quantityNode.Children);
                return quantity;
            }
            
            return null;
        }
        
        /// <summary>
        /// Picks a Fraction parser from the number of children and their primary marks. One child
        /// uses ParseNumber, ParseFractionText or ParseWord for Basic, Heat or Time. Basic then
        /// Heat uses ParseSum. Basic then Time, or Time then Time, multiplies the two parsed
        /// values. Any other shape returns null.
        /// </summary>
        protected Fraction ParseAmount(CitationGroup a) {
            if (a.Children.Count is 1) {
                if (a.Children[0] is CitationSegment { PrimaryMark: InstructionField.Basic } con) {
                    return Fraction.ParseNumber(con.Text);
                }
                
                if (a.Children[0] is CitationSegment { PrimaryMark: InstructionField.Heat } str) {
                    return Fraction.ParseFractionText(str.Text);
                }
                
                if (a.Children[0] is CitationSegment { PrimaryMark: InstructionField.Time } doub) {
                    return Fraction.ParseWord(doub.Text);
                }
            }
            else if (a.Children.Count is 2) {
                if (a.Children[0] is CitationSegment thing1 && a.Children[1] is CitationSegment thing2) {
                    if (thing1.PrimaryMark == InstructionField.Basic && thing2.PrimaryMark == InstructionField.Heat) {
                        return Fraction.ParseSum(thing1.Text, thing2.Text);
                    }
                    
                    if (thing1.PrimaryMark == InstructionField.Basic && thing2.PrimaryMark == InstructionField.Time) {
                        Fraction? wholeNum = Fraction.ParseNumber(thing1.Text);
                        Fraction? fractional = Fraction.ParseWord(thing2.Text);
                        // The product is taken only when both parts parsed; otherwise control
                        // falls through to the final null.
                        if (wholeNum != null && fractional != null) {
                            return wholeNum * fractional;
                        }
                    }
                    else if (thing1.PrimaryMark == InstructionField.Time && thing2.PrimaryMark == InstructionField.Time) {
                        Fraction? wholeNum1 = Fraction.ParseWord(thing1.Text);
                        Fraction? wholeNum2 = Fraction.ParseWord(thing2.Text);
                        if (wholeNum1 != null && wholeNum2 != null) {
                            return wholeNum1 * wholeNum2;
                        }
                    }
                }
            }
            else if (a.Children.Count is 3) {
                // With three children, the first and third texts are summed, and the middle child
                // is not examined.
                if (a.Children[0] is CitationSegment thing1 && a.Children[2] is CitationSegment thing2) {
                    return Fraction.ParseSum(thing1.Text, thing2.Text);
                }
            }

            return null;
        }

        /// <summary>
        /// Static and shared, so every Rewriter built by ParseQuantity receives the same rules.
        /// </summary>
        private static Dictionary<string, List<string>> _groupRules = new()
        {
            {"Integer", ["BigInteger", "IntegerSplit", "IntegerDouble", "IntegerMixed"]},
            {"MeasurementText", ["TextSplit"]}
        };
        
        /// <summary>
        /// Only the first rewritten node is examined. A "/" group is parsed as a whole. For a "%"
        /// group, its first child is parsed and divided by 100, so a parsed 25 becomes 25/100.
        /// Anything else gives null.
        /// </summary>
        public Fraction? ParseQuantity(string a) {
            Rewriter rewriter = new Rewriter(new Tokenizer(), _groupRules);
            NodeCursor cursor = new NodeCursor(rewriter.Apply(a, false, false).OutputNodes);

            if (cursor.ExpectSegment("/").Matches(false)) {
                return ParseAmount(cursor.Peek(0) as CitationGroup);
            }

            // The failed "/" check has already cleared the queue, so this check starts from an
            // empty list.
            if (cursor.ExpectSegment("%").Matches(false)) {
                CitationGroup group = cursor.Peek(0) as CitationGroup;
                Fraction? numerator = ParseAmount(group.Children[0] as CitationGroup);
                
                if (numerator != null) {
                    return numerator / new Fraction(new BigInteger(100));
                }
            }

            return null;
        }
    }
}
