/*
 * Turns a free-text line into a SearchCriteria by matching it against a table of word-pattern
 * templates. The line is lowercased and cleaned by three regexes in Normalize, then split on
 * spaces. Known leading and trailing word sequences are stripped off. Each template is then
 * matched by backtracking: literal words raise the score, and each named capture must pass the
 * parser that CheckTag picks for it. The highest-scoring template supplies the kind and flags, and
 * its captures become the result's fields through ParseWholeNumber, ParseQuantity and
 * ParseDuration. The static tables are never modified after type initialization.
 */
using System.Globalization;
using System.Numerics;
using System.Text.RegularExpressions;

namespace Recipes;

public static class IngredientParser
{
	#region Grammar Format Strings

	private const string INGREDIENT = "{ingredient}";
	private const string NUMBER = "{number}";
	private const string SCALE = "{scale}";
	private const string SCALEWORD = "{scaleword}";
	private const string LIST = "{list}";
	private const string DURATION = "{duration}";

	#endregion

	#region Public API

	/// <summary>
	/// Parses each line in turn. The first result whose keyword is accepted is returned;
	/// otherwise the first parsed result, if any.
	/// </summary>
	public static SearchCriteria? ParseFirstAccepted(
		IEnumerable<string> lines,
		Func<string, bool>? isAccepted = null)
	{
		// Holds the first result whose keyword was rejected, so a later accepted line can still
		// win over it.
		SearchCriteria? fallback = null;
		foreach (var line in lines)
		{
			var result = ParseIngredient(line);
			// Lines that normalize to nothing or fit no template are skipped rather than ending
			// the search.
			if (result is null) continue;

			// A result with no keyword counts as accepted. Without a predicate, the first line
			// that parses at all is returned.
			if (result.Keyword is null || isAccepted is null || isAccepted(result.Keyword))
			{
				return result;
			}
			// `??=` keeps only the earliest rejected result; later rejected ones never replace it.
			fallback ??= result;
		}
		return fallback;
	}

	public static SearchCriteria? ParseIngredient(string ingredient)
	{
		// RemoveEmptyEntries guarantees that no token is empty, so runs of spaces cannot create
		// tokens that literal atoms would have to match.
		var tokens = Normalize(ingredient).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
		// The stripped list is never empty when tokens was non-empty, so the check below only
		// triggers for blank input.
		var strippedTokens = StripLeadingAndTrailingTokens(tokens, out var containsAmountToken);
		if (strippedTokens.Count == 0) return null;

		PhraseTemplate? bestTemplate = null;
		ParseCandidate? bestResult = null;

		foreach (var template in Templates)
		{
			// Prefixed templates only take part when a stripped leading sequence contained the
			// amount token.
			if (template.RequiresPrefix && !containsAmountToken) continue;

			ParseCandidate? result = null;
			// Each template gets a fresh, empty capture dictionary and a null candidate.
			// MatchTokens fills the candidate only if the whole token list is consumed.
			MatchTokens(template.Tokens, 0, strippedTokens, 0, 0, new Dictionary<string, List<string>>(), ref result);
			if (result is null) continue;

			// Only a strictly higher score replaces the current best. On a tie the earlier
			// template in Templates wins, so strict rows beat prefixed rows, which beat the half
			// rows.
			if (bestResult is null || result.Score > bestResult.Score)
			{
				bestTemplate = template;
				bestResult = result;
			}
		}

		if (bestResult is null) return null;

		// SortOrder starts as the template's fixed quantity: one half for half-rows and null
		// otherwise. A quantity or list capture below overwrites it.
		var finalResult = new SearchCriteria(bestTemplate!.Kind)
		{
			IncludeDrafts = bestTemplate.StartsWithConnector,
			SortOrder = bestTemplate.FixedQuantity
		};

		if (bestResult.Captures.TryGetValue(ResourceStrings.Lookup(25779), out var keywordTokens))
		{
			finalResult.Keyword = string.Join(ResourceStrings.Lookup(25427), keywordTokens);
		}

		if (bestResult.Captures.TryGetValue(ResourceStrings.Lookup(29257), out var numberTokens))
		{
			finalResult.MinServings = ParseWholeNumber(numberTokens);
		}

		if (bestResult.Captures.TryGetValue(ResourceStrings.Lookup(29283), out var quantityTokens))
		{
			finalResult.SortOrder = ParseQuantity(quantityTokens);
		}

		// The list capture is read after the quantity capture, so if a template had both, this
		// value would win. It is parsed with acceptUnconditionally false, which demands a final
		// word.
		if (bestResult.Captures.TryGetValue(ResourceStrings.Lookup(29202), out var listTokens))
		{
			finalResult.SortOrder = ParseQuantity(listTokens, false);
		}

		if (bestResult.Captures.TryGetValue(ResourceStrings.Lookup(29121), out var keyTokens))
		{
			finalResult.SelectedKey = string.Join(ResourceStrings.Lookup(25427), keyTokens);
		}

		if (bestResult.Captures.TryGetValue(ResourceStrings.Lookup(29176), out var durationTokens))
		{
			finalResult.MaxRating = ParseDuration(durationTokens);
		}

		return finalResult;
	}
	#endregion

	#region Public helpings

	public static string Normalize(string s)
	{
		// A null input is treated as empty, so the caller gets null back rather than an exception.
		var cleaned = (s ?? "")
			.ToLowerInvariant()
			.Replace(ResourceStrings.Lookup(28785), "/")
			.Replace(ResourceStrings.Lookup(28703), " ");

		// The three passes run in sequence, and each regex sees the output of the previous one, so
		// reordering them can change the result.
		cleaned = FirstCleanupRegex.Replace(cleaned, ResourceStrings.Lookup(28699));
		cleaned = SecondCleanupRegex.Replace(cleaned, ResourceStrings.Lookup(28699));
		cleaned = ThirdCleanupRegex.Replace(cleaned, ResourceStrings.Lookup(28699));

		return cleaned.Trim();
	}

	#endregion

	#region Wildcard token stripping

	/// <summary>
	/// Repeats passes until a full pass strips nothing. Each pass removes at most one leading
	/// sequence and one trailing sequence, each being the first matching entry of its table. The
	/// list passed in is reassigned, not mutated.
	/// </summary>
	private static List<string> StripLeadingAndTrailingTokens(List<string> tokens, out bool containsAmountToken)
	{
		containsAmountToken = false;
		var stripping = true;

		while (stripping && tokens.Count > 0)
		{
			stripping = false;

			foreach (var leadingList in LeadingTokenLists)
			{
				// A sequence is stripped only if at least one token would remain. For example, a
				// lone token equal to a one-word leading entry is kept, so the result is never
				// emptied by stripping.
				if (tokens.Count <= leadingList.Length) continue;

				if (tokens.Take(leadingList.Length).SequenceEqual(leadingList))
				{
					tokens = tokens.Skip(leadingList.Length).ToList();
					// Latches true once any stripped leading sequence includes this token, even if
					// later passes strip other sequences.
					containsAmountToken |= leadingList.Contains(ResourceStrings.Lookup(99145));
					stripping = true;
					// break restarts the table scan on the next pass, so earlier entries always
					// get the first chance at the new front.
					break;
				}
			}

			foreach (var trailingList in TrailingTokenLists)
			{
				if (tokens.Count <= trailingList.Length) continue;

				if (tokens.Skip(tokens.Count - trailingList.Length).SequenceEqual(trailingList))
				{
					tokens = tokens.Take(tokens.Count - trailingList.Length).ToList();
					stripping = true;
					break;
				}
			}
		}

		return tokens;
	}

	#endregion

	#region Grammar format matching

	/// <summary>
	/// Pattern words are separated by single spaces; each becomes one PatternToken in order.
	/// </summary>
	private static PatternToken[] ParseFormat(string format)
	{
		return format.Split(' ').Select(CreateToken).ToArray();
	}

	private static PatternToken CreateToken(string tok)
	{
		// A capture token keeps its whole text as the name, and that name is the key under which
		// MatchTokens stores the matched span.
		if (tok.StartsWith(ResourceStrings.Lookup(25384)))
		{
			return new PatternToken { CaptureName = tok };
		}

		var isOptional = tok.EndsWith(ResourceStrings.Lookup(32533));
		// Any trailing '?' characters are trimmed before splitting on '|', so each alternative is
		// a bare word compared for exact equality with one input token.
		return new PatternToken { Alternatives = tok.TrimEnd('?').Split('|'), IsOptional = isOptional };
	}

	/// <summary>
	/// A literal atom has Alternatives set and CaptureName null. A capture has only CaptureName
	/// set. IsOptional is only read for literals.
	/// </summary>
	private class PatternToken
	{
		public string[]? Alternatives;
		public bool IsOptional;
		public string? CaptureName;
	}

	private class PhraseTemplate
	{
		public NutritionLabel Kind;
		public PatternToken[] Tokens = [];
		public bool RequiresPrefix;
		public Fraction? FixedQuantity;

		/// <summary>
		/// True only for Carbohydrates and Fiber templates whose first token is a literal with at
		/// least one alternative in Connectors. A leading capture has null Alternatives and yields
		/// false.
		/// </summary>
		public bool StartsWithConnector
		{
			get
			{
				if (Kind == NutritionLabel.Carbohydrates || Kind == NutritionLabel.Fiber)
				{
					var alternatives = Tokens[0].Alternatives;
					if (alternatives == null) return false;
					return alternatives.Any(word => Connectors.Contains(word));
				}
				return false;
			}
		}
	}

	/// <summary>
	/// Score counts literal atoms that consumed a token; captures and skipped optional atoms add
	/// nothing.
	/// </summary>
	private class ParseCandidate
	{
		public int Score;
		public Dictionary<string, List<string>> Captures = new();
	}

	/// <summary>
	/// Row order matters: ParseIngredient keeps the first template on equal scores, so rows higher
	/// in this table win ties.
	/// </summary>
	private static readonly (NutritionLabel label, string format)[] StrictTemplateRows =
	[
	(NutritionLabel.Calories, ResourceStrings.Lookup(102495)),
	(NutritionLabel.Calories, ResourceStrings.Lookup(102466)),
	(NutritionLabel.Calories, ResourceStrings.Lookup(102500)),
	(NutritionLabel.Calories, ResourceStrings.Lookup(102418)),
	(NutritionLabel.Calories, ResourceStrings.Lookup(102403)),
	(NutritionLabel.Calories, ResourceStrings.Lookup(102544)),
	(NutritionLabel.Calories, ResourceStrings.Lookup(102535)),
	(NutritionLabel.Calories, ResourceStrings.Lookup(102572)),
	(NutritionLabel.Calories, ResourceStrings.Lookup(110424)),
	(NutritionLabel.TotalFat, ResourceStrings.Lookup(110459)),
	(NutritionLabel.TotalFat, ResourceStrings.Lookup(110452)),
	(NutritionLabel.TotalFat, ResourceStrings.Lookup(110364)),
	(NutritionLabel.TotalFat, ResourceStrings.Lookup(110355)),
	(NutritionLabel.TotalFat, ResourceStrings.Lookup(110399)),
	(NutritionLabel.TotalFat, ResourceStrings.Lookup(110386)),
	(NutritionLabel.TotalFat, ResourceStrings.Lookup(110540)),
	(NutritionLabel.SaturatedFat, ResourceStrings.Lookup(110581)),
	(NutritionLabel.SaturatedFat, ResourceStrings.Lookup(110570)),
	(NutritionLabel.SaturatedFat, ResourceStrings.Lookup(110478)),
	(NutritionLabel.SaturatedFat, ResourceStrings.Lookup(110329)),
	(NutritionLabel.SaturatedFat, ResourceStrings.Lookup(110308)),
	(NutritionLabel.SaturatedFat, ResourceStrings.Lookup(110266)),
	(NutritionLabel.TransFat, ResourceStrings.Lookup(110243)),
	(NutritionLabel.TransFat, ResourceStrings.Lookup(109914)),
	(NutritionLabel.TransFat, ResourceStrings.Lookup(117353)),
	(NutritionLabel.TransFat, ResourceStrings.Lookup(117300)),
	(NutritionLabel.TransFat, ResourceStrings.Lookup(117282)),
	(NutritionLabel.TransFat, ResourceStrings.Lookup(117455)),
	(NutritionLabel.TransFat, ResourceStrings.Lookup(117486)),
	(NutritionLabel.TransFat, ResourceStrings.Lookup(117400)),
	(NutritionLabel.TransFat, ResourceStrings.Lookup(117073)),
	(NutritionLabel.Cholesterol, ResourceStrings.Lookup(116499)),
	(NutritionLabel.Cholesterol, ResourceStrings.Lookup(116367)),
	(NutritionLabel.Cholesterol, ResourceStrings.Lookup(116052)),
	(NutritionLabel.Cholesterol, ResourceStrings.Lookup(116084)),
	(NutritionLabel.Cholesterol, ResourceStrings.Lookup(115992)),
	(NutritionLabel.Sodium, ResourceStrings.Lookup(115970)),
	(NutritionLabel.Sodium, ResourceStrings.Lookup(116190)),
	(NutritionLabel.Carbohydrates, ResourceStrings.Lookup(115830)),
	(NutritionLabel.Carbohydrates, ResourceStrings.Lookup(115736)),
	(NutritionLabel.Carbohydrates, ResourceStrings.Lookup(115755)),
	(NutritionLabel.Carbohydrates, ResourceStrings.Lookup(115218)),
	(NutritionLabel.Carbohydrates, ResourceStrings.Lookup(115244)),
	(NutritionLabel.Carbohydrates, ResourceStrings.Lookup(115432)),
	(NutritionLabel.Carbohydrates, ResourceStrings.Lookup(115349)),
	(NutritionLabel.Carbohydrates, ResourceStrings.Lookup(115364)),
	(NutritionLabel.Carbohydrates, ResourceStrings.Lookup(120861)),
	(NutritionLabel.Carbohydrates, ResourceStrings.Lookup(120839)),
	(NutritionLabel.Carbohydrates, ResourceStrings.Lookup(120879)),
	(NutritionLabel.Carbohydrates, ResourceStrings.Lookup(121042)),
	(NutritionLabel.Fiber, ResourceStrings.Lookup(121075)),
	(NutritionLabel.Fiber, ResourceStrings.Lookup(120966)),
	(NutritionLabel.Fiber, ResourceStrings.Lookup(120992)),
	(NutritionLabel.Fiber, ResourceStrings.Lookup(120568)),
	(NutritionLabel.Fiber, ResourceStrings.Lookup(120479)),
	(NutritionLabel.Fiber, ResourceStrings.Lookup(120451)),
	(NutritionLabel.Fiber, ResourceStrings.Lookup(130902)),
	(NutritionLabel.Sugars, ResourceStrings.Lookup(70416)),
	(NutritionLabel.Sugars, ResourceStrings.Lookup(70596)),
	(NutritionLabel.Sugars, ResourceStrings.Lookup(70292)),
	(NutritionLabel.Sugars, ResourceStrings.Lookup(78216)),
	(NutritionLabel.Sugars, ResourceStrings.Lookup(84975)),
	(NutritionLabel.Sugars, ResourceStrings.Lookup(84895)),
	(NutritionLabel.Sugars, ResourceStrings.Lookup(84921)),
	(NutritionLabel.Sugars, ResourceStrings.Lookup(84896)),
	(NutritionLabel.Sugars, ResourceStrings.Lookup(84604)),
	(NutritionLabel.Sugars, ResourceStrings.Lookup(84582)),
	(NutritionLabel.Protein, ResourceStrings.Lookup(84511)),
	(NutritionLabel.Protein, ResourceStrings.Lookup(84540)),
	(NutritionLabel.Protein, ResourceStrings.Lookup(84522)),
	(NutritionLabel.Protein, ResourceStrings.Lookup(84690)),
	(NutritionLabel.Protein, ResourceStrings.Lookup(84731)),
	(NutritionLabel.Protein, ResourceStrings.Lookup(84626)),
	(NutritionLabel.VitaminD, ResourceStrings.Lookup(84671)),
	(NutritionLabel.VitaminD, ResourceStrings.Lookup(84659)),
	(NutritionLabel.VitaminD, ResourceStrings.Lookup(84307)),
	(NutritionLabel.VitaminD, ResourceStrings.Lookup(84342)),
	(NutritionLabel.VitaminD, ResourceStrings.Lookup(84245)),
	(NutritionLabel.VitaminD, ResourceStrings.Lookup(84053)),
	(NutritionLabel.VitaminD, ResourceStrings.Lookup(84088)),
	(NutritionLabel.VitaminD, ResourceStrings.Lookup(84069)),
	(NutritionLabel.VitaminD, ResourceStrings.Lookup(83981)),
	(NutritionLabel.Calcium, ResourceStrings.Lookup(84019)),
	(NutritionLabel.Calcium, ResourceStrings.Lookup(84182)),
	(NutritionLabel.Calcium, ResourceStrings.Lookup(84207)),
	(NutritionLabel.Calcium, ResourceStrings.Lookup(84156)),
	(NutritionLabel.Iron, ResourceStrings.Lookup(83786)),
	(NutritionLabel.Iron, ResourceStrings.Lookup(83814)),
	(NutritionLabel.Iron, ResourceStrings.Lookup(83766)),
	(NutritionLabel.Iron, ResourceStrings.Lookup(83928)),
	(NutritionLabel.Iron, ResourceStrings.Lookup(83854)),
	(NutritionLabel.Iron, ResourceStrings.Lookup(83895)),
	(NutritionLabel.Potassium, ResourceStrings.Lookup(83536)),
	(NutritionLabel.Potassium, ResourceStrings.Lookup(83666)),
	(NutritionLabel.Potassium, ResourceStrings.Lookup(83700)),
	(NutritionLabel.Potassium, ResourceStrings.Lookup(83681)),
	(NutritionLabel.Potassium, ResourceStrings.Lookup(83634)),
	(NutritionLabel.Potassium, ResourceStrings.Lookup(83214)),
	(NutritionLabel.Potassium, ResourceStrings.Lookup(83233)),
	(NutritionLabel.Potassium, ResourceStrings.Lookup(83400)),
	(NutritionLabel.Potassium, ResourceStrings.Lookup(83445)),
	(NutritionLabel.Potassium, ResourceStrings.Lookup(83389)),
	(NutritionLabel.Servings, ResourceStrings.Lookup(88208)),
	(NutritionLabel.Servings, ResourceStrings.Lookup(88205)),
	(NutritionLabel.Servings, ResourceStrings.Lookup(88239)),
	(NutritionLabel.Servings, ResourceStrings.Lookup(87589)),
	(NutritionLabel.Portion, ResourceStrings.Lookup(86984)),
	(NutritionLabel.Portion, ResourceStrings.Lookup(86916)),
	(NutritionLabel.Portion, ResourceStrings.Lookup(86542)),
	(NutritionLabel.Portion, ResourceStrings.Lookup(86746)),
	(NutritionLabel.Portion, ResourceStrings.Lookup(86763)),
	(NutritionLabel.Portion, ResourceStrings.Lookup(86670)),
	(NutritionLabel.Portion, ResourceStrings.Lookup(86699))
	];
	/// <summary>
	/// These rows are only tried when stripping removed a leading sequence containing the amount
	/// token.
	/// </summary>
	private static readonly (NutritionLabel label, string format)[] PrefixedTemplateRows =
	[
	(NutritionLabel.TransFat, ResourceStrings.Lookup(86342)),
	(NutritionLabel.TransFat, ResourceStrings.Lookup(92589)),
	(NutritionLabel.Sugars, ResourceStrings.Lookup(92235)),
	(NutritionLabel.Servings, ResourceStrings.Lookup(92271)),
	(NutritionLabel.Portion, ResourceStrings.Lookup(92101)),
	(NutritionLabel.Portion, ResourceStrings.Lookup(91678))
	];
	/// <summary>
	/// Both formats become Sugars templates with a fixed quantity of one half.
	/// </summary>
	private static readonly string[] HalfTemplateRows = [ResourceStrings.Lookup(91852), ResourceStrings.Lookup(91799)];
	/// <summary>
	/// Read only by StartsWithConnector, against a template's first literal atom.
	/// </summary>
	private static readonly string[] Connectors = [ResourceStrings.Lookup(95176), ResourceStrings.Lookup(95174), ResourceStrings.Lookup(94753)];

	/// <summary>
	/// Entries are tried in this order on each pass. The two-word sequences ending in a given word
	/// are listed before that word alone, so the longer form is stripped as one unit.
	/// </summary>
	private static readonly string[][] LeadingTokenLists = new[]
	{
		new[] { ResourceStrings.Lookup(171098), ResourceStrings.Lookup(171179) },
		new[] { ResourceStrings.Lookup(170522), ResourceStrings.Lookup(171179) },
		new[] { ResourceStrings.Lookup(168382), ResourceStrings.Lookup(171179) },
		new[] { ResourceStrings.Lookup(171179) },
		new[] { ResourceStrings.Lookup(168382) },
		new[] { ResourceStrings.Lookup(170522) },
		new[] { ResourceStrings.Lookup(174144) },
		new[] { ResourceStrings.Lookup(174200), ResourceStrings.Lookup(174196) },
		new[] { ResourceStrings.Lookup(174190) },
		new[] { ResourceStrings.Lookup(174189) },
		new[] { ResourceStrings.Lookup(174102), ResourceStrings.Lookup(174098) },
		new[] { ResourceStrings.Lookup(174094), ResourceStrings.Lookup(174098) },
		new[] { ResourceStrings.Lookup(174088), ResourceStrings.Lookup(174098) },
		new[] { ResourceStrings.Lookup(174082) }
	};

	/// <summary>
	/// Compared against the last tokens of the list, with the same first-match-then-restart rule as
	/// the leading table.
	/// </summary>
	private static readonly string[][] TrailingTokenLists = new[]
	{
		new[] { ResourceStrings.Lookup(174082) },
		new[] { ResourceStrings.Lookup(174130) },
		new[] { ResourceStrings.Lookup(172867), ResourceStrings.Lookup(174098) },
		new[] { ResourceStrings.Lookup(172822) }
	};

	/// <summary>
	/// Static initializers run in textual order, so this list must stay below the three row arrays
	/// it reads; moved above them, it would see null arrays.
	/// </summary>
	private static readonly List<PhraseTemplate> Templates = [
		.. StrictTemplateRows.Select(row => new PhraseTemplate { Kind = row.label, Tokens = ParseFormat(row.format) }),
		.. PrefixedTemplateRows.Select(row => new PhraseTemplate { Kind = row.label, Tokens = ParseFormat(row.format), RequiresPrefix = true }),
		.. HalfTemplateRows.Select(format => new PhraseTemplate { Kind = NutritionLabel.Sugars, Tokens = ParseFormat(format), FixedQuantity = new Fraction(1, 2) }),
	];

	/// <summary>
	/// Depth-first search over all ways to align format atoms with tokens. A full alignment counts
	/// only when both indexes reach their ends together. assignments is shared along the search
	/// path and restored after each branch. bestResult is replaced only on a strictly higher score,
	/// so the first alignment found wins ties.
	/// </summary>
	private static void MatchTokens(
		PatternToken[] format,
		int formatIndex,
		List<string> tokens,
		int tokenIndex,
		int score,
		Dictionary<string, List<string>> assignments,
		ref ParseCandidate? bestResult)
	{
		if (formatIndex == format.Length)
		{
			if (tokenIndex == tokens.Count && (bestResult is null || score > bestResult.Score))
			{
				// Copies the dictionary because assignments keeps changing as the search
				// backtracks. The span lists come from GetRange, which already returns new lists.
				bestResult = new ParseCandidate { Score = score, Captures = new Dictionary<string, List<string>>(assignments) };
			}
			return;
		}

		var current = format[formatIndex];

		if (current.CaptureName != null)
		{
			// Tries every span length from 1 up to the rest of the input, shortest first. For
			// example, with 3 tokens left it tries spans of 1, 2 and 3 tokens, so a capture never
			// matches an empty span.
			for (int len = 1; len <= tokens.Count - tokenIndex; len++)
			{
				var subList = tokens.GetRange(tokenIndex, len);
				if (CheckTag(current.CaptureName, subList))
				{
					assignments[current.CaptureName] = subList;
					MatchTokens(format, formatIndex + 1, tokens, tokenIndex + len, score, assignments, ref bestResult);
					// Removing the entry undoes this branch's assignment, so sibling spans and
					// later atoms never see a stale capture.
					assignments.Remove(current.CaptureName);
				}
			}
		}
		else
		{
			// Fixed atom
			if (tokenIndex < tokens.Count && current.Alternatives!.Contains(tokens[tokenIndex]))
			{
				// A matching literal consumes one token and adds one point.
				MatchTokens(format, formatIndex + 1, tokens, tokenIndex + 1, score + 1, assignments, ref bestResult);
			}

			// Optional atom
			if (current.IsOptional)
			{
				// Optional literals also get a branch that skips them, even when the word matched.
				// Both alignments are explored, and scoring prefers the one that consumed the
				// word.
				MatchTokens(format, formatIndex + 1, tokens, tokenIndex, score, assignments, ref bestResult);
			}
		}
	}

	/// <summary>
	/// Each known tag accepts a span only if its parser returns a value, which links matching to
	/// the same parsers ParseIngredient uses. Any other tag accepts any non-empty span.
	/// </summary>
	private static bool CheckTag(string tag, List<string> tokens)
	{
		if (tag == ResourceStrings.Lookup(99130)) return ParseWholeNumber(tokens).HasValue;
		if (tag == ResourceStrings.Lookup(99289)) return ParseQuantity(tokens) != null;
		if (tag == ResourceStrings.Lookup(104119)) return ParseQuantity(tokens, false) != null;
		if (tag == ResourceStrings.Lookup(103773)) return ParseDuration(tokens).HasValue;
		if (tag == ResourceStrings.Lookup(103760)) return WordMatcher.HasNonStopWord(string.Join(ResourceStrings.Lookup(103749), tokens));
		return tokens.Count > 0;
	}
	#endregion

	#region Tokenization

	private static readonly Regex FirstCleanupRegex = new(ResourceStrings.Lookup(172808), RegexOptions.Compiled);
	private static readonly Regex SecondCleanupRegex = new(ResourceStrings.Lookup(172610), RegexOptions.Compiled);
	private static readonly Regex ThirdCleanupRegex = new(ResourceStrings.Lookup(172644), RegexOptions.Compiled);

	#endregion

	#region Number words

	// Cardinal numbers, 0 - 19
	static readonly string[] CardinalWords = { ResourceStrings.Lookup(172552), ResourceStrings.Lookup(172604), ResourceStrings.Lookup(172797), ResourceStrings.Lookup(172692), ResourceStrings.Lookup(172686), ResourceStrings.Lookup(172683), ResourceStrings.Lookup(172676), ResourceStrings.Lookup(172672), ResourceStrings.Lookup(172730), ResourceStrings.Lookup(172724), ResourceStrings.Lookup(172721), ResourceStrings.Lookup(172717), ResourceStrings.Lookup(172708), ResourceStrings.Lookup(172376), ResourceStrings.Lookup(172367), ResourceStrings.Lookup(172226), ResourceStrings.Lookup(172282), ResourceStrings.Lookup(172268), ResourceStrings.Lookup(179685), ResourceStrings.Lookup(179410) };
	// Ordinal numbers, 0 - 19
	static readonly string[] OrdinalWords = { ResourceStrings.Lookup(177181), ResourceStrings.Lookup(177214), ResourceStrings.Lookup(177205), ResourceStrings.Lookup(177196), ResourceStrings.Lookup(177190), ResourceStrings.Lookup(177350), ResourceStrings.Lookup(177344), ResourceStrings.Lookup(177313), ResourceStrings.Lookup(176910), ResourceStrings.Lookup(176905), ResourceStrings.Lookup(176899), ResourceStrings.Lookup(176957), ResourceStrings.Lookup(176946), ResourceStrings.Lookup(176938), ResourceStrings.Lookup(176929), ResourceStrings.Lookup(177108), ResourceStrings.Lookup(177098), ResourceStrings.Lookup(177135), ResourceStrings.Lookup(177054), ResourceStrings.Lookup(177031) };
	// Cardinal tens, indexed by tens digit
	static readonly string[] TensWords = { "", "", ResourceStrings.Lookup(177081), ResourceStrings.Lookup(177067), ResourceStrings.Lookup(176732), ResourceStrings.Lookup(176722), ResourceStrings.Lookup(176715), ResourceStrings.Lookup(176709), ResourceStrings.Lookup(176765), ResourceStrings.Lookup(176756) };
	// Ordinal tens, indexed by tens digit
	static readonly string[] OrdinalTensWords = { "", "", ResourceStrings.Lookup(176751), ResourceStrings.Lookup(176736), ResourceStrings.Lookup(176661), ResourceStrings.Lookup(176649), ResourceStrings.Lookup(176696), ResourceStrings.Lookup(176689), ResourceStrings.Lookup(176676), ResourceStrings.Lookup(176858) };

	/// <summary>
	/// Group 1 of a match is read as the integer value.
	/// </summary>
	private static readonly Regex WholeNumberRegex = new(ResourceStrings.Lookup(176771), RegexOptions.Compiled);

	/// <summary>
	/// These lookups run before every other quantity rule, in both the capture check and the
	/// conversion. A key here is returned without the range check or the final-word requirement.
	/// One key shares its resource id with an OrdinalWords entry, so that word yields one third
	/// despite the ordinal rejection below.
	/// </summary>
	private static readonly Dictionary<string, Fraction> SpecialQuantityMap = new()
	{
		[ResourceStrings.Lookup(176804)] = new Fraction(2),
		[ResourceStrings.Lookup(176504)] = new Fraction(2),
		[ResourceStrings.Lookup(176498)] = new Fraction(3),
		[ResourceStrings.Lookup(176493)] = new Fraction(3),
		[ResourceStrings.Lookup(176484)] = new Fraction(4),

		[ResourceStrings.Lookup(176410)] = new Fraction(1, 2),
		[ResourceStrings.Lookup(176407)] = new Fraction(1, 2),
		[ResourceStrings.Lookup(176401)] = new Fraction(1, 2),
		[ResourceStrings.Lookup(176393)] = new Fraction(1, 2),
		[ResourceStrings.Lookup(176594)] = new Fraction(1, 2),

		[ResourceStrings.Lookup(176629)] = new Fraction(1, 3),
		[ResourceStrings.Lookup(176621)] = new Fraction(1, 3),
		[ResourceStrings.Lookup(177196)] = new Fraction(1, 3),

		[ResourceStrings.Lookup(176535)] = new Fraction(1, 4),
		[ResourceStrings.Lookup(176575)] = new Fraction(1, 4),
		[ResourceStrings.Lookup(176193)] = new Fraction(1, 4),
		[ResourceStrings.Lookup(176233)] = new Fraction(1, 4),
		[ResourceStrings.Lookup(176157)] = new Fraction(1, 4),

		[ResourceStrings.Lookup(176144)] = new Fraction(3, 2),
		[ResourceStrings.Lookup(176131)] = new Fraction(3, 2),
		[ResourceStrings.Lookup(176172)] = new Fraction(3, 2),
		[ResourceStrings.Lookup(176351)] = new Fraction(3, 2),

		[ResourceStrings.Lookup(176382)] = new Fraction(1),
		[ResourceStrings.Lookup(176375)] = new Fraction(1),
		[ResourceStrings.Lookup(176366)] = new Fraction(1)
	};

	/// <summary>
	/// Group 1 holds the numeric text. A successful group 2 counts the same as a trailing final
	/// word.
	/// </summary>
	private static readonly Regex QuantityRegex = new(ResourceStrings.Lookup(176274), RegexOptions.Compiled);

	/// <summary>
	/// A duration span must contain at least one of these words. They also mark which count words
	/// are converted.
	/// </summary>
	private static readonly HashSet<string> DurationUnits = new()
	{
		ResourceStrings.Lookup(176292), ResourceStrings.Lookup(184152), ResourceStrings.Lookup(184170), ResourceStrings.Lookup(184169),
		ResourceStrings.Lookup(184091), ResourceStrings.Lookup(184082), ResourceStrings.Lookup(184108), ResourceStrings.Lookup(183418),
		ResourceStrings.Lookup(177205), ResourceStrings.Lookup(187102), ResourceStrings.Lookup(187094), ResourceStrings.Lookup(187090)
	};

	/// <summary>
	/// Applied in order as plain substring replacements on the padded text, each seeing the output
	/// of the ones before.
	/// </summary>
	private static readonly (string search, string replacement)[] DurationReplacements =
	[
		(ResourceStrings.Lookup(187087), ResourceStrings.Lookup(187134)),
		(ResourceStrings.Lookup(187123), ResourceStrings.Lookup(187134)),
		(ResourceStrings.Lookup(187035), ResourceStrings.Lookup(187134)),
		(ResourceStrings.Lookup(187023), ResourceStrings.Lookup(187066)),
		(ResourceStrings.Lookup(186730), ResourceStrings.Lookup(186637)),
		(ResourceStrings.Lookup(186588), ResourceStrings.Lookup(186637)),
		(ResourceStrings.Lookup(186560), ResourceStrings.Lookup(186637)),
		(ResourceStrings.Lookup(186609), ResourceStrings.Lookup(186637)),
		(ResourceStrings.Lookup(186520), ResourceStrings.Lookup(186510)),
		(ResourceStrings.Lookup(186548), ResourceStrings.Lookup(186539)),
		(ResourceStrings.Lookup(186200), ResourceStrings.Lookup(185919))
	];

	/// <summary>
	/// Applied only when the next word is a duration unit, turning the word into its count.
	/// </summary>
	private static readonly Dictionary<string, int> CountWords = new()
	{
		[ResourceStrings.Lookup(185356)] = 1,
		[ResourceStrings.Lookup(185352)] = 2,
		[ResourceStrings.Lookup(185351)] = 2,
		[ResourceStrings.Lookup(185347)] = 4,
		[ResourceStrings.Lookup(185407)] = 8
	};

	#endregion

	#region Whole number parsing

	/// <summary>
	/// Accepts one or two tokens and returns null for any other count. Results are limited to 1
	/// through 100, so a word for zero or a digit string above 100 gives null.
	/// </summary>
	public static int? ParseWholeNumber(IList<string> tokens)
	{
		int? result = null;

		if (tokens.Count == 1)
		{
			var match = WholeNumberRegex.Match(tokens[0]);
			if (match.Success) result = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
			else result = GetCardinalNumberFromWord(tokens[0]);
		}
		else if (tokens.Count == 2)
		{
			// TensWords holds empty placeholders at 0 and 1, so only indexes from 2 up are real
			// tens.
			var tensIndex = Array.IndexOf(TensWords, tokens[0]);
			var onesWord = GetCardinalNumberFromWord(tokens[1]);
			// For example, a tens word at index 4 followed by a ones word worth 7 gives 4 * 10 + 7
			// = 47. The ones word may also be an ordinal, since GetCardinalNumberFromWord accepts
			// both.
			if (tensIndex >= 2 && onesWord is >= 1 and <= 9) result = tensIndex * 10 + onesWord.Value;
			else if ((tokens[0] == ResourceStrings.Lookup(103794) || tokens[0] == ResourceStrings.Lookup(103780)) && tokens[1] == ResourceStrings.Lookup(103778)) result = 100;
		}

		return result is >= 1 and <= 100 ? result : null;
	}

	/// <summary>
	/// Tries cardinals, then ordinals (both 0 to 19 by index), then cardinal tens and ordinal tens
	/// (index times 10, for example index 3 gives 30), then one word for 100. It returns null when
	/// nothing matches.
	/// </summary>
	private static int? GetCardinalNumberFromWord(string word)
	{
		int index = Array.IndexOf(CardinalWords, word);
		if (index < 0) index = Array.IndexOf(OrdinalWords, word);
		if (index < 0) { int tens = Array.IndexOf(TensWords, word); index = tens >= 2 ? tens * 10 : -1; }
		if (index < 0) { int tens = Array.IndexOf(OrdinalTensWords, word); index = tens >= 2 ? tens * 10 : -1; }
		if (index < 0 && word == ResourceStrings.Lookup(103721)) index = 100;
		return index < 0 ? null : index;
	}

	/// <summary>
	/// Excludes the index-0 cardinal and all ordinals, so ParseDuration only rewrites cardinal
	/// words from one upward.
	/// </summary>
	private static bool IsPartOfWholeNumber(string word) => Array.IndexOf(CardinalWords, word) > 0 || Array.IndexOf(TensWords, word) >= 2;

	/// <summary>
	/// Used by ParseQuantity to reject whole numbers spelled with any ordinal word.
	/// </summary>
	private static bool IsKnownNumberWord(string word) => OrdinalWords.Contains(word) || OrdinalTensWords.Contains(word);

	#endregion

	#region Quantity parsing

	public static Fraction? ParseQuantity(IList<string> tokens)
	{
		return ParseQuantity(tokens, true);
	}

	/// <summary>
	/// With acceptUnconditionally false, a value is only returned if a final word or the regex's
	/// group 2 was present. Apart from SpecialQuantityMap hits, results must lie above 0 and at
	/// most 100.
	/// </summary>
	public static Fraction? ParseQuantity(IList<string> tokens, bool acceptUnconditionally)
	{
		// Limit results to plausible quantities.

		var joined = string.Join(ResourceStrings.Lookup(103928), tokens);
		if (SpecialQuantityMap.TryGetValue(joined, out var fixedFraction)) return fixedFraction;

		var parsableTokens = tokens.ToList();
		var hadFinalWord = false;
		// The final word is only stripped from spans of two or more tokens, so it is never parsed
		// alone.
		if (parsableTokens.Count > 1)
		{
			if (parsableTokens.Last() == ResourceStrings.Lookup(103916) || parsableTokens.Last() == ResourceStrings.Lookup(103856))
			{
				parsableTokens.RemoveAt(parsableTokens.Count - 1);
				hadFinalWord = true;
			}
		}

		Fraction? parsedFraction = null;
		if (parsableTokens.Count == 1 && QuantityRegex.Match(parsableTokens[0]) is { Success: true } fractionResult)
		{
			// A stripped final word plus group 2 on the same number counts as two final markers
			// and is rejected.
			if (hadFinalWord && fractionResult.Groups[2].Success) return null;
			hadFinalWord = hadFinalWord || fractionResult.Groups[2].Success;

			var fractionString = fractionResult.Groups[1].Value;
			if (fractionString.Contains(ResourceStrings.Lookup(103854)))
			{
				var components = fractionString.Split('/');
				var denom = BigInteger.Parse(components[1], CultureInfo.InvariantCulture);
				// A zero denominator leaves parsedFraction null, so the method returns null
				// instead of building a fraction.
				if (denom != 0)
				{
					parsedFraction = new Fraction(BigInteger.Parse(components[0], CultureInfo.InvariantCulture), denom);
				}
			}
			else
			{
				// A decimal goes through Fraction.FromDouble with 1e-6 as its second argument.
				parsedFraction = Fraction.FromDouble(double.Parse(fractionString, CultureInfo.InvariantCulture), 1e-6);
			}
		}
		else if (ParseWholeNumber(parsableTokens) is { } parsedInt && !parsableTokens.Any(IsKnownNumberWord))
		{
			parsedFraction = new Fraction((BigInteger)parsedInt);
		}

		if (parsedFraction == null || !acceptUnconditionally && !hadFinalWord) return null;

		var asDouble = parsedFraction.ToDouble();
		// For example, 3/2 gives 1.5 and passes, while 150 or 0/4 returns null.
		if (asDouble is <= 0 or > 100) return null;

		return parsedFraction;
	}
	#endregion

	#region Duration parsing

	/// <summary>
	/// Returns a total in seconds, between above 0 and 86400, or null. The work runs in four
	/// passes: substring rewrites, number words to digits, half-step merging, then summing
	/// number-unit pairs.
	/// </summary>
	public static double? ParseDuration(IList<string> tokens)
	{
		if (!tokens.Any(DurationUnits.Contains)) return null;

		var separator = ResourceStrings.Lookup(103852);
		// Padding both ends with the separator makes the first and last words bordered the same
		// way as inner ones when the search strings are applied.
		var text = separator + string.Join(separator, tokens) + separator;
		foreach (var (search, replacement) in DurationReplacements)
		{
			text = text.Replace(search, replacement);
		}

		var words = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();

		var numberedWords = new List<string>();
		for (int i = 0; i < words.Count; i++)
		{
			var word = words[i];
			var next = i + 1 < words.Count ? words[i + 1] : null;

			// Two adjacent cardinal words that form a valid whole number become one digit string.
			// For example, a tens word and a ones word become "47", and the index skips the second
			// word.
			if (next != null && IsPartOfWholeNumber(word) && IsPartOfWholeNumber(next)
				&& ParseWholeNumber(new[] { word, next }) is { } pairValue)
			{
				numberedWords.Add(pairValue.ToString(CultureInfo.InvariantCulture));
				i++;
				continue;
			}

			if (IsPartOfWholeNumber(word) && ParseWholeNumber(new[] { word }) is { } singleValue)
			{
				numberedWords.Add(singleValue.ToString(CultureInfo.InvariantCulture));
				continue;
			}

			// Count words become digits only before a unit, so the same word elsewhere stays text.
			if (next != null && DurationUnits.Contains(next) && CountWords.TryGetValue(word, out var count))
			{
				numberedWords.Add(count.ToString(CultureInfo.InvariantCulture));
			}
			else
			{
				numberedWords.Add(word);
			}
		}

		var halfWords = new[] { ResourceStrings.Lookup(103850), ResourceStrings.Lookup(103518), ResourceStrings.Lookup(103454) };
		var mergedWords = new List<string>();
		for (int i = 0; i < numberedWords.Count; i++)
		{
			var isNumber = TryParseNumber(numberedWords[i], out var value);
			// A number followed by the three half words becomes value + 0.5; for example 2
			// followed by them gives "2.5". i += 3 together with the loop increment consumes all
			// four entries.
			if (isNumber && MatchesAt(numberedWords, i + 1, halfWords))
			{
				mergedWords.Add((value + 0.5).ToString(CultureInfo.InvariantCulture));
				i += 3;
			}
			else if (isNumber && i + 1 < numberedWords.Count && DurationUnits.Contains(numberedWords[i + 1]) && MatchesAt(numberedWords, i + 2, halfWords))
			{
				mergedWords.Add((value + 0.5).ToString(CultureInfo.InvariantCulture));
				mergedWords.Add(numberedWords[i + 1]);
				i += 4;
			}
			else
			{
				mergedWords.Add(numberedWords[i]);
			}
		}

		double totalSeconds = 0;
		var found = false;
		for (int i = 0; i + 1 < mergedWords.Count; i++)
		{
			// Words that are not numbers are skipped, so stray text between number-unit pairs does
			// not stop the sum.
			if (!TryParseNumber(mergedWords[i], out var amount)) continue;

			// Handles a number, a slash fraction, then a unit. For example, 1, 1/2 and a word
			// worth 3600 add (1 + 0.5) * 3600 = 5400 seconds.
			if (i + 2 < mergedWords.Count && mergedWords[i + 1].Contains(ResourceStrings.Lookup(103451))
				&& TryParseNumber(mergedWords[i + 1], out var fraction)
				&& GetUnitSeconds(mergedWords[i + 2]) is { } fractionUnit)
			{
				totalSeconds += (amount + fraction) * fractionUnit;
				found = true;
				i += 2;
				continue;
			}

			// A plain number followed by a unit adds amount times that unit's seconds. A number
			// with no unit after it adds nothing.
			if (GetUnitSeconds(mergedWords[i + 1]) is { } unit)
			{
				totalSeconds += amount * unit;
				found = true;
				i++;
			}
		}

		// Both a missing pair and an out-of-range total, such as 0 or more than one day, give
		// null.
		if (!found || totalSeconds is not (> 0 and <= 86400)) return null;
		return totalSeconds;
	}

	/// <summary>
	/// Accepts invariant-culture floats or a single a/b pair with a positive denominator. On
	/// failure value is set to 0.
	/// </summary>
	private static bool TryParseNumber(string text, out double value)
	{
		if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)) return true;

		var parts = text.Split('/');
		if (parts.Length == 2
			&& double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var numerator)
			&& double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var denominator)
			&& denominator > 0)
		{
			value = numerator / denominator;
			return true;
		}

		value = 0;
		return false;
	}

	/// <summary>
	/// Each of the three groups maps four unit words to 3600, 60 or 1 seconds. Anything else gives
	/// null, which the summing loop treats as "not a unit".
	/// </summary>
	private static double? GetUnitSeconds(string unit)
	{
		if (unit == null) return null;

		if (unit == ResourceStrings.Lookup(103337) || unit == ResourceStrings.Lookup(102883)
			|| unit == ResourceStrings.Lookup(102890) || unit == ResourceStrings.Lookup(102884)) return 3600;
		if (unit == ResourceStrings.Lookup(102900) || unit == ResourceStrings.Lookup(102815)
			|| unit == ResourceStrings.Lookup(102807) || unit == ResourceStrings.Lookup(102793)) return 60;
		if (unit == ResourceStrings.Lookup(102897) || unit == ResourceStrings.Lookup(102811)
			|| unit == ResourceStrings.Lookup(102798) || unit == ResourceStrings.Lookup(102785)) return 1;
		return null;
	}

	/// <summary>
	/// Returns false when the expected sequence would run past the end of the list; otherwise it
	/// compares words in order for exact equality.
	/// </summary>
	private static bool MatchesAt(List<string> tokens, int start, params string[] expected)
	{
		if (start + expected.Length > tokens.Count) return false;

		for (int i = 0; i < expected.Length; i++)
		{
			if (tokens[start + i] != expected[i]) return false;
		}
		return true;
	}
	#endregion
}
