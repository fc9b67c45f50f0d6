using System.Collections.Generic;
using System.Linq;

namespace Recipes
{
	/// <summary>
	/// Представляет функциональность для навигации по списку сегментов и проверки соседних элементов.
	/// Класс предоставляет методы для управления текущей позицией и извлечения сегментов.
	/// </summary>
	internal class TokenCursor
	{
		/// <summary>
		/// Список сегментов
		/// </summary>
		private List<CitationSegment> segments; // List of segments to navigate through

		/// <summary>
		/// Текущая позиция
		/// </summary>
		private int position; // Current index in the list

		/// <summary>
		/// Свойство для получения и установки текущей позиции
		/// </summary>
		public int Position
		{
			get { return position; }
			set { position = value; }
		}

		/// <summary>
		/// Each rule checks one neighbour: Warning means the segment text must equal one of the
		/// words, Critical means one of its marks must match. Rules are used by the next
		/// MatchBackward or MatchForward and cleared on success and failure alike, so every chain
		/// starts empty.
		/// </summary>
		private List<(ErrorSeverity, List<string>)> rules = new List<(ErrorSeverity, List<string>)>(); // List of checks to perform

		/// <summary>
		/// Инициализирует новый экземпляр класса <see cref="TokenCursor"/> с указанным списком сегментов.
		/// </summary>
		/// <param name="list">Список сегментов</param>
		public TokenCursor(List<CitationSegment> list)
		{
			segments = list;
			Position = 0;
		}

		/// <summary>
		/// Получает сегмент по указанному смещению относительно текущей позиции.
		/// </summary>
		/// <param name="offset">Смещение относительно текущей позиции.</param>
		/// <returns>Сегмент по указанному смещению, или <c>null</c>, если индекс выходит за пределы коллекции.</returns>
		public CitationSegment Peek(int offset)
		{
			// Returns null instead of throwing, so callers can probe past either end of the list.
			if (Position + offset < 0)
			{
				return null; // Index out of range
			}

			if (Position + offset >= segments.Count)
			{
				return null; // Index out of range
			}

			return segments[Position+offset];
		}

		/// <summary>
		/// Проверяет, находится ли текущий индекс в пределах допустимого диапазона.
		/// </summary>
		/// <returns>True, если текущий индекс находится между 0 и количеством сегментов в списке, иначе false.</returns>
		public bool IsInBounds()
		{
			return Position >= 0 && Position < segments.Count;
		}

		/// <summary>
		/// Очищает список проверок заданных типов и их параметров.
		/// </summary>
		private void ResetRules()
		{
			rules = new List<(ErrorSeverity, List<string>)>();
		}

		/// <summary>
		/// Добавляет проверку, что текст сегмента совпадает с одним из заданных значений.
		/// </summary>
		/// <param name="names">Тексты для проверки</param>
		public TokenCursor RequireWords(params string[] names)
		{
			rules.Add((ErrorSeverity.Warning, names.ToList()));
			return this;
		}

		/// <summary>
		/// Добавляет проверку, что сегмент имеет хотя бы один из указанных типов.
		/// </summary>
		/// <param name="types">Типы для проверки</param>
		public TokenCursor RequireClasses(params InstructionField[] types)
		{
			var names = types.Select(x => x.GetName()).ToList();
			rules.Add((ErrorSeverity.Critical, names));
			return this;
		}

		/// <summary>
		/// Проверяет соседние сегменты в соответствии с заданными правилами.
		/// </summary>
		/// <param name="reverse">Указывает направление проверки. Если true, проверка выполняется в обратном порядке; в противном случае - в прямом порядке.</param>
		/// <returns>True, если все сегменты соответствуют заданным критериям; иначе false.</returns>
		private bool RunRules(bool reverse = false)
		{
			// Rule k checks the segment k+1 places away. Backward runs the rules in reverse, so
			// the last rule added is nearest. Example:
			// RequireWords(a).RequireClasses(X).MatchBackward() checks X at -1 and a at -2.
			var step = reverse ? -1 : 1;

			var checks = !reverse ? rules : rules.AsEnumerable().Reverse();

			foreach (var (checkType, names) in checks)
			{
				var current = Peek(step);

				if (current == null)
				{
					ResetRules();
					return false;
				}

				if (checkType == ErrorSeverity.Critical)
				{
					// An override mark replaces the segment's own marks for matching.
					if (current.OverrideMark != null)
					{
						if(!names.Contains(current.OverrideMark.Value.GetName()))
						{
							ResetRules();
							return false;
						}
					}
					else
					{
						var neededTypes = new HashSet<string>(names);
						var recipeTypes = new HashSet<string>(current.Marks.Select(x => x.GetName()));

						// Passes if any one of the segment's marks is among the required names.
						if (neededTypes.Intersect(recipeTypes).Count() == 0)
						{
							ResetRules();
							return false;
						}
					}

				}
				else if (checkType == ErrorSeverity.Warning)
				{
					if (!names.Contains(current.Text))
					{
						ResetRules();
						return false;
					}
				}

				if (reverse)
				{
					step--;
				}
				else
				{
					step++;
				}
			}

			// Cleared on success too, so a later chain does not inherit these rules.
			ResetRules();			
			return true;
		}

		/// <summary>
		/// Выполняет проверки в обратном порядке, перед текущей позицией.
		/// </summary>
		/// <returns>True, если все проверки прошли успешно; иначе false.</returns>
		public bool MatchBackward()
		{
			return RunRules(true);
		}

		/// <summary>
		/// Выполняет проверки в прямом порядке, после текущей позиции.
		/// </summary>
		/// <returns>True, если все проверки прошли успешно; иначе false.</returns>
		public bool MatchForward()
		{
			return RunRules(false);
		}

		private IEnumerable<CitationSegment> GetScope(SyncStatus2 direction)
		{
			// Idle gives the segments after the current one. Syncing gives the segments before it,
			// nearest first. Any other value searches after, then before.
			var after = Position + 1 < segments.Count ? ListExtensions.Slice(segments, Position + 1, segments.Count) : new List<CitationSegment>();
			var before = ListExtensions.Reversed(ListExtensions.Slice(segments, 0, Position));

			if(direction == SyncStatus2.Idle)
			{
				return after;
			}

			if (direction == SyncStatus2.Syncing)
			{
				return before;
			}

			return after.Concat(before);
		}

		public bool ScopeHasMatch(InstructionField name, SyncStatus2 searchDirection, List<InstructionField> searchPath = null, List<string> stopIfMeets = null, List<string> ignoreIfMeets = null)
		{
			// The wanted mark is checked before stop words, so a stop word that carries the mark
			// still returns true. Ignore words are skipped. Any other segment must carry a
			// searchPath mark, or the search ends false.
			foreach (var ingredient in GetScope(searchDirection))
			{
				if(ingredient.OverrideMark != null)
				{
					if (ingredient.OverrideMark == name)
					{
						return true;
					}
				}

				if ((ingredient.OverrideMark == null) && ingredient.HasMark(name))
				{
					return true;
				}

				if (stopIfMeets != null && stopIfMeets.Contains(ingredient.Text))
				{
					return false;
				}

				if (ignoreIfMeets != null && ignoreIfMeets.Contains(ingredient.Text))
				{
					continue;
				}

				if (searchPath == null || !ingredient.HasAnyMark(searchPath.ToArray()))
				{
					return false;
				}
			}

			return false;
		}

		public List<CitationSegment> CollectMatches(InstructionField name, SyncStatus2 searchDirection, List<InstructionField> searchPath = null, bool ignoreStops = false)
		{
			var result = new List<CitationSegment>();

			// With ignoreStops false, the scan ends at the first non-matching segment without a
			// searchPath mark. With ignoreStops true and Conflict, every match in the chain except
			// the current segment is collected.
			foreach (var ingredient in GetScope(searchDirection))
			{
				if (ingredient.OverrideMark != null)
				{
					if (ingredient.OverrideMark.Value == name)
					{
						result.Add(ingredient);
						continue;
					}
				}

				if ((ingredient.OverrideMark == null) && ingredient.HasMark(name))
				{
					result.Add(ingredient);
					continue;
				}

				if (!ignoreStops && (searchPath == null || !ingredient.HasAnyMark(searchPath.ToArray())))
				{
					break;
				}
			}

			return result;
		}
	}
}
