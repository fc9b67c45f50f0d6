/*
 * Scores how well query term sets fit a candidate string, as part of FoodIndex, and decides
 * whether a candidate is blocked, compatible or matching. Most methods turn the candidate into a
 * term set with GetCachedTerms or into a head and qualifiers split on commas, then compare them
 * with fixed word lists read through ResourceStrings.Lookup. The float scorers return small
 * bonuses or penalties, and several are capped with Math.Min. IsExtendedMatch depends on
 * IsBlockedCandidate. IsBlockedCandidate and ScorePositionalMatch defer to IsValidArgument, which
 * reads TermFlags and GroupedTerms. ScoreNameSimilarity sums ScoreAnyPairing results.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Recipes;

public sealed partial class FoodIndex : IFoodLinker
{
	/// <summary>
	/// Returns true when every term of a is dropped, either by the predicate built on b or by one
	/// of the pairwise rules below. Each rule removes a term only when b holds a named partner
	/// term. An empty a gives true.
	/// </summary>
	private static bool HasNoConflicts(IReadOnlySet<string> a, IReadOnlySet<string> b)
	{
		ExcludedSetFilter filter = new ExcludedSetFilter();
		filter.ExcludedSet = b;
		// ToHashSet builds a new set, so the removals below change only this remainder and never
		// a.
		var hashSet = a.Where(filter.IsNotExcluded).ToHashSet();
		// The rules run in order against the shrinking remainder, so a term removed by an earlier
		// rule makes any later test on that term false.
		if (hashSet.Contains(ResourceStrings.Lookup(181966)) && b.Overlaps((new string[] { ResourceStrings.Lookup(181961), ResourceStrings.Lookup(181952), ResourceStrings.Lookup(182010), ResourceStrings.Lookup(182002), ResourceStrings.Lookup(181996), ResourceStrings.Lookup(181988), ResourceStrings.Lookup(181915), ResourceStrings.Lookup(181905), ResourceStrings.Lookup(181897) })))
		{
			hashSet.Remove(ResourceStrings.Lookup(181966));
		}
		if (hashSet.Contains(ResourceStrings.Lookup(181961)) && b.Contains(ResourceStrings.Lookup(181966)))
		{
			hashSet.Remove(ResourceStrings.Lookup(181961));
		}
		if (hashSet.Contains(ResourceStrings.Lookup(181949)) && b.Contains(ResourceStrings.Lookup(181943)))
		{
			hashSet.Remove(ResourceStrings.Lookup(181949));
		}
		if (hashSet.Contains(ResourceStrings.Lookup(181943)) && b.Contains(ResourceStrings.Lookup(181949)))
		{
			hashSet.Remove(ResourceStrings.Lookup(181943));
		}
		if (hashSet.Contains(ResourceStrings.Lookup(181939)) && b.Overlaps((new string[] { ResourceStrings.Lookup(181943), ResourceStrings.Lookup(181928), ResourceStrings.Lookup(181599) })))
		{
			hashSet.Remove(ResourceStrings.Lookup(181939));
		}
		if (hashSet.Contains(ResourceStrings.Lookup(181943)) && b.Contains(ResourceStrings.Lookup(181939)))
		{
			hashSet.Remove(ResourceStrings.Lookup(181943));
		}
		if (hashSet.Contains(ResourceStrings.Lookup(181593)) && b.Contains(ResourceStrings.Lookup(181966)))
		{
			hashSet.Remove(ResourceStrings.Lookup(181593));
		}
		if (hashSet.Contains(ResourceStrings.Lookup(182010)) && b.Contains(ResourceStrings.Lookup(181585)))
		{
			hashSet.Remove(ResourceStrings.Lookup(182010));
		}
		if (hashSet.Contains(ResourceStrings.Lookup(181585)) && b.Contains(ResourceStrings.Lookup(182010)))
		{
			hashSet.Remove(ResourceStrings.Lookup(181585));
		}
		if (hashSet.Contains(ResourceStrings.Lookup(181522)) && b.Contains(ResourceStrings.Lookup(181517)))
		{
			hashSet.Remove(ResourceStrings.Lookup(181522));
		}
		if (hashSet.Contains(ResourceStrings.Lookup(181506)) && b.Contains(ResourceStrings.Lookup(181563)))
		{
			hashSet.Remove(ResourceStrings.Lookup(181506));
		}
		if (hashSet.Contains(ResourceStrings.Lookup(181517)) && b.Contains(ResourceStrings.Lookup(181522)))
		{
			hashSet.Remove(ResourceStrings.Lookup(181517));
		}
		// This rule tests only b. When b holds both listed words, two terms leave the remainder
		// whether they are present or not, because ExceptWith ignores absent items.
		if (b.IsSupersetOf((new string[] { ResourceStrings.Lookup(181555), ResourceStrings.Lookup(181548) })))
		{
			hashSet.ExceptWith((new string[] { ResourceStrings.Lookup(181517), ResourceStrings.Lookup(181545) }));
		}
		if (hashSet.Contains(ResourceStrings.Lookup(181563)) && b.Contains(ResourceStrings.Lookup(181506)))
		{
			hashSet.Remove(ResourceStrings.Lookup(181563));
		}
		if (hashSet.Contains(ResourceStrings.Lookup(181726)) && b.Contains(ResourceStrings.Lookup(181720)))
		{
			hashSet.Remove(ResourceStrings.Lookup(181726));
		}
		// The result is true only when no term of a survives.
		return hashSet.Count == 0;
	}

	/// <summary>
	/// Counts the members of a that the predicate configured with b accepts, so the result runs
	/// from 0 to a.Count.
	/// </summary>
	private static int CountOverlap(IReadOnlySet<string> a, IReadOnlySet<string> b)
	{
		ExcludedSetMatcher matcher = new ExcludedSetMatcher();
		matcher.ExcludedSet = b;
		return a.Count(matcher.IsExcluded);
	}

	/// <summary>
	/// Needs one list to hit a and the other list to hit b, in either direction. For example, c in
	/// a with d in b passes, but c found in both a and b with d in neither fails.
	/// </summary>
	private static bool HasCrossMatch(IReadOnlySet<string> a, IReadOnlySet<string> b, IReadOnlyCollection<string> c, IReadOnlyCollection<string> d)
	{
		if ((c.Any(a.Contains) && d.Any(b.Contains)) || (d.Any(a.Contains) && c.Any(b.Contains)))
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// Sums fixed pair bonuses between the first side (terms of a joined with b) and the terms of
	/// c, then caps the total at 0.35. For example, 0.16 + 0.2 = 0.36 is returned as 0.35.
	/// </summary>
	private static float ScoreNameSimilarity(string a, IReadOnlyCollection<string> b, string c)
	{
		HashSet<string> hashSet = GetCachedTerms(a);
		// Adding b before any rule runs lets a pairing come from either a or b.
		hashSet.UnionWith(b);
		HashSet<string> hashSet2 = GetCachedTerms(c);
		float num = 0f;
		// Each ScoreAnyPairing call adds its weight when one list appears on one side and the
		// other list appears on the opposite side.
		num += ScoreAnyPairing(hashSet, hashSet2, new string[3] { ResourceStrings.Lookup(181260), ResourceStrings.Lookup(181310), ResourceStrings.Lookup(181304) }, new string[10]
		{
			ResourceStrings.Lookup(181497), ResourceStrings.Lookup(181473), ResourceStrings.Lookup(181380), ResourceStrings.Lookup(181423), ResourceStrings.Lookup(181077), ResourceStrings.Lookup(181071), ResourceStrings.Lookup(181058), ResourceStrings.Lookup(181115), ResourceStrings.Lookup(181105), ResourceStrings.Lookup(181097)
		}, 0.16f);
		num += ScoreAnyPairing(hashSet, hashSet2, new string[1] { ResourceStrings.Lookup(181021) }, new string[1] { ResourceStrings.Lookup(181012) }, 0.2f);
		num += ScoreAnyPairing(hashSet, hashSet2, new string[2] { ResourceStrings.Lookup(181260), ResourceStrings.Lookup(181310) }, new string[2] { ResourceStrings.Lookup(181005), ResourceStrings.Lookup(180996) }, 0.14f);
		num += ScoreAnyPairing(hashSet, hashSet2, new string[2] { ResourceStrings.Lookup(181260), ResourceStrings.Lookup(181310) }, new string[1] { ResourceStrings.Lookup(181055) }, 0.16f);
		num += ScoreAnyPairing(hashSet, hashSet2, new string[2] { ResourceStrings.Lookup(181260), ResourceStrings.Lookup(181310) }, new string[1] { ResourceStrings.Lookup(181049) }, 0.2f);
		// Adds 0.18 when this word is present only on c's side. The check below tests a different
		// first-side word, so both can fire together for 0.26.
		if (!hashSet.Contains(ResourceStrings.Lookup(181049)) && hashSet2.Contains(ResourceStrings.Lookup(181049)))
		{
			num += 0.18f;
		}
		if (hashSet.Contains(ResourceStrings.Lookup(181040)) && hashSet2.Contains(ResourceStrings.Lookup(181049)))
		{
			num += 0.08f;
		}
		// Holds the ten words of the first pairing plus one more.
		string[] array = new string[11]
		{
			ResourceStrings.Lookup(181497), ResourceStrings.Lookup(181473), ResourceStrings.Lookup(181380), ResourceStrings.Lookup(181423), ResourceStrings.Lookup(181077), ResourceStrings.Lookup(181034), ResourceStrings.Lookup(181071), ResourceStrings.Lookup(181058), ResourceStrings.Lookup(181115), ResourceStrings.Lookup(181105),
			ResourceStrings.Lookup(181097)
		};
		// Adds 0.14 only when the first side has one of the three group words, has none of the
		// array, and c's side has one of the array.
		if (hashSet.Overlaps((new string[] { ResourceStrings.Lookup(181005), ResourceStrings.Lookup(181055), ResourceStrings.Lookup(180996) })) && !hashSet.Overlaps(array) && hashSet2.Overlaps(array))
		{
			num += 0.14f;
		}
		return Math.Min(num, 0.35f);
	}

	/// <summary>
	/// Tests the rules in order, and the first one that fires decides the value (0.12 to 0.3). Each
	/// rule fires when c's terms contain a word that neither a nor b holds. When no rule fires, the
	/// result is 0.
	/// </summary>
	private static float ScoreMissingTerm(IReadOnlySet<string> a, IReadOnlyCollection<string> b, string c)
	{
		KnownTokenFilter filter = new KnownTokenFilter();
		filter.KnownSet = a;
		filter.KnownList = b;
		HashSet<string> hashSet = GetCachedTerms(c);
		if (hashSet.Contains(ResourceStrings.Lookup(181170)) && hashSet.Contains(ResourceStrings.Lookup(185116)) && !a.Contains(ResourceStrings.Lookup(185116)) && !b.Contains(ResourceStrings.Lookup(185116)))
		{
			return 0.12f;
		}
		string[] items = new string[3] { ResourceStrings.Lookup(185109), ResourceStrings.Lookup(185098), ResourceStrings.Lookup(185135) };
		// Fires when c has any of the three words, unless the KnownTokenFilter predicate built on
		// a and b accepts one of them.
		if (items.Any(hashSet.Contains) && !items.Any(filter.IsKnown))
		{
			return 0.3f;
		}
		if (hashSet.Contains(ResourceStrings.Lookup(185129)) && !a.Contains(ResourceStrings.Lookup(185129)) && !b.Contains(ResourceStrings.Lookup(185129)))
		{
			return 0.18f;
		}
		if (hashSet.Contains(ResourceStrings.Lookup(185310)) && !a.Contains(ResourceStrings.Lookup(185310)) && !b.Contains(ResourceStrings.Lookup(185310)))
		{
			return 0.18f;
		}
		// Fires when c holds both words and neither a nor b holds both of them together. Holding
		// only one of the two does not stop it.
		if ((hashSet.Contains(ResourceStrings.Lookup(185305)) && hashSet.Contains(ResourceStrings.Lookup(185301))) && ((!a.Contains(ResourceStrings.Lookup(185305)) || !a.Contains(ResourceStrings.Lookup(185301))) && (!b.Contains(ResourceStrings.Lookup(185305)) || !b.Contains(ResourceStrings.Lookup(185301)))))
		{
			return 0.18f;
		}
		if (hashSet.Contains(ResourceStrings.Lookup(185292)) && !a.Contains(ResourceStrings.Lookup(185292)) && !b.Contains(ResourceStrings.Lookup(185292)))
		{
			return 0.14f;
		}
		return 0f;
	}

	/// <summary>
	/// Adds 0.12 for each listed word that the filter accepts, plus 0.18 when the flag is set, and
	/// caps the sum at 0.3. For example, one hit alone gives 0.12, while two hits with the flag
	/// give 0.42, returned as 0.3.
	/// </summary>
	private static float ScoreKeywordCount(IReadOnlySet<string> a, string b)
	{
		TokenListFilter filter = new TokenListFilter();
		filter.AllowedSet = a;
		HashSet<string> hashSet = GetCachedTerms(b);
		filter.Tokens = hashSet;
		int num = new string[18]
		{
			ResourceStrings.Lookup(184954), ResourceStrings.Lookup(184951), ResourceStrings.Lookup(184944), ResourceStrings.Lookup(184938), ResourceStrings.Lookup(184837), ResourceStrings.Lookup(185044), ResourceStrings.Lookup(185040), ResourceStrings.Lookup(185037), ResourceStrings.Lookup(185030), ResourceStrings.Lookup(185076),
			ResourceStrings.Lookup(185022), ResourceStrings.Lookup(185012), ResourceStrings.Lookup(185004), ResourceStrings.Lookup(184999), ResourceStrings.Lookup(184670), ResourceStrings.Lookup(184665), ResourceStrings.Lookup(184659), ResourceStrings.Lookup(184652)
		}.Count(filter.IsMatchingToken);
		// This is a fresh set on every call, so the removal below affects only this call.
		HashSet<string> hashSet2 = new HashSet<string>((new string[] { ResourceStrings.Lookup(184649), ResourceStrings.Lookup(184702), ResourceStrings.Lookup(184604), ResourceStrings.Lookup(184628), ResourceStrings.Lookup(184623), ResourceStrings.Lookup(184617), ResourceStrings.Lookup(184608), ResourceStrings.Lookup(184795), ResourceStrings.Lookup(184787), ResourceStrings.Lookup(184778), ResourceStrings.Lookup(184770), ResourceStrings.Lookup(184828), ResourceStrings.Lookup(184816), ResourceStrings.Lookup(184808), ResourceStrings.Lookup(184800), ResourceStrings.Lookup(184726), ResourceStrings.Lookup(184720), ResourceStrings.Lookup(184712), ResourceStrings.Lookup(184747), ResourceStrings.Lookup(184670), ResourceStrings.Lookup(184665) }), System.StringComparer.Ordinal);
		// When both a and c's terms hold this word, one entry leaves the list before the flag is
		// computed.
		if (a.Contains(ResourceStrings.Lookup(184386)) && hashSet.Contains(ResourceStrings.Lookup(184386)))
		{
			hashSet2.Remove(ResourceStrings.Lookup(184787));
		}
		bool flag = hashSet2.Any(filter.IsUnlistedToken);
		// Under this condition the flag is recomputed from a literal list using a different
		// predicate, so the earlier result and the removal above are discarded. The new list
		// leaves out four entries of the first list, one of them the word this condition found in
		// c.
		if (a.Contains(ResourceStrings.Lookup(184444)) && hashSet.Contains(ResourceStrings.Lookup(184623)))
		{
			flag = new string[17]
			{
				ResourceStrings.Lookup(184649), ResourceStrings.Lookup(184702), ResourceStrings.Lookup(184604), ResourceStrings.Lookup(184628), ResourceStrings.Lookup(184617), ResourceStrings.Lookup(184608), ResourceStrings.Lookup(184795), ResourceStrings.Lookup(184787), ResourceStrings.Lookup(184778), ResourceStrings.Lookup(184828),
				ResourceStrings.Lookup(184816), ResourceStrings.Lookup(184808), ResourceStrings.Lookup(184800), ResourceStrings.Lookup(184726), ResourceStrings.Lookup(184720), ResourceStrings.Lookup(184712), ResourceStrings.Lookup(184747)
			}.Any(filter.IsPendingToken);
		}
		return Math.Min((0.12f * (float)num) + (flag ? 0.18f : 0f), 0.3f);
	}

	/// <summary>
	/// Returns 0.1 for an exact set match, 0.1 or 0.14 for some covering matches, and 0 otherwise,
	/// checking in the order below.
	/// </summary>
	private static float ScoreSingleToken(IReadOnlySet<string> a, string b)
	{
		HashSet<string> hashSet = GetCachedTerms(b);
		// The swaps below work on this copy, so the later checks still see c's own terms in
		// hashSet.
		HashSet<string> hashSet2 = new HashSet<string>(hashSet, System.StringComparer.Ordinal);
		// These two words stand in for each other. When a has one of them and c has only the
		// other, the copy swaps it so the SetEquals test can succeed.
		if (a.Contains(ResourceStrings.Lookup(184440)) && hashSet2.Contains(ResourceStrings.Lookup(184434)) && !hashSet2.Contains(ResourceStrings.Lookup(184440)))
		{
			hashSet2.Remove(ResourceStrings.Lookup(184434));
			hashSet2.Add(ResourceStrings.Lookup(184440));
		}
		if (a.Contains(ResourceStrings.Lookup(184434)) && hashSet2.Contains(ResourceStrings.Lookup(184440)) && !hashSet2.Contains(ResourceStrings.Lookup(184434)))
		{
			hashSet2.Remove(ResourceStrings.Lookup(184440));
			hashSet2.Add(ResourceStrings.Lookup(184434));
		}
		if (a.SetEquals(hashSet2))
		{
			return 0.1f;
		}
		// Otherwise every term of a must appear in c's unswapped terms, or the score is 0.
		if (!a.All(hashSet.Contains))
		{
			return 0f;
		}
		if (hashSet.Contains(ResourceStrings.Lookup(184378)))
		{
			return 0.1f;
		}
		// Past this point only a single-term query can score 0.14. It needs c to contain one of
		// the two interchangeable words and none of the twelve words below.
		if (a.Count != 1)
		{
			return 0f;
		}
		if (!hashSet.Overlaps(new string[2] { ResourceStrings.Lookup(184434), ResourceStrings.Lookup(184440) }))
		{
			return 0f;
		}
		string[] array = new string[12]
		{
			ResourceStrings.Lookup(184370), ResourceStrings.Lookup(184355), ResourceStrings.Lookup(192282), ResourceStrings.Lookup(192277), ResourceStrings.Lookup(192464), ResourceStrings.Lookup(192452), ResourceStrings.Lookup(192508), ResourceStrings.Lookup(192502), ResourceStrings.Lookup(192437), ResourceStrings.Lookup(192009),
			ResourceStrings.Lookup(192003), ResourceStrings.Lookup(192061)
		};
		if (!hashSet.Overlaps(array))
		{
			return 0.14f;
		}
		return 0f;
	}

	/// <summary>
	/// Scores the query against the candidate head, which is the text before the first comma. b
	/// matters only for a single-term query.
	/// </summary>
	private static float ScorePositionalMatch(IReadOnlyList<string> a, int b, string c)
	{
		if (a.Count == 0)
		{
			return 0f;
		}
		// Split always returns at least one element, so array[0] exists even when there is no
		// comma.
		string[] array = c.Split(',', System.StringSplitOptions.TrimEntries);
		string text = array[0];
		HashSet<string> hashSet = GetCachedTerms(text);
		if (hashSet.Count == 0)
		{
			return 0f;
		}
		// The query's last term appearing among the head terms earns 0.08.
		string text2 = a[a.Count - 1];
		if (hashSet.Contains(text2))
		{
			return 0.08f;
		}
		string text3 = Tokenize(text);
		// If that fails, a qualifier part that IsValidArgument accepts for this head also earns
		// 0.08.
		if (array.Length > 1 && IsValidArgument(text3, NormalizeTokens(array[1]), a.ToHashSet(System.StringComparer.Ordinal)))
		{
			return 0.08f;
		}
		bool flag = a.Any(hashSet.Contains);
		// A single-term query that reaches this point gets -0.16 when b is 1 and 0 otherwise. The
		// flag is not consulted here.
		if (a.Count == 1)
		{
			if (b != 1)
			{
				return 0f;
			}
			return -0.16f;
		}
		// For a longer query, some term must be in the head. Because the last term is already
		// known not to be in the head, a 0.05 result means it appears after the comma, and 0.03
		// means it appears nowhere in c.
		if (!flag)
		{
			return 0f;
		}
		if (!GetCachedTerms(c).Contains(text2))
		{
			return 0.03f;
		}
		return 0.05f;
	}

	/// <summary>
	/// Decides whether the candidate is blocked for query a, and the first rule that decides ends
	/// the check. An empty query is never blocked.
	/// </summary>
	private static bool IsBlockedCandidate(IReadOnlyList<string> a, string b)
	{
		if (a.Count == 0)
		{
			return false;
		}
		string[] array = b.Split(',', System.StringSplitOptions.TrimEntries);
		HashSet<string> hashSet = GetCachedTerms(array[0]);
		IReadOnlyList<string> readOnlyList = NormalizeTokens(array[0]);
		string text = Tokenize(array[0]);
		// A head listed in TermFlags is decided only by IsValidArgument. The rules after this one are
		// skipped for it.
		if (TermFlags.ContainsKey(text))
		{
			return !IsValidArgument(text, (array.Length > 1) ? NormalizeTokens(array[1]) : Array.Empty<string>(), a.ToHashSet(System.StringComparer.Ordinal));
		}
		// A single-term query that matches one word of a multi-token head is blocked.
		if (a.Count == 1 && readOnlyList.Count > 1 && hashSet.Contains(a[0]))
		{
			return true;
		}
		// When c contains either of these two words, the query must contain every one of them that
		// appears, or the candidate is blocked.
		HashSet<string> hashSet2 = new HashSet<string>((new string[] { ResourceStrings.Lookup(192206), ResourceStrings.Lookup(192192) }), System.StringComparer.Ordinal);
		HashSet<string> hashSet3 = GetCachedTerms(b).Where((string c) => hashSet2.Contains(c)).ToHashSet();
		if (hashSet3.Count > 0 && !hashSet3.IsSubsetOf(a))
		{
			return true;
		}
		// This word in c blocks the candidate unless the query contains it too.
		if (GetCachedTerms(b).Contains(ResourceStrings.Lookup(192250)) && !a.Contains(ResourceStrings.Lookup(192250)))
		{
			return true;
		}
		// A query term in the head clears the candidate, and so does a query with no term anywhere
		// in c. The remaining case, where terms appear only after the comma, is blocked unless
		// IsGroupMemberQuery holds.
		if (a.Any(hashSet.Contains))
		{
			return false;
		}
		HashSet<string> other = GetCachedTerms(b);
		if (!a.Any(other.Contains))
		{
			return false;
		}
		return !IsGroupMemberQuery(text, a);
	}

	/// <summary>True when the query names a member of the head's term group.</summary>
	private static bool IsGroupMemberQuery(string head, IReadOnlyList<string> query)
	{
		return GroupedTerms.TryGetValue(head, out var members) && query.Any(members.Contains);
	}

	/// <summary>
	/// Returns true only for a candidate that IsBlockedCandidate blocks and that also meets these
	/// conditions: at least three non-empty comma parts, a head in neither TermFlags nor
	/// GroupedTerms, and the query tested against the tail of c's normalized tokens.
	/// </summary>
	private static bool IsExtendedMatch(IReadOnlyList<string> a, string b)
	{
		SequenceMatcher matcher = new SequenceMatcher();
		if (a.Count == 0 || !IsBlockedCandidate(a, b))
		{
			return false;
		}
		// RemoveEmptyEntries means empty parts, as in "x,,y", do not count toward the three.
		string[] array = b.Split(',', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);
		if (array.Length < 3)
		{
			return false;
		}
		string key = Tokenize(array[0]);
		if (TermFlags.ContainsKey(key) || GroupedTerms.ContainsKey(key))
		{
			return false;
		}
		IReadOnlyList<string> readOnlyList = NormalizeTokens(b);
		matcher.Sequence = readOnlyList;
		// The token list must be strictly longer than the query.
		if (readOnlyList.Count <= a.Count)
		{
			return false;
		}
		// The matcher starts at the first of the last a.Count tokens. For example, 5 tokens and 2
		// query terms give Position 3.
		matcher.Position = readOnlyList.Count - a.Count;
		return a.Select(matcher.MatchesAt).All(DelegateCache2.Instance.BoolValue);
	}

	/// <summary>
	/// a is the head, b the qualifier tokens and c the query set. A GroupedTerms head passes when
	/// any qualifier passes the filter. Otherwise the head must be in TermFlags, b must be
	/// non-empty, and its first qualifier must be in the query.
	/// </summary>
	private static bool IsValidArgument(string a, IReadOnlyList<string> b, IReadOnlySet<string> c)
	{
		CandidateAllowFilter filter = new CandidateAllowFilter();
		filter.AllowedSet = c;
		if (a == ResourceStrings.Lookup(191824) && !c.Contains(ResourceStrings.Lookup(189955)))
		{
			return false;
		}
		if (GroupedTerms.TryGetValue(a, out var value))
		{
			filter.Candidates = value;
			return b.Any(filter.IsCandidateAllowed);
		}
		if (!TermFlags.TryGetValue(a, out var value2) || b.Count == 0 || !c.Contains(b[0]))
		{
			return false;
		}
		// For this one head, any later qualifier accepted by IsSpecialTerm rejects the argument.
		if (a == ResourceStrings.Lookup(189995) && b.Skip(1).Any(filter.IsSpecialTerm))
		{
			return false;
		}
		// A true flag in TermFlags requires both leading qualifiers to be in the query once there is
		// more than one qualifier.
		if (value2 && b.Count != 1)
		{
			// For example, with qualifiers [x, y, z], the check passes only if the query holds
			// both x and y.
			return b.Take(2).All(c.Contains);
		}
		return true;
	}

	/// <summary>
	/// Adds 0.1 for each listed word the filter accepts, capped at 0.24. For example, two hits give
	/// 0.2, and three or more give 0.24.
	/// </summary>
	private static float ScoreKeywordHits(IReadOnlySet<string> a, IReadOnlyCollection<string> b, string c)
	{
		EligibleTokenFilter filter = new EligibleTokenFilter();
		filter.AllowedSet = a;
		filter.BlockedList = b;
		filter.Tokens = GetCachedTerms(c);
		int num = new string[31]
		{
			ResourceStrings.Lookup(189813), ResourceStrings.Lookup(189809), ResourceStrings.Lookup(189797), ResourceStrings.Lookup(189725), ResourceStrings.Lookup(189899), ResourceStrings.Lookup(189880), ResourceStrings.Lookup(189620), ResourceStrings.Lookup(193048), ResourceStrings.Lookup(193045), ResourceStrings.Lookup(192687),
			ResourceStrings.Lookup(192681), ResourceStrings.Lookup(192672), ResourceStrings.Lookup(135001), ResourceStrings.Lookup(134995), ResourceStrings.Lookup(134986), ResourceStrings.Lookup(134981), ResourceStrings.Lookup(135036), ResourceStrings.Lookup(135028), ResourceStrings.Lookup(135023), ResourceStrings.Lookup(135017),
			ResourceStrings.Lookup(135008), ResourceStrings.Lookup(134940), ResourceStrings.Lookup(134934), ResourceStrings.Lookup(134929), ResourceStrings.Lookup(134920), ResourceStrings.Lookup(134915), ResourceStrings.Lookup(134970), ResourceStrings.Lookup(134964), ResourceStrings.Lookup(134956), ResourceStrings.Lookup(134948),
			ResourceStrings.Lookup(135133)
		}.Count(filter.IsEligibleToken);
		return Math.Min(0.1f * (float)num, 0.24f);
	}

	/// <summary>
	/// Passes when the filter finds no query term outside b. Otherwise it passes only for one
	/// specific head whose leftover terms all pass IsSpecialCode, and only then when b holds a
	/// given word.
	/// </summary>
	private static bool IsPrefixCompatible(IReadOnlySet<string> a, IReadOnlySet<string> b, string c)
	{
		UnknownTokenFilter filter = new UnknownTokenFilter();
		filter.KnownTokens = b;
		string[] array = a.Where(filter.IsUnknown).ToArray();
		if (array.Length == 0)
		{
			return true;
		}
		// Split with a limit of 2 keeps everything after the first comma in the second part, so
		// [0] is the head.
		if (Tokenize(c.Split(',', 2)[0]) == ResourceStrings.Lookup(135123) && array.All(DelegateCache2.Instance.IsSpecialCode))
		{
			return b.Contains(ResourceStrings.Lookup(135114));
		}
		return false;
	}

	/// <summary>
	/// Pads the tokenized candidate with the same lookup string on both ends and then tests a
	/// series of patterns. The query terms must be covered by the candidate's terms first.
	/// </summary>
	private static bool IsMatchingPattern(IReadOnlySet<string> a, string b)
	{
		TextMatchFilter filter = new TextMatchFilter();
		filter.ReservedSet = a;
		string c = ResourceStrings.Lookup(135109) + Tokenize(b) + ResourceStrings.Lookup(135109);
		filter.Text = c;
		HashSet<string> hashSet2 = GetCachedTerms(b);
		// The filter holds this same set, so the swaps below are visible to the later IsNotSkipped
		// checks, while a itself is left unchanged.
		HashSet<string> hashSet3 = a.ToHashSet(System.StringComparer.Ordinal);
		filter.SkippedTokens = hashSet3;
		// As in ScoreSingleToken, two words stand in for each other when the candidate has only
		// the other one.
		if (hashSet3.Contains(ResourceStrings.Lookup(135107)) && hashSet2.Contains(ResourceStrings.Lookup(135165)) && !hashSet2.Contains(ResourceStrings.Lookup(135107)))
		{
			hashSet3.Remove(ResourceStrings.Lookup(135107));
			hashSet3.Add(ResourceStrings.Lookup(135165));
		}
		if (hashSet3.Contains(ResourceStrings.Lookup(135165)) && hashSet2.Contains(ResourceStrings.Lookup(135107)) && !hashSet2.Contains(ResourceStrings.Lookup(135165)))
		{
			hashSet3.Remove(ResourceStrings.Lookup(135165));
			hashSet3.Add(ResourceStrings.Lookup(135107));
		}
		if (!hashSet3.IsSubsetOf(hashSet2))
		{
			return false;
		}
		if (hashSet3.SetEquals((new string[] { ResourceStrings.Lookup(135161), ResourceStrings.Lookup(135157) })) && hashSet2.IsSupersetOf((new string[] { ResourceStrings.Lookup(135150), ResourceStrings.Lookup(135144) })) && hashSet2.Where(filter.IsNotSkipped).All(DelegateCache2.Instance.IsCookingVerb))
		{
			return true;
		}
		// Once any of these five fragments appears in the padded text, this branch alone decides
		// the result.
		if (new string[5] { ResourceStrings.Lookup(135068), ResourceStrings.Lookup(135056), ResourceStrings.Lookup(135042), ResourceStrings.Lookup(135095), ResourceStrings.Lookup(135080) }.Any(filter.ContainsText))
		{
			return hashSet2.Where(filter.IsNotSkippedToken).All(DelegateCache2.Instance.IsLeadingWord);
		}
		// Matches when the padded text contains this fragment and the candidate has none of the
		// sixteen listed words.
		if (c.Contains(ResourceStrings.Lookup(134744), System.StringComparison.Ordinal) && !hashSet2.Overlaps((new string[]
		{
			ResourceStrings.Lookup(134734), ResourceStrings.Lookup(134729), ResourceStrings.Lookup(134778), ResourceStrings.Lookup(134773), ResourceStrings.Lookup(134767), ResourceStrings.Lookup(134761), ResourceStrings.Lookup(134752), ResourceStrings.Lookup(134682), ResourceStrings.Lookup(134678), ResourceStrings.Lookup(134673),
			ResourceStrings.Lookup(135165), ResourceStrings.Lookup(134662), ResourceStrings.Lookup(134718), ResourceStrings.Lookup(134707), ResourceStrings.Lookup(134699), ResourceStrings.Lookup(134690)
		})))
		{
			return true;
		}
		if (a.Overlaps((new string[] { ResourceStrings.Lookup(134874), ResourceStrings.Lookup(134868), ResourceStrings.Lookup(134858), ResourceStrings.Lookup(134853) })) && hashSet2.IsSupersetOf((new string[] { ResourceStrings.Lookup(134773), ResourceStrings.Lookup(134906) })) && hashSet2.Where(filter.IsNotReserved).All(DelegateCache2.Instance.IsPreparationWord))
		{
			return true;
		}
		if (a.Contains(ResourceStrings.Lookup(134899)) && hashSet2.IsSupersetOf((new string[] { ResourceStrings.Lookup(134888), ResourceStrings.Lookup(134906) })))
		{
			return hashSet2.Where(filter.IsNotReservedToken).All(DelegateCache2.Instance.IsCookingTerm);
		}
		return false;
	}

	/// <summary>
	/// Returns 0 for an empty a, 0.05 when a shares a term with the split terms of c, and otherwise
	/// -0.03, or 0 when b is true.
	/// </summary>
	private static float ScoreCategoryOverlap(IReadOnlySet<string> a, bool b, IEnumerable<string> c)
	{
		if (a.Count == 0)
		{
			return 0f;
		}
		HashSet<string> hashSet = c.SelectMany((string d) => SplitQueryTerms(d)).ToHashSet(System.StringComparer.Ordinal);
		if (a.Overlaps(hashSet))
		{
			return 0.05f;
		}
		if (!b)
		{
			return -0.03f;
		}
		return 0f;
	}

	/// <summary>
	/// Works as a yes/no form of ScoreCategoryOverlap, except that a true b returns before c is
	/// split at all.
	/// </summary>
	private static bool HasCategoryOverlap(IReadOnlySet<string> a, bool b, IEnumerable<string> c)
	{
		if (a.Count == 0)
		{
			return false;
		}
		if (b)
		{
			return true;
		}
		HashSet<string> other = c.SelectMany((string d) => SplitQueryTerms(d)).ToHashSet(System.StringComparer.Ordinal);
		return a.Overlaps(other);
	}

	/// <summary>
	/// Returns the first bonus that applies. The first gives 0.22 when any listed word passes the
	/// prefix predicate. The second gives 0.24 when b's tokenized text contains one of two lookup
	/// strings directly followed by a's tokenized text. The third gives 0.24 when a's terms all
	/// appear in b's terms and b has a listed word that a lacks. Otherwise the result is 0.
	/// </summary>
	private static float ScoreSubstringMatch(string a, string b)
	{
		PrefixFilter filter = new PrefixFilter();
		string c = Tokenize(a);
		string text = Tokenize(b);
		filter.ExcludedText = c;
		filter.Prefix = text;
		if (new string[10] { ResourceStrings.Lookup(134883), ResourceStrings.Lookup(134809), ResourceStrings.Lookup(134798), ResourceStrings.Lookup(134791), ResourceStrings.Lookup(134844), ResourceStrings.Lookup(134835), ResourceStrings.Lookup(134823), ResourceStrings.Lookup(134491), ResourceStrings.Lookup(134475), ResourceStrings.Lookup(134527) }.Any(filter.MatchesPrefix))
		{
			return 0.22f;
		}
		if (text.Contains(ResourceStrings.Lookup(134519) + c, System.StringComparison.Ordinal) || text.Contains(ResourceStrings.Lookup(134512) + c, System.StringComparison.Ordinal))
		{
			return 0.24f;
		}
		HashSet<string> hashSet = GetCachedTerms(a);
		HashSet<string> other = GetCachedTerms(b);
		string[] second = new string[9] { ResourceStrings.Lookup(134507), ResourceStrings.Lookup(134501), ResourceStrings.Lookup(134430), ResourceStrings.Lookup(134424), ResourceStrings.Lookup(134419), ResourceStrings.Lookup(134410), ResourceStrings.Lookup(134406), ResourceStrings.Lookup(134462), ResourceStrings.Lookup(134455) };
		if (hashSet.All(other.Contains) && second.Any(other.Contains) && !second.Any(hashSet.Contains))
		{
			return 0.24f;
		}
		return 0f;
	}

	/// <summary>
	/// Returns e when c appears in a and d appears in b, or when d appears in a and c appears in b.
	/// A list found on both sides alone scores 0.
	/// </summary>
	private static float ScoreAnyPairing(IReadOnlySet<string> a, IReadOnlySet<string> b, IReadOnlyCollection<string> c, IReadOnlyCollection<string> d, float e)
	{
		bool flag = c.Any(a.Contains);
		bool flag2 = d.Any(a.Contains);
		bool flag3 = c.Any(b.Contains);
		bool flag4 = d.Any(b.Contains);
		if ((!flag || !flag4) && (!flag2 || !flag3))
		{
			return 0f;
		}
		return e;
	}

	/// <summary>
	/// Weights the share of query terms found in c at 0.7 and the share of c's terms they cover at
	/// 0.15, then adds 0.15 when either tokenized string contains the other. For example, 2 query
	/// terms found among 4 candidate terms give 0.7 + 0.075 = 0.775. Empty candidate terms give 0.
	/// </summary>
	private static float ScoreCoverage(string a, IReadOnlyCollection<string> b, string c)
	{
		HashSet<string> hashSet = GetCachedTerms(c);
		if (hashSet.Count == 0)
		{
			return 0f;
		}
		int num = b.Count(hashSet.Contains);
		float num2 = (float)num / (float)b.Count;
		float num3 = (float)num / (float)hashSet.Count;
		string b2 = Tokenize(a);
		string text = Tokenize(c);
		float num4 = ((text.Contains(b2, System.StringComparison.Ordinal) || b2.Contains(text, System.StringComparison.Ordinal)) ? 0.15f : 0f);
		return 0.7f * num2 + 0.15f * num3 + num4;
	}

}
