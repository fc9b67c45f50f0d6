/*
 * Converts quantities between units using the tables that the catalog constructor fills. Any unit
 * spelling is first resolved, through the unit names and then the other names, to its entry's
 * primary name. That name keys the unit descriptions, which give kind, system and amount.
 * ConvertQuantity rescales by the ratio of two amounts. TryConvertQuantity picks a target unit for
 * a requested system, applies group mappings, and passes the result to ChooseConversion, which
 * uses ReduceQuantity to climb the step table to larger units.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Recipes {
    public partial class ConversionCatalog {
        // 单位词的复数形式转换成单数
        public string ResolveName(string a) {
            // Returns the primary name of the entry that owns the matched variant, so singular,
            // plural and alternate spellings all collapse to one key. Unit names win over other
            // names when a spelling is in both, and an unknown word comes back unchanged.
            if (this.unitNames.ContainsKey(a)) return this.unitNames[a].Owner.Name;
            if (otherNames.ContainsKey(a)) return otherNames[a].Owner.Name;
            return a;
        }
        /// <summary>
        /// Each of these three helpers goes through GetUnitInfo, so they accept any spelling that
        /// ResolveName knows and give null for a unit with no description.
        /// </summary>
        private Fraction GetUnitValue(string a) { // unit -> value
            MeasureInfo b = GetUnitInfo(a);
            // Amount is stored as a double, so it is turned into a Fraction before it is used in
            // Fraction arithmetic.
            if (b != null) return Fraction.FromDoubleDefault(b.Amount);
            return null;
        }
        private System.Nullable<InputKind> GetUnitKind(string a) { // unit -> type
            MeasureInfo b = GetUnitInfo(a);
            if (b != null) return b.Source;
            return null;
        }
        private System.Nullable<ImportMode> GetUnitSystem(string a) { // unit -> System
            MeasureInfo b = GetUnitInfo(a);
            if (b != null) return b.Unit;
            return null;
        }
        private MeasureInfo GetUnitInfo(string a) { // get unit description
            // Resolve first, because descriptions are keyed by primary name only and a plural or
            // alternate spelling would otherwise miss.
            string b = this.ResolveName(a);
            return DictionaryExtensions.GetValueOrNull(unitInfos, b);
        }
        /// <summary>
        /// Returns the alternate form of the matched variant. When the spelling is among the unit
        /// names but that variant has no alternate, the other names are not consulted and the input
        /// comes back as is.
        /// </summary>
        public string GetSecondaryName(string a) {
            if (this.unitNames.ContainsKey(a)) {
                string b = this.unitNames[a].AlternateName;
                if (b != null) return b;
            }
            else if (otherNames.ContainsKey(a)) {
                string b = this.otherNames[a].AlternateName;
                if (b != null) return b;
            }
            return a; // raw
        }
        public string GetPrimaryName(string a) { // get std unit name
            // Unlike ResolveName, this returns the matched variant's own Name rather than the
            // owning entry's first name, so an alternative spelling keeps its own singular form.
            if (this.unitNames.ContainsKey(a)) return this.unitNames[a].Name;
            if (otherNames.ContainsKey(a)) return otherNames[a].Name;
            return a;
        }

		#region ing_type
		/// <summary>
		/// Looks up a, as given, among the group alias targets. If a belongs to a group whose table
		/// lists the resolved b, the table's entry replaces b; otherwise b is returned unchanged.
		/// Example: if a group's table maps X to Y and a is Y, then b spelled as a plural of X
		/// yields Y.
		/// </summary>
		private string MapUnitForGroup(string a, string b) {
            if (aliasEntries.ContainsKey(a)) {
                string c = aliasEntries[a].Category;
                string d = this.ResolveName(b);
                if (groupConversions.ContainsKey(c)) {
                    System.Collections.Generic.Dictionary<string, string> e = groupConversions[c];
                    if (e.ContainsKey(d)) return e[d];
                }
            }
            return b;
        }
        public Fraction ConvertQuantity(Fraction a, string b, string c) { // convert a in unit b to unit c
            // Units of different kinds, or of an unknown kind, are refused with null.
            if (!AreSameKind(b, c)) return null;
            Fraction d = GetUnitValue(b);
			if (d == null) return null;
			// The result is a times the ratio of the target amount to the source amount. For
			// example, 3 in a unit of amount 1 becomes 3 / 1 * 1000 = 3000 in a unit of amount
			// 1000.
			Fraction e = a / d;
            Fraction f = GetUnitValue(c);
			if (f == null) return null;
			return e * f;
		}

		public (bool, Fraction, Fraction, string) TryConvertQuantity(Fraction a, Fraction b, string c, ImportMode d) { // 转换 ab 为适合的 类型d（metric or US)
            System.Nullable<ImportMode> e = GetUnitSystem(c);
			// Already in the requested system, so nothing is converted. An unknown unit has a null
			// system, which never equals d, and is caught by the kind check below.
			if (e == d) return (false, a, b, c);
			System.Nullable<InputKind> f = GetUnitKind(c);
			if (f == null) return (false, a, b, c);
			string g = null;
			// The target unit is chosen from resource strings by the pair of source kind and
			// requested system.
			if (f == InputKind.Text && d == ImportMode.Merge) {
				g = ResourceStrings.Lookup(5788);
			}
			else if (f == InputKind.Text && d == ImportMode.Replace) {
				g = ResourceStrings.Lookup(5772);
			}
			else if (f == InputKind.Number && d == ImportMode.Merge) {
				g = ResourceStrings.Lookup(4852);
			}
			else if (f == InputKind.Number && d == ImportMode.Replace) {
				g = ResourceStrings.Lookup(4842);
			}
			// A group mapping keyed on the original unit c may replace the chosen target.
			g = MapUnitForGroup(c, g);
			Fraction h = ConvertQuantity(a, c, g);
			if (h == null) return (false, a, b, c);
			Fraction i = b;
			// b is optional. If it is null, or its conversion yields null, the pair is treated as
			// having no second quantity from here on.
			if (b != null) i = ConvertQuantity(b, c, g);
			// Larger units are preferred only when ChooseConversion accepts them; otherwise the
			// converted values stay in g.
			var (j, k, l, m) = ChooseConversion(h, i, g);
			if (j) return (true, k, l, m);
			// The flag is true because the values were converted, even though they were not
			// reduced.
			return (true, h, i, g);
		}
		#endregion
		public bool AreSameKind(string a, string b) { // 是否同类型
            // Unknown units never count as the same kind, not even two identical unknown names.
            System.Nullable<InputKind> c = GetUnitKind(a);
			System.Nullable<InputKind> d = GetUnitKind(b);
			if (c != null && d != null) return c == d;
			return false;
		}
		public bool IsSameName(string a, string b) {
			return this.ResolveName(a) == this.ResolveName(b);
		}
		/// <summary>
		/// Follows the step table: while the current unit has a step and the quantity reaches its
		/// threshold, it converts to that step's next unit. Example: a step on X with threshold
		/// 1000 leading to Y, with X amount 1000 and Y amount 1, turns 2500 X into 2.5 Y and then
		/// checks Y's step. The flag reports whether any step was taken, and the returned name is
		/// the mapped spelling, not the resolved one.
		/// </summary>
		public (bool, Fraction, string) ReduceQuantity(Fraction a, string b) { // 可转换为大单位
            string unit = this.ResolveName(b);
			bool v = false;
            while (true) {
                if (!unitSteps.ContainsKey(unit)) break;
				Measurement2 step = unitSteps[unit];
				// The threshold is compared against the Fraction's double value.
				if (!(a.ToDouble() >= step.Quantity)) break;
				// The name before mapping is the one checked against the group aliases; the loop
				// then continues from the mapped name.
				string c = MapUnitForGroup(b, step.Notes);
				Fraction d = ConvertQuantity(a, unit, c);
				// A failed conversion, from a different kind or a missing amount, stops the climb
				// and keeps the last good value.
				if (d == null) break;
				v = true;
				a = d;
				b = c;
				unit = this.ResolveName(c);
			}
			return (v, a, b);
		}
		/// <summary>
		/// Accepts a reduction only when it is consistent. With a second quantity, both must reduce
		/// and end on the same unit name; with only one, it must reduce. Otherwise the original
		/// inputs come back with false, so a pair is never split across two units.
		/// </summary>
		public (bool, Fraction, Fraction, string) ChooseConversion(Fraction a, Fraction b, string c) { // 转换为大单位
            var (d, e, f) = ReduceQuantity(a, c);
			var v = e;
            string g = f;
			if (b != null) {
                var (h, i, j) = ReduceQuantity(b, c);
				var w = i;
                string x = j;
                if (d && h && g == x) return (true, v, w, g);
			} else if (d) {
				return (true, v, null, g);
			}
			return (false, a, b, c);
		}
        /// <summary>
        /// Quantities in a Merge-system unit print with ToShortString. Any other system, an unknown
        /// unit or a null unit falls through to ToMixedOrLimited.
        /// </summary>
        public string PrintQuantity(Fraction a, string b) {
            if (b != null) {
                System.Nullable<ImportMode> c = GetUnitSystem(b);
				if (c == ImportMode.Merge) {
					return a.ToShortString();
				}
			}
			return a.ToMixedOrLimited(16);
		}
	}
}
