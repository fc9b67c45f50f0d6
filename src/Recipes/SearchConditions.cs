/*
 * Holds a search tree in memory. A Group2 combines Terms with All or Any logic, each Term wraps
 * either a nested Group2 or one Condition, and a Condition compares recipe fields against a
 * FilterValue. Each type names its JSON converter through an attribute, so Group2.ToJson and
 * FromJson carry the whole tree through those converters recursively. FilterValue is a tagged
 * value whose Kind decides which of its properties is meaningful.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Recipes
{
    /// <summary>
    /// Instances come only from the factory methods because the constructor and every setter are
    /// private, so a value never changes kind after creation.
    /// </summary>
    [JsonConverter(typeof(FilterValueConverter))]
    public class FilterValue : IEquatable<FilterValue>
    {
        public enum FilterValueKind { Text, Number, Range, Flag, Items, None }
        public FilterValueKind Kind { get; private set; }
        public string Text { get; private set; }
        public double Number { get; private set; }
        public double RangeStart { get; private set; }
        public double RangeEnd { get; private set; }
        public bool Flag { get; private set; }
        public List<string> Items { get; private set; }

        private FilterValue() { }

        public static FilterValue FromText(string v) => new FilterValue { Kind = FilterValueKind.Text, Text = v ?? "" };
        public static FilterValue FromNumber(double v) => new FilterValue { Kind = FilterValueKind.Number, Number = v };
        public static FilterValue FromRange(double x, double y) => new FilterValue { Kind = FilterValueKind.Range, RangeStart = x, RangeEnd = y };
        public static FilterValue FromFlag(bool v) => new FilterValue { Kind = FilterValueKind.Flag, Flag = v };
        /// <summary>
        /// ToList copies the input, so later changes to the caller's sequence do not reach the
        /// filter. A null sequence becomes an empty list.
        /// </summary>
        public static FilterValue FromItems(IEnumerable<string> v) => new FilterValue { Kind = FilterValueKind.Items, Items = v != null ? v.ToList() : new List<string>() };
        public static FilterValue None => new FilterValue { Kind = FilterValueKind.None };

        public string TextOrEmpty => Kind == FilterValueKind.Text ? Text ?? "" : "";
        public double PrimaryNumber => Kind switch
        {
            FilterValueKind.Number => Number,
            FilterValueKind.Range => RangeStart,
            _ => 0
        };
        /// <summary>
        /// A single number is treated as a range of one point. For example, FromNumber(5) gives (5,
        /// 5), FromRange(2, 8) gives (2, 8), and any other kind gives (0, 0).
        /// </summary>
        public (double, double) RangeBounds => Kind switch
        {
            FilterValueKind.Number => (Number, Number),
            FilterValueKind.Range => (RangeStart, RangeEnd),
            _ => (0, 0)
        };
        /// <summary>
        /// For the Items kind this returns the stored list itself, so changes to it alter the
        /// filter. Every other kind gets a fresh empty list each time.
        /// </summary>
        public List<string> ItemsOrEmpty => Kind == FilterValueKind.Items ? Items : new List<string>();

        /// <summary>
        /// Values of different kinds are never equal. Number compares with ==, so two NaN numbers
        /// differ; Items must match in the same order; and any two None values are equal.
        /// </summary>
        public bool Equals(FilterValue other)
        {
            if (other == null || Kind != other.Kind) return false;
            return Kind switch
            {
                FilterValueKind.Text => Text == other.Text,
                FilterValueKind.Number => Number == other.Number,
                FilterValueKind.Range => RangeStart == other.RangeStart && RangeEnd == other.RangeEnd,
                FilterValueKind.Flag => Flag == other.Flag,
                FilterValueKind.Items => Enumerable.SequenceEqual(Items, other.Items),
                _ => true
            };
        }
        public override bool Equals(object obj) => Equals(obj as FilterValue);
        /// <summary>
        /// Hashing by Kind alone agrees with Equals, because equal values always share a kind, but
        /// all values of one kind collide.
        /// </summary>
        public override int GetHashCode() => Kind.GetHashCode();
    }

    [JsonConverter(typeof(ConditionConverter))]
    public class Condition
    {
        public List<RecipeColumn> Fields { get; set; }
        public RecipeFilterFlags Comparison { get; set; }
        public FilterValue Value { get; set; }
        /// <summary>
        /// Field exposes the first field for single-field use. Setting it replaces the whole list
        /// with just that field.
        /// </summary>
        public RecipeColumn Field
        {
            get => Fields.Count > 0 ? Fields[0] : RecipeColumn.Name;
            set
            {
                Fields = new List<RecipeColumn> { value };
            }
        }

        public Condition(RecipeColumn field, RecipeFilterFlags comparison, FilterValue value = null)
            : this(new List<RecipeColumn> { field }, comparison, value)
        {
        }

        public Condition(List<RecipeColumn> fields, RecipeFilterFlags comparison, FilterValue value = null)
        {
            // A null or empty field list becomes a list holding RecipeColumn.Name. A non-empty
            // list is kept by reference, not copied.
            Fields = fields != null && fields.Count != 0 ? fields : new List<RecipeColumn> { RecipeColumn.Name };
            Comparison = comparison;
            Value = value ?? FilterValue.None;
        }
    }

    /// <summary>
    /// A Term holds exactly one of Group or Clause, since each constructor sets one, rejects null
    /// and leaves the other null.
    /// </summary>
    [JsonConverter(typeof(TermConverter))]
    public class Term
    {
        public Group2 Group { get; private set; }
        public Condition Clause { get; private set; }
        public bool HasGroup => Group != null;
        public bool HasClause => Clause != null;

        public Term(Group2 group)
        {
            Group = group ?? throw new ArgumentNullException(ResourceStrings.Lookup(63054));
        }

        public Term(Condition clause)
        {
            Clause = clause ?? throw new ArgumentNullException(ResourceStrings.Lookup(63044));
        }
    }

    [JsonConverter(typeof(GroupConverter))]
    public class Group2
    {
        public enum GroupLogic { All, Any }
        public GroupLogic Logic { get; set; }
        public List<Term> Terms { get; set; }
        public Group2(GroupLogic logic = GroupLogic.All, List<Term> terms = null)
        {
            Logic = logic;
            Terms = terms ?? new List<Term>();
        }
        public bool UsesAnyField() => RecipeFieldInfo.TimeAndServingFields.Any(ContainsField);
        /// <summary>
        /// Searches depth first through clauses and nested groups and returns on the first match.
        /// UsesAnyField applies this to each of RecipeFieldInfo.TimeAndServingFields.
        /// </summary>
        public bool ContainsField(RecipeColumn field)
        {
            foreach (var t in Terms)
            {
                if (t.HasClause && t.Clause.Fields.Contains(field)) return true;
                if (t.HasGroup && t.Group.ContainsField(field)) return true;
            }
            return false;
        }
        public string ToJson() => JsonConvert.SerializeObject(this);
        public static Group2 FromJson(string json)
        {
            // Empty input, JSON null and any exception during deserialisation all produce an empty
            // All group, so callers never receive null.
            if (string.IsNullOrEmpty(json)) return new Group2(GroupLogic.All, null);
            try { return JsonConvert.DeserializeObject<Group2>(json) ?? new Group2(GroupLogic.All, null); }
            catch (Exception) { return new Group2(GroupLogic.All, null); }
        }
    }
}
