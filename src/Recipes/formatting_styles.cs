/*
 * Models one amount-and-unit phrase: two fractions (Quantity and Margin), a unit name held as
 * Singular or Plural, optional Nested and Sibling instances, and references to the citation nodes
 * the phrase was read from. Text rebuilds the phrase's wording from those nodes. MatchesLoosely
 * and MatchesExactly compare two phrases through ConversionCatalog. Combine adds another phrase's
 * amounts, converting units when the names resolve differently, and then calls RebuildNodes, which
 * rewrites the node tokens while keeping their delimiters and capitalization. Clone deep-copies
 * the phrase and repoints node references at the copies, and GroupNode.FlattenLeaves gathers
 * TextNode leaves and sets their plural flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Recipes
{
   /// <summary>
   /// Holds the parsed values and the citation nodes they map to, so edits to the values can be
   /// written back into the nodes that render the text.
   /// </summary>
   public class Unit2
   {
      private Fraction quantity;
      private Fraction margin;
      private string plural;
      private string singular;
      private Unit2 nested;
      private Unit2 sibling;
      private string annotation;
      /// <summary>
      /// QuantityNode, MarginNode, PrefixNode, PluralNode and SingularNode point at elements of
      /// FirstGroup or SecondGroup; Clone finds them there by identity, so a node referenced here
      /// but missing from those lists keeps no copy.
      /// </summary>
      private CitationGroup quantityNode;
      private CitationGroup marginNode;
      private CitationNode prefixNode;
      private CitationSegment pluralNode;
      private CitationSegment singularNode;
      private List<CitationSegment> ownRows = new List<CitationSegment>();
      private List<CitationNode> firstGroup = new List<CitationNode>();
      private List<CitationNode> secondGroup = new List<CitationNode>();
      private List<CitationNode> optionalNodes = new List<CitationNode>();
      /// <summary>
      /// When false, Text leaves out OptionalNodes.
      /// </summary>
      private bool includeOptional = true;
      /// <summary>
      /// When true, RebuildNodes always picks the primary name, whatever the amounts are.
      /// </summary>
      private bool keepRaw = false;

      /// <summary>
      /// Both arguments default to null, which every method here treats as "no amount".
      /// </summary>
      public Unit2(Fraction qty = null, Fraction unit = null)
      {
         Quantity = qty;
         Margin = unit;
      }

      public Fraction Quantity
      {
         get => quantity;
         set => quantity = value;
      }

      public Fraction Margin
      {
         get => margin;
         set => margin = value;
      }

      public string Plural
      {
         get => plural;
         set => plural = value;
      }

      public string Singular
      {
         get => singular;
         set => singular = value;
      }

      public Unit2 Nested
      {
         get => nested;
         set => nested = value;
      }

      public Unit2 Sibling
      {
         get => sibling;
         set => sibling = value;
      }

      public string Annotation
      {
         get => annotation;
         set => annotation = value;
      }

      public CitationGroup QuantityNode
      {
         get => quantityNode;
         set => quantityNode = value;
      }

      public CitationGroup MarginNode
      {
         get => marginNode;
         set => marginNode = value;
      }

      public CitationNode PrefixNode
      {
         get => prefixNode;
         set => prefixNode = value;
      }

      public CitationSegment PluralNode
      {
         get => pluralNode;
         set => pluralNode = value;
      }

      public CitationSegment SingularNode
      {
         get => singularNode;
         set => singularNode = value;
      }

      public List<CitationSegment> OwnRows
      {
         get => ownRows;
         set => ownRows = value;
      }

      public List<CitationNode> FirstGroup
      {
         get => firstGroup;
         set => firstGroup = value;
      }

      public List<CitationNode> SecondGroup
      {
         get => secondGroup;
         set => secondGroup = value;
      }

      public List<CitationNode> OptionalNodes
      {
         get => optionalNodes;
         set => optionalNodes = value;
      }

      public bool IncludeOptional
      {
         get => includeOptional;
         set => includeOptional = value;
      }

      public bool KeepRaw
      {
         get => keepRaw;
         set => keepRaw = value;
      }

      /// <summary>
      /// Collects segments from FirstGroup, SecondGroup and (if IncludeOptional) OptionalNodes,
      /// expanding each group into its Segments, orders them by Position, then joins every token's
      /// BodyWithSuffix.
      /// </summary>
      public string Text
      {
         get
         {
            var myList = new List<CitationSegment>();
            // The order of concatenation does not matter, because the sort below reorders
            // everything by Position.
            IEnumerable<CitationNode> merge = FirstGroup.Concat(SecondGroup);
            if (IncludeOptional)
            {
               merge = merge.Concat(OptionalNodes);
            }
            foreach (var c in merge)
            {
               if (c is CitationSegment segment)
               {
                  myList.Add(segment);
               }
               else if (c is CitationGroup group)
               {
                  myList.AddRange(group.Segments);
               }
            }

            // List.Sort is not stable, so segments that share a Position have no guaranteed
            // relative order.
            myList.Sort((a, b) => a.Position.CompareTo(b.Position));
            var tList = new List<Token>();
            foreach (var segment in myList)
            {
               tList.AddRange(segment.Tokens);
            }

            // Tokens are joined with no separator, so spacing comes only from each token's suffix,
            // and Trim removes outer whitespace.
            return string.Join("", tList.Select(a => a.BodyWithSuffix)).Trim();
         }
      }

      /// <summary>
      /// Normally the stored Singular, but when Singular equals one particular resource string, the
      /// body of SingularNode's first token is returned instead; in that case SingularNode must
      /// exist and hold a token.
      /// </summary>
      public string EffectiveSingular
      {
         get
         {
            if (Singular == ResourceStrings.Lookup(6114))
            {
               return SingularNode.Tokens[0].Body;
            }

            return Singular;
         }
      }

      /// <summary>
      /// Checks in order: both or neither have a Quantity; both or neither have a Margin; the
      /// annotations are equal; if either lacks a Singular, the Nested parts must both be absent or
      /// match exactly. The names then decide: two singulars must be the same kind, or else two
      /// plurals must be the same name, or else all four names must be absent.
      /// </summary>
      public bool MatchesLoosely(Unit2 o)
      {
         if (Quantity != null && o.Quantity == null)
         {
            return false;
         }

         if (Quantity == null && o.Quantity != null)
         {
            return false;
         }

         if (Margin != null && o.Margin == null)
         {
            return false;
         }

         if (Margin == null && o.Margin != null)
         {
            return false;
         }

         if (Annotation != null || o.Annotation != null)
         {
            if (Annotation != o.Annotation)
            {
               return false;
            }
         }

         if (Singular == null || o.Singular == null)
         {
            if (Nested != null && o.Nested == null)
            {
               return false;
            }

            if (Nested == null && o.Nested != null)
            {
               return false;
            }

            if (Nested != null && o.Nested != null)
            {
               if (!Nested.MatchesExactly(o.Nested))
               {
                  return false;
               }
            }
         }

         if (Singular != null && o.Singular != null)
         {
            return ConversionCatalog.Instance.AreSameKind(EffectiveSingular, o.EffectiveSingular);
         }

         if (Plural != null && o.Plural != null)
         {
            return ConversionCatalog.Instance.IsSameName(Plural, o.Plural);
         }

         // Example: one side with only a Singular and the other with only a Plural fails both name
         // checks above and this one, so the method returns false.
         if (Singular == null && o.Singular == null && Plural == null && o.Plural == null)
         {
            return true; //  both null so nothing to complement
         }

         return false;
      }

      /// <summary>
      /// Stricter than MatchesLoosely: amounts are compared with Fraction's != operator and names
      /// with IsSameName, and a name present on one side but not the other fails. Annotation,
      /// Nested and Sibling are not compared here.
      /// </summary>
      public bool MatchesExactly(Unit2 o)
      {
         if (Quantity != null || o.Quantity != null)
         {
            if (Quantity != o.Quantity)
            {
               return false;
            }
         }

         if (Margin != null || o.Margin != null)
         {
            if (Margin != o.Margin)
            {
               return false;
            }
         }

         if (Singular != null || o.Singular != null)
         {
            if (Singular != null && o.Singular != null)
            {
               if (!ConversionCatalog.Instance.IsSameName(EffectiveSingular, o.EffectiveSingular))
               {
                  return false;
               }
            }
            else
            {
               return false;
            }
         }

         if (Plural != null || o.Plural != null)
         {
            if (Plural != null && o.Plural != null)
            {
               if (!ConversionCatalog.Instance.IsSameName(Plural, o.Plural))
               {
                  return false;
               }
            }
            else
            {
               return false;
            }
         }

         return true;
      }


      /// <summary>
      /// Merges o into this instance and returns true in every case; o itself is left unchanged.
      /// </summary>
      public bool Combine(Unit2 o)
      {
         Fraction compare_qty = o.Quantity;
         Fraction compare_unit = o.Margin;

         if (Singular != null && o.Singular != null)
         {
            var currentSite = ConversionCatalog.Instance.ResolveName(EffectiveSingular);
            var otherSite = ConversionCatalog.Instance.ResolveName(o.EffectiveSingular);
            // When the two names resolve to different entries, o's amounts are converted into this
            // unit before adding, so they are summed in one unit.
            if (currentSite != otherSite)
            {
               if (o.Quantity != null)
               {
                  compare_qty = ConversionCatalog.Instance.ConvertQuantity(o.Quantity, otherSite, currentSite);
               }

               if (o.Margin != null)
               {
                  compare_unit = ConversionCatalog.Instance.ConvertQuantity(o.Margin, otherSite, currentSite);
               }
            }
         }

         // An amount is added only when both sides have it; if this side has no Quantity, o's
         // Quantity is dropped.
         if (Quantity != null && compare_qty != null)
         {
            Quantity = Quantity + compare_qty;
         }

         if (Margin != null && compare_unit != null)
         {
            Margin = Margin + compare_unit;
         }

         // ChooseConversion may restate the total in another unit; on failure the name is fixed to
         // EffectiveSingular, which replaces the resource-string name with the written text.
         if (Quantity != null && Singular != null && o.Singular != null)
         {
            (bool bool_success, var qty3, var unit3, var site3) = ConversionCatalog.Instance.ChooseConversion(Quantity, Margin, EffectiveSingular);
            if (bool_success)
            {
               Quantity = qty3;
               Margin = unit3;
               this.Singular = site3;
            }
            else
            {
               this.Singular = EffectiveSingular;
            }
         }

         // Must run after the values change, or the nodes and Text would still show the old
         // amounts and name.
         RebuildNodes();

         return true;
      }

      /// <summary>
      /// Chooses the name form from the amounts, then rebuilds the tokens of the quantity, margin,
      /// singular and plural nodes from the current values.
      /// </summary>
      public void RebuildNodes()
      {
         var bookdb = ConversionCatalog.Instance;
         if (Singular != null)
         {
            // An amount above 1 or exactly 0 takes the secondary name: 2 or 0 gives secondary, 1
            // or 1/2 gives primary. If Quantity fails this test, Margin is tried next, so Quantity
            // 1 with Margin 3 still ends with the secondary name.
            if (Quantity != null &&
                (Quantity.ToDouble() > 1 || Quantity.ToDouble() == 0) &&
                (KeepRaw == false))
            {
               Singular = bookdb.GetSecondaryName(Singular);
            }
            else if (Margin != null &&
                     (Margin.ToDouble() > 1 || Margin.ToDouble() == 0) &&
                     (KeepRaw == false))
            {
               Singular = bookdb.GetSecondaryName(Singular);
            }
            else
            {
               Singular = bookdb.GetPrimaryName(Singular);
            }
         }

         // Plural is renamed only when there is no Singular.
         if (Plural != null && Singular == null)
         {
            if (Quantity != null &&
                (Quantity.ToDouble() > 1 || Quantity.ToDouble() == 0) &&
                (KeepRaw == false))
            {
               Plural = bookdb.GetSecondaryName(Plural);
            }
            else if (Margin != null &&
                     (Margin.ToDouble() > 1 || Margin.ToDouble() == 0) &&
                     (KeepRaw == false))
            {
               Plural = bookdb.GetSecondaryName(Plural);
            }
            else
            {
               Plural = bookdb.GetPrimaryName(Plural);
            }
         }

         if (Quantity != null)
         {
            var Q = bookdb.PrintQuantity(Quantity, Singular);
            // Position and the four delimiters are read from the current node, so the new text
            // stays in the same place with the same punctuation; a missing node yields 0 and empty
            // strings, but First() needs at least one segment and token.
            int node = (this.QuantityNode?.Segments.First()?.Position).GetValueOrDefault();
            string Qdelim1 = this.QuantityNode?.Segments.First()?.Tokens.First()?.Prefix ?? "";
            string Qdelim2 = this.QuantityNode?.Segments.Last()?.Tokens.Last()?.Suffix ?? "";
            string Qdelim3 = this.QuantityNode?.Segments.First()?.Tokens.First()?.Infix ?? "";
            string Qdelim4 = this.QuantityNode?.Segments.Last()?.Tokens.First()?.Trailer ?? "";
            CitationSegment quantitynode = new CitationSegment(InstructionField.Basic, new Token(
                Q,
                Q,
                Qdelim1,
                Qdelim2,
                Qdelim3,
                Qdelim4
            ))
            {
               Position = node
            };
            {
               // Replaces the group's children with the single rebuilt segment; QuantityNode must
               // be non-null by this point.
               QuantityNode.Children = new List<CitationNode>() { quantitynode };
            }
         }

         if (Margin != null)
         {
            // Same rebuild as for Quantity, applied to Margin and MarginNode.
            string IJ = bookdb.PrintQuantity(Margin, Singular);
            int node = (this.MarginNode?.Segments.First()?.Position).GetValueOrDefault();
            string Udelim1 = this.MarginNode?.Segments.First()?.Tokens.First()?.Prefix ?? "";
            string Udelim2 = this.MarginNode?.Segments.Last()?.Tokens.Last()?.Suffix ?? "";
            string Udelim3 = this.MarginNode?.Segments.First()?.Tokens.First()?.Infix ?? "";
            string Udelim4 = this.MarginNode?.Segments.Last()?.Tokens.First()?.Trailer ?? "";
            CitationSegment ijnode = new CitationSegment(InstructionField.Basic, new Token(
                IJ,
                IJ,
                Udelim1,
                Udelim2,
                Udelim3,
                Udelim4
            ))
            {
               Position = node
            };
            {
               MarginNode.Children = new List<CitationNode>() { ijnode };
            }
         }

         if (Singular != null)
         {
            var tspan = SingularNode?.Tokens.First()?.Body;
            // SingularNode is dereferenced without a null check, so it must exist whenever
            // Singular is set.
            string Sdelim1 = SingularNode.Tokens.First()?.Prefix ?? "";
            string Sdelim2 = SingularNode.Tokens.Last()?.Suffix ?? "";
            string Sdelim3 = SingularNode.Tokens.First()?.Infix ?? "";
            string Sdelim4 = SingularNode.Tokens.Last()?.Trailer ?? "";

            // Case follows the text as written: an all-uppercase original makes the new name all
            // uppercase, and one starting with a capital gets it capitalized.
            var cap = tspan != null && StringExtensions.StartsWithUpper(tspan);
            var allcap = tspan != null && StringExtensions.IsAllUpper(tspan);
            string String = this.Singular;
            // When the original body equals this resource string, the case is not changed and the
            // name is written as stored.
            if (tspan != ResourceStrings.Lookup(6061))
            {
               if (allcap)
               {
                  String = Singular.ToUpper();
               }
               else if (cap)
               {
                  String = StringExtensions.Capitalize(Singular);
               }
            }

            SingularNode.Tokens = new List<Token>() { new Token(String, String, Sdelim1, Sdelim2, Sdelim3, Sdelim4) };
         }


         if (Plural != null)
         {
            // Same as the singular case, but with no resource-string exception and with every
            // access to PluralNode guarded.
            string tspan = PluralNode?.Tokens.First()?.Body;
            string Pdelim1 = PluralNode?.Tokens.First()?.Prefix ?? "";
            string Pdelim2 = PluralNode?.Tokens.Last()?.Suffix ?? "";
            string Pdelim3 = PluralNode?.Tokens.First()?.Infix ?? "";
            string Pdelim4 = PluralNode?.Tokens.Last()?.Trailer ?? "";

            var cap = tspan != null && StringExtensions.StartsWithUpper(tspan);
            var allcap = tspan != null && StringExtensions.IsAllUpper(tspan);
            string Name = this.Plural;
            if (allcap)
            {
               Name = this.Plural.ToUpper();
            }
            else if (cap)
            {
               Name = StringExtensions.Capitalize(this.Plural);
            }

            PluralNode.Tokens = new List<Token>() { new Token(Name, Name, Pdelim1, Pdelim2, Pdelim3, Pdelim4) };
         }
      }

      /// <summary>
      /// Deep copy: fractions and nested units are copied, strings are shared, and each node is
      /// copied so that editing the copy's nodes leaves this instance unchanged.
      /// </summary>
      public Unit2 Clone()
      {
         var copy = new Unit2();
         copy.Quantity = Quantity?.Copy();
         copy.Margin = Margin?.Copy();
         copy.Plural = Plural; // strings are immutables
         copy.Singular = Singular;
         copy.Nested = Nested?.Clone();
         copy.Sibling = Sibling?.Clone();
         copy.Annotation = Annotation;

         // Each copied node is checked against the original's reference fields, so the copy's
         // QuantityNode and MarginNode point at its own nodes.
         foreach (var e in FirstGroup)
         {
            var Ecopy = e.Copy();
            if (e == QuantityNode)
            {
               copy.QuantityNode = Ecopy as CitationGroup;
            }
            else if (e == MarginNode)
            {
               copy.MarginNode = Ecopy as CitationGroup;
            }

            copy.FirstGroup.Add(Ecopy);
         }

         foreach (var e in SecondGroup)
         {
            var Ecopy = e.Copy();
            if (e == PrefixNode)
            {
               copy.PrefixNode = Ecopy as CitationGroup;
            }
            else if (e == PluralNode)
            {
               copy.PluralNode = Ecopy as CitationSegment;
            }
            else if (e == SingularNode)
            {
               copy.SingularNode = Ecopy as CitationSegment;
            }

            copy.SecondGroup.Add(Ecopy);
         }

         // Optional nodes are copied in the same order, which the index-based pairing below relies
         // on.
         copy.OptionalNodes = OptionalNodes.Select(e => e.Copy()).ToList();

         copy.IncludeOptional = IncludeOptional;
         copy.KeepRaw = KeepRaw;

         // Nested was cloned on its own, so its node fields still point at nodes in this
         // instance's OptionalNodes; the map built here redirects them to the matching nodes in
         // copy.OptionalNodes.
         if (copy.Nested != null) // update Nested references
         {
            // Reference equality makes each key one node instance, even if two nodes compare equal
            // by value.
            var replacements = new Dictionary<CitationNode, CitationNode>(ReferenceEqualityComparer.Instance);
            for (int i = 0; i < OptionalNodes.Count; i++)
            {
               copyReplacementsHelper(OptionalNodes[i], copy.OptionalNodes[i], replacements);

            }

            if (Nested.QuantityNode != null && replacements.TryGetValue(Nested.QuantityNode, out var QuantityNodeReplacement))
            {
               copy.Nested.QuantityNode = QuantityNodeReplacement as CitationGroup;
            }

            if (Nested.MarginNode != null && replacements.TryGetValue(Nested.MarginNode, out var marginNodeReplacement))
            {
               copy.Nested.MarginNode = marginNodeReplacement as CitationGroup;
            }

            if (Nested.SingularNode != null && replacements.TryGetValue(Nested.SingularNode, out var singularNodeReplacement))
            {
               copy.Nested.SingularNode = singularNodeReplacement as CitationSegment;
            }

            // FirstGroup entries are replaced by index, so copy.Nested.FirstGroup must be aligned
            // with Nested.FirstGroup, as Clone produces.
            for (int i = 0; i < Nested.FirstGroup.Count; i++)
            {
               if (replacements.TryGetValue(Nested.FirstGroup[i], out var replaced))
               {
                  copy.Nested.FirstGroup[i] = replaced;
               }
            }
         }

         return copy;
      }

      /// <summary>
      /// Walks an original tree and its copy in parallel, mapping every original node to its copy;
      /// both trees must have the same shape, with children at the same indices.
      /// </summary>
      private static void copyReplacementsHelper(CitationNode original, CitationNode copy, Dictionary<CitationNode, CitationNode> replacements)
      {
         {
            replacements[original] = copy;
            if (original is CitationGroup parent &&
                copy is CitationGroup copiedParent)
            {
               for (int i = 0; i < parent.Children.Count; i++)
               {
                  copyReplacementsHelper(parent.Children[i], copiedParent.Children[i], replacements);
               }
            }
         }
      }
   }

   /// <summary>
   /// Leaf node carrying a name; FlattenLeaves overwrites IsPlural.
   /// </summary>
   public class TextNode : CitationNode
   {
      private string name;
      private bool isPlural = false;

      public string Name
      {
         get => name;
         set => name = value;
      }

      public bool IsPlural
      {
         get => isPlural;
         set => isPlural = value;
      }
   }

   /// <summary>
   /// Inner node with child nodes, a Head group and a Kind that can force the plural flag on its
   /// leaves.
   /// </summary>
   public class GroupNode : CitationNode
   {
      private List<CitationNode> children = new List<CitationNode>();
      private CitationGroup head;
      private ConnectionState2 kind;

      public GroupNode(CitationGroup parent)
      {
         head = parent;
      }

      public CitationGroup Head
      {
         get => head;
         set => head = value;
      }

      public ConnectionState2 Kind
      {
         get => kind;
         set => kind = value;
      }

      public List<CitationNode> Children
      {
         get => children;
         set => children = value;
      }

      /// <summary>
      /// Delegates to Head, so Head must be set before this is read.
      /// </summary>
      public List<CitationSegment> Rows
      {
         get => Head.Segments;
      }

      /// <summary>
      /// Returns leaves depth-first in child order. The flag is on if the caller passed true or
      /// this node's Kind is Online, and once on it stays on for all descendants. Example: a
      /// non-Online outer node with an Online inner group marks only the inner group's leaves as
      /// plural.
      /// </summary>
      public List<TextNode> FlattenLeaves(bool nested_nodeck = false)
      {
         if (nested_nodeck == false)
         {
            nested_nodeck = Kind == ConnectionState2.Online;
         }

         var myList = new List<TextNode>();
         foreach (var n in children)
         {
            if (n is GroupNode group)
            {
               // recurse into nested groups
               myList.AddRange(group.FlattenLeaves(nested_nodeck));
            }
            else if (n is TextNode textNode)
            {
               // The leaf is changed in place, so a leaf shared by several groups keeps the value
               // from the most recent flatten.
               textNode.IsPlural = nested_nodeck;
               myList.Add(textNode);
            }
         }

         return myList;
      }
   }
}
