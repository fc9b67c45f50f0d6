using System.Linq;
using System.Text;
using System.Collections.Generic;

namespace Recipes
{
	/// <summary>
	/// Класс для хранения типа и совпавших токенов
	/// </summary>
	internal class ClassCandidate
	{
		private InstructionField classType;

		private List<Token> tokens;

		/// <summary>
		/// Тип
		/// </summary>
		public InstructionField ClassType
		{
			get { return classType; }
			set
			{
				classType = value;
			}
		}

		/// <summary>
		/// Список совпадений
		/// </summary>
		public List<Token> Tokens
		{
			get { return tokens; }
			set
			{
				tokens = value;
			}
		}
	}

	/// <summary>
	/// Класс, разбирающий строку текста на сегменты
	/// </summary>
	public class Tokenizer
	{
		/// <summary>
		/// Символ-плейсхолдер, которым на время нормализации заменяются веб-адреса
		/// </summary>
		private const char Placeholder = '\ue000';

		/// <summary>
		/// Индексы для распознавания по типам
		/// </summary>
		protected Dictionary<InstructionField, CitationIndex> ClassMasks = new Dictionary<InstructionField, CitationIndex>();

		/// <summary>
		/// Возвращает сегмент, соответствующий тексту в текущей позиции,
		/// выбирая типы с самым длинным совпадением.
		/// </summary>
		/// <param name="t">Курсор по токенам.</param>
		/// <returns>Сегмент с распознанными типами или с типом по умолчанию.</returns>
		private CitationSegment MatchSegment(TokenCursor2 t)
		{
			var text = t.Current;

			var matches = new List<ClassCandidate>();

			// Every index is tried, and all candidates tied for longest are kept, so dictionary
			// order does not change which marks are found.
			foreach (var val in ClassMasks)
			{
				var type = val.Key;
				var smart = val.Value;
				var matched = smart.Match(t);

				if (matched.Count > 0)
				{
					matches.Add(new ClassCandidate { ClassType = type, Tokens = matched });
				}
			}

			// Все типы с самым длинным совпадением
			if (matches.Count > 0)
			{
				// Equal-length candidates yield one segment with several marks. Tokens come from
				// the first of them.
				var maxLength = matches.OrderByDescending(x => x.Tokens.Count).First();
				return new CitationSegment(
					matches.Where(x => x.Tokens.Count == maxLength.Tokens.Count).Select(x => x.ClassType).ToList(),
					maxLength.Tokens
				);
			}

			// Fallback order matters: IsNumeric, then IsDecimal, then IsPunctuationOnly, else fix. Each
			// fallback covers one token, so Tokenize always advances.
			if(StringExtensions.IsNumeric(text.Key))
            {
				return new CitationSegment(InstructionField.Heat, text);
			}

			if (StringExtensions.IsDecimal(text.Key))
			{
				return new CitationSegment(InstructionField.Basic, text);
			}

			if (StringExtensions.IsPunctuationOnly(text.Key))
			{
				return new CitationSegment(InstructionField.Duration, text);
			}

			return new CitationSegment(InstructionField.Plain, text);
		}

		/// <summary>
		/// Получает значение, которое указывает, маскируются ли веб-адреса перед нормализацией
		/// </summary>
		protected virtual bool MasksWebAddresses => false;

		/// <summary>
		/// Преобразует текст в цепочку сегментов
		/// </summary>
		/// <param name="text">Текст, из которого нужно получить сегменты</param>
		/// <param name="cleanTitle">Нужно ли дополнительно очищать текст как заголовок</param>
		/// <returns>Цепочка сегментов</returns>
		public CitationChain Tokenize(string text, bool cleanTitle)
		{
			var t = new TokenCursor2(PrepareTokens(text, cleanTitle));
			var ing = new CitationChain();
			while (t.HasNext()) // Loop through the entire normalized text word by word
			{
				var i = MatchSegment(t); // Get the segment that corresponds to the current words
				ing.Segments.Add(i); // Add the segment to the list regardless of whether it is recognized or it is unknown

				// Skip ahead past the words that belong to the segment
				t.Advance(i.Tokens.Count);
			}
			ing.Resolve();
			return ing;
		}

		/// <summary>
		/// Разбирает строку в список токенов. Если включена маскировка, веб-адреса сначала
		/// заменяются плейсхолдерами и после нормализации возвращаются на место.
		/// </summary>
		private List<Token> PrepareTokens(string text, bool cleanTitle)
		{
			if (MasksWebAddresses)
			{
				var (sanitized, domains) = MaskWebAddresses(text);
				if (domains.Count > 0) // В тексте были веб-адреса
				{
					var tags = Normalize(sanitized, cleanTitle);
					// If restoring fails, the original text is normalized instead, and the
					// addresses are then left unmasked.
					if (RestoreWebAddresses(domains, tags)) // Число плейсхолдеров сошлось
					{
						return tags;
					}
				}
			}
			return Normalize(text, cleanTitle); // Без веб-адресов или при неудаче нормализуем строку как есть
		}

		/// <summary>
		/// Нормализует строку и разбирает её на токены
		/// </summary>
		private static List<Token> Normalize(string text, bool cleanTitle)
		{
			var normalized = TextNormalizer.NormalizeDashes(text);
			var prepared = cleanTitle ? TextNormalizer.CleanTitle(normalized) : normalized;
			var parser = new MarkupLineParser();
			return parser.ParseLines(prepared);
		}

		/// <summary>
		/// Заменяет найденные веб-адреса плейсхолдером
		/// </summary>
		/// <param name="text">Исходный текст</param>
		/// <returns>Текст с плейсхолдерами и список заменённых адресов</returns>
		private static (string Clean, List<string> Protos) MaskWebAddresses(string text)
		{
			// Ищем точку между буквой или цифрой и буквой
			var protos = new List<string>();
			var found = false;
			// A cheap pre-check for a dot between a letter or digit and a letter, such as "a.b",
			// skips LinkFinder.FindLinks on most lines.
			for (int i = 1; i + 1 < text.Length && !found; i++)
			{
				found = text[i] == '.' && char.IsLetter(text[i + 1]) && char.IsLetterOrDigit(text[i - 1]);
			}
			// Text that already holds the placeholder character is left unmasked, since restoring
			// could not tell the two apart.
			if (!found || text.IndexOf(Placeholder) >= 0)
			{
				return (text, protos);
			}

			var spans = LinkFinder.FindLinks(text);
			if (spans.Count == 0)
			{
				return (text, protos);
			}
			var masked = new StringBuilder();
			int pos = 0;
			for (int i = 0; i < spans.Count; i++)
			{
				masked.Append(text, pos, spans[i].Item1 - pos);
				// Each address becomes one placeholder character. Addresses are recorded in order,
				// so restoring matches them by position.
				masked.Append(Placeholder);
				protos.Add(spans[i].Item3);
				pos = spans[i].Item2;
			}
			masked.Append(text, pos, text.Length - pos);
			return (masked.ToString(), protos);
		}

		/// <summary>
		/// Проверяет, что после нормализации каждый плейсхолдер остался отдельным токеном, и возвращает адреса на их место
		/// </summary>
		private static bool RestoreWebAddresses(List<string> addresses, List<Token> tokens)
		{
			var placeholders = tokens.Where(x => x.Body == Placeholder.ToString()).ToList();
			// Counts must match, and no token may mix the placeholder with other characters.
			// Placeholders are then restored in order with a lower-cased Key.
			if (placeholders.Count != addresses.Count || tokens.Count(x => x.Body.IndexOf(Placeholder) >= 0) != placeholders.Count)
			{
				return false; // Нормализация смешала плейсхолдеры с исходным текстом
			}
			for (int i = 0; i < placeholders.Count; i++)
			{
				placeholders[i].Key = addresses[i].ToLower();
				placeholders[i].Body = addresses[i];
			}
			return true;
		}
	}
}
