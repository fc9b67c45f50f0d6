using System.Linq;
using System.Text;
using System.Numerics;
using System.Collections.Generic;

namespace Recipes
{
	/// <summary>
	/// Класс для масштабирования, конвертации и пошагового изменения количеств в строках рецепта
	/// </summary>
	public class PlaceholderRewriter
	{
		/// <summary>
		/// Префикс для временного веб-адреса.
		/// </summary>
		private const string WebAddressPrefix = "zzpaprikawebaddress";

		/// <summary>
		/// Разделяет текст на части, обрабатывает каждую часть
		/// и собирает результат обратно.
		/// </summary>
		public string RewriteAll(string src, Fraction mull, ImportMode? conv)
		{
			var resultLines = new List<string>();

			foreach (var subSrc in StringExtensions.Split5(src, DisplayMode.Light))
			{
				var processed = RewriteText(subSrc, mull, conv);
				resultLines.Add(processed);
			}

			return string.Join(ResourceStrings.Lookup(4350), resultLines);
		}

		/// <summary>
		/// Заменяет найденные в тексте фрагменты плейсхолдерами, обрабатывает текст
		/// и вставляет исходные фрагменты обратно на место плейсхолдеров.
		/// Если плейсхолдер потерялся или задвоился, текст обрабатывается без замены.
		/// </summary>
		/// <param name="src">Исходный текст для обработки</param>
		/// <param name="mull">Множитель для масштабирования количества</param>
		/// <param name="conv">Система измерения для конвертации</param>
		/// <returns>Обработанный текст с исправленными данными</returns>
		public string RewriteText(string src, Fraction mull, ImportMode? conv)
		{
			// Each span is (start, exclusive end, replacement). Masking keeps the line parser from
			// reading numbers inside links as quantities.
			var spans = LinkFinder.FindLinks(src);
			if (spans.Count == 0)
			{
				return RewriteLine(src, mull, conv);
			}

			var masked = new StringBuilder();
			int pos = 0;
			for (int i = 0; i < spans.Count; i++)
			{
				masked.Append(src, pos, spans[i].Item1 - pos);
				masked.Append(PlaceholderFor(i));
				pos = spans[i].Item2;
			}
			masked.Append(src, pos, src.Length - pos);

			var result = RewriteLine(masked.ToString(), mull, conv);

			for (int i = 0; i < spans.Count; i++)
			{
				var token = PlaceholderFor(i);
				var idx = result.IndexOf(token, System.StringComparison.Ordinal);
				// Each placeholder must survive exactly once. If one is lost or duplicated, the
				// whole line is redone unmasked rather than putting a link in the wrong place.
				if (idx < 0 || result.IndexOf(token, idx + 1, System.StringComparison.Ordinal) >= 0)
				{
					return RewriteLine(src, mull, conv);
				}
				result = result.Substring(0, idx) + spans[i].Item3 + result.Substring(idx + token.Length);
			}
			return result;
		}

		/// <summary>
		/// Выводит число буквами a-z, нумерация как в Excel (0=a, 25=z, 26=ba)
		/// </summary>
		private static string PlaceholderFor(int index)
		{
			// Examples: 0 gives a, 26 gives ba, 27 gives bb.
			string letters = ResourceStrings.Lookup(4244);
			do {
				letters = (char)(97 + index % 26) + letters;
				index = index / 26;
			} while (index > 0);
			return ResourceStrings.Lookup(9611) + letters + ResourceStrings.Lookup(9633);
		}

		/// <summary>
		/// Разбирает строку, масштабирует и конвертирует количества в ней.
		/// </summary>
		/// <param name="src">Исходный текст для обработки</param>
		/// <param name="mull">Коэффициент масштабирования</param>
		/// <param name="conv">Система измерения для конвертации</param>
		/// <returns>Обработанный текст с исправленными данными</returns>
		private string RewriteLine(string src, Fraction mull, ImportMode? conv)
		{
			IngredientEntry2 entry = rewriter.RewriteMethodBody(src, false);
			if (entry.Ingredient != null)
			{
				// A factor of exactly 1 skips scaling, so the unit is not re-chosen.
				if (mull.ToDouble() != 1)
				{
					if(entry.Ingredient.Sibling != null) {
						ScaleQuantity(entry.Ingredient.Sibling, mull);
					}

					// Nested is scaled only when the ingredient itself has a Singular unit.
					if (entry.Ingredient.Nested != null && entry.Ingredient.Singular != null)
					{
						ScaleQuantity(entry.Ingredient.Nested, mull);
					}

					ScaleQuantity(entry.Ingredient, mull);
				}

				if (conv != null)
				{
					if (entry.Ingredient.Sibling != null)
					{
						ApplyRounding(entry.Ingredient.Sibling, conv.Value);
					}

					if (entry.Ingredient.Nested != null && entry.Ingredient.Singular != null)
					{
						ApplyRounding(entry.Ingredient.Nested, conv.Value);
					}

					ApplyRounding(entry.Ingredient, conv.Value);
				}
			}

			return entry.Measure.Text;
		}

		/// <summary>
		/// Умножает количество и дополнительное значение элемента на множитель
		/// и подбирает подходящую единицу измерения
		/// </summary>
		/// <param name="t">Изменяемый элемент</param>
		/// <param name="mull">Множитель для масштабирования</param>
		public void ScaleQuantity(Unit2 t, Fraction mull)
		{
			if (t.Quantity != null)
			{
				t.Quantity = t.Quantity * mull;
			}

			if (t.Margin != null)
			{
				t.Margin = t.Margin * mull;
			}

			// A quantity with no unit is multiplied but never converted.
			if (t.Quantity != null && t.Singular != null)
			{
				var (success, newQuantity, newAlt, newUnit) = conversions.ChooseConversion(t.Quantity, t.Margin, t.EffectiveSingular);

				// A new unit is taken only if neither value expands past 16 digits. Otherwise the
				// quantity stays in EffectiveSingular, written out explicitly.
				if (success && !newQuantity.IsLongExpansion(16) && (newAlt == null || !newAlt.IsLongExpansion(16)))
				{
					t.Quantity = newQuantity;
					t.Margin = newAlt;
					t.Singular = newUnit;
				}
				else
				{
					t.Singular = t.EffectiveSingular;
				}
			}

			t.RebuildNodes();
		}

		/// <summary>
		/// Конвертирует количество и дополнительное значение элемента в заданную систему измерения
		/// </summary>
		/// <param name="t">Изменяемый элемент</param>
		/// <param name="conv">Система измерения для конвертации</param>
		public void ApplyRounding(Unit2 t, ImportMode conv)
		{
			if (t.Quantity != null && t.Singular != null)
			{
				var (success, newQuantity, newAlt, newUnit) = conversions.TryConvertQuantity(t.Quantity, t.Margin, t.EffectiveSingular, conv);

				if (success)
				{
					t.Quantity = newQuantity;
					t.Margin = newAlt;
					t.Singular = newUnit;
					t.RebuildNodes();
				}
			}
		}


		/// <summary>
		/// Увеличивает количество в строке на единицу
		/// </summary>
		/// <param name="src">Исходный текст для обработки</param>
		/// <returns>Обработанный текст с исправленными данными</returns>
		public string Increment(string src)
		{
			if (StringExtensions.IsBlank(src))
			{
				// Blank input returns the resource string without parsing.
				return ResourceStrings.Lookup(9308);
			}

			var entry = rewriter.RewriteMethodBody(src, false);

			Unit2 t = entry.Ingredient;

			if (t != null)
			{
				if (t.Quantity != null)
				{
					// Margin is stepped only when Quantity exists.
					t.Quantity = t.Quantity + new Fraction(BigInteger.One);
					if (t.Margin != null)
					{
						t.Margin = t.Margin + new Fraction(BigInteger.One);
					}
				}

				// Nodes are rebuilt even without a quantity, so the parsed text is returned rather
				// than src.
				t.RebuildNodes();
				return entry.Measure.Text;
			}

			return src;
		}

		/// <summary>
		/// Уменьшает количество в строке на единицу, не опуская его ниже нуля
		/// </summary>
		/// <param name="src">Исходный текст для обработки</param>
		/// <returns>Обработанный текст с исправленными данными</returns>
		public string Decrement(string src)
		{
			var entry = rewriter.RewriteMethodBody(src, false);

			Unit2 t = entry.Ingredient;

			if (t != null)
			{
				if (t.Quantity != null)
				{
					t.Quantity = t.Quantity - new Fraction(BigInteger.One);
					// A negative result is clamped to zero, and Margin is then left unchanged.
					if (t.Quantity.ToDouble() < 0)
					{
						t.Quantity = new Fraction(BigInteger.Zero);
					}
					else if (t.Margin != null)
					{
						t.Margin = t.Margin - new Fraction(BigInteger.One);
					}
				}

				t.RebuildNodes();
				return entry.Measure.Text;
			}

			return src;
		}

		/// <summary>
		/// Каталог конверсий единиц измерения
		/// </summary>
		private ConversionCatalog conversions = ConversionCatalog.Instance;

		/// <summary>
		/// Обработчик, разбирающий строки
		/// </summary>
		private MethodBodyRewriter rewriter = MethodBodyRewriter.Instance;
	}
}
