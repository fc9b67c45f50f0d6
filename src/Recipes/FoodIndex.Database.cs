/*
 * Looks up foods in a SQLite database whose layout is identified by a schema version from 2 to 7,
 * and turns rows into food records. Each query is chosen by that version, and most lookups also
 * need a country code; when a required feature or the country code is missing, the lookup returns
 * null. FindFood opens its own connection and passes it to the detail loader. The detail loader
 * runs several queries per food and caches the result by id, so later lookups of the same food run
 * no SQL. Static helpers rank candidate matches and classify units, food forms, yes-like words and
 * category pairs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.Data.Sqlite;
using Paprika.Shared;
using Paprika.Shared.Nutrition;

namespace Recipes;

public sealed partial class FoodIndex : IFoodLinker
{
        /// <summary>
        /// Returns null for any id that lacks the looked-up prefix or whose text after the first
        /// four characters isn't a positive whole number. NumberStyles.None rejects signs and
        /// spaces, TryParse fails on values too large for a long, and the check on fdcId rejects
        /// zero. Otherwise the food's row is read and its full detail is loaded.
        /// </summary>
        public Food? FindFood(string id)
        {
            if (!id.StartsWith(ResourceStrings.Lookup(110828), StringComparison.Ordinal) ||
                !long.TryParse(id.AsSpan(4), NumberStyles.None, CultureInfo.InvariantCulture, out var fdcId) ||
                fdcId <= 0)
            {
                return null;
            }
            // The connection is disposed when this method returns, so the cached detail must not
            // keep it.
            using var connection = OpenConnection();
            using var identity = connection.CreateCommand();
            identity.CommandText = ResourceStrings.Lookup(122786);
            identity.Parameters.AddWithValue(ResourceStrings.Lookup(122427), fdcId);
            using var reader = identity.ExecuteReader();
            if (!reader.Read())
            {
                return null;
            }
            // The name in column 1 is also passed as the matched term. A null column 4 falls back
            // to the caller's id, and the match kind is always FullText with no rank.
            var candidate = new FoodAlias(reader.GetInt64(0), reader.GetString(1), reader.GetString(2),
                reader.IsDBNull(3) ? null : reader.GetString(3), FoodMatchKind.FullText, reader.GetString(1),
                null, reader.IsDBNull(4) ? id : reader.GetString(4), reader.IsDBNull(5) ? null : reader.GetString(5), null);
            return GetFoodDetail(connection, candidate).Item;
        }

        /// <summary>
        /// Returns null without querying when there is no country code or the name is empty. One of
        /// three queries is used: one for schema 5 and up, one for schema 2, and one for schemas 3
        /// and 4. Only the first row's two text columns are read.
        /// </summary>
        private AliasPair? FindNamePair(SqliteConnection connection, string name)
        {
            if (countryCode == null || name.Length == 0)
            {
                return null;
            }
            using var command = connection.CreateCommand();
            command.CommandText = schemaVersion >= 5
                ? ResourceStrings.Lookup(122328)
                : schemaVersion == 2 ? ResourceStrings.Lookup(122539) : ResourceStrings.Lookup(122404);
            command.Parameters.AddWithValue(ResourceStrings.Lookup(121873), countryCode);
            command.Parameters.AddWithValue(ResourceStrings.Lookup(121862), name);
            using var reader = command.ExecuteReader();
            return reader.Read() ? new AliasPair(reader.GetString(0), reader.GetString(1)) : null;
        }

        /// <summary>
        /// Key lookups need schema 4 or newer, a country code and a non-empty key, and return null
        /// otherwise. Only the first matching row is read, with the shared column layout that
        /// ReadFoodRecord expects.
        /// </summary>
        private FoodAlias? FindFoodByKey(SqliteConnection connection, string key)
        {
            if (schemaVersion < 4 || countryCode == null || key.Length == 0)
            {
                return null;
            }
            using var command = connection.CreateCommand();
            command.CommandText = schemaVersion >= 5 ? ResourceStrings.Lookup(121728) : ResourceStrings.Lookup(121905);
            command.Parameters.AddWithValue(ResourceStrings.Lookup(121137), countryCode);
            command.Parameters.AddWithValue(ResourceStrings.Lookup(121126), key);
            using var reader = command.ExecuteReader();
            return reader.Read() ? ReadFoodRecord(reader, null) : null;
        }

        /// <summary>
        /// Code lookups need schema 5 or newer; apart from that it follows the same first-row rule
        /// as FindNamePair.
        /// </summary>
        private AliasPair? FindNamePairByCode(SqliteConnection connection, string code)
        {
            if (schemaVersion < 5 || countryCode == null || code.Length == 0)
            {
                return null;
            }
            using var command = connection.CreateCommand();
            command.CommandText = ResourceStrings.Lookup(121293);
            command.Parameters.AddWithValue(ResourceStrings.Lookup(123427), countryCode);
            command.Parameters.AddWithValue(ResourceStrings.Lookup(123608), code);
            using var reader = command.ExecuteReader();
            return reader.Read() ? new AliasPair(reader.GetString(0), reader.GetString(1)) : null;
        }

        /// <summary>
        /// Returns null before schema 6, without a country code or for an empty key. It also
        /// returns null when the scalar result is missing, isn't text, or matches neither of the
        /// two known reason values.
        /// </summary>
        private FoodLinkReviewReason? GetReviewReason(SqliteConnection connection, string key)
        {
            if (schemaVersion < 6 || countryCode == null || key.Length == 0)
            {
                return null;
            }
            using var command = connection.CreateCommand();
            command.CommandText = ResourceStrings.Lookup(123602);
            command.Parameters.AddWithValue(ResourceStrings.Lookup(123230), countryCode);
            command.Parameters.AddWithValue(ResourceStrings.Lookup(123223), key);
            var reason = command.ExecuteScalar() as string;
            if (reason == ResourceStrings.Lookup(123213))
            {
                return FoodLinkReviewReason.ReviewedMissingCandidate;
            }
            if (reason == ResourceStrings.Lookup(123211))
            {
                return FoodLinkReviewReason.ReviewedAbstention;
            }
            return null;
        }

        /// <summary>
        /// The caller owns the returned open connection and must dispose it.
        /// </summary>
        private SqliteConnection OpenConnection()
        {
            var connection = new SqliteConnection(connectionString);
            connection.Open();
            return connection;
        }

        /// <summary>
        /// Any failure of the version query is rethrown as InvalidDataException. A result that
        /// isn't text becomes null and so fails the parse and throws too.
        /// </summary>
        private static int ReadSchemaVersion(SqliteConnection connection)
        {
            using var command = connection.CreateCommand();
            command.CommandText = ResourceStrings.Lookup(123209);
            string? value;
            try
            {
                value = command.ExecuteScalar() as string;
            }
            catch (SqliteException ex)
            {
                throw new InvalidDataException(ResourceStrings.Lookup(68483), ex);
            }
            if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var version))
            {
                throw new InvalidDataException(ResourceStrings.Lookup(68187));
            }
            // Only versions 2 through 7 inclusive are accepted, so every later version check can
            // assume this range.
            if (version < 2 || version > 7)
            {
                throw new InvalidDataException($"{ResourceStrings.Lookup(68113)}{version}{ResourceStrings.Lookup(72636)}");
            }
            return version;
        }

        /// <summary>
        /// Flags are passed to SQL as 1 or 0. A missing country code is sent as an empty string
        /// with its flag set to 0, so the query can ignore it.
        /// </summary>
        private Dictionary<long, FoodAlias> LoadFoodsById(SqliteConnection connection, string query)
        {
            using var command = connection.CreateCommand();
            command.CommandText = schemaVersion >= 5 ? ResourceStrings.Lookup(76567) : ResourceStrings.Lookup(72628);
            command.Parameters.AddWithValue(ResourceStrings.Lookup(74721), query);
            command.Parameters.AddWithValue(ResourceStrings.Lookup(74648), countryCode != null ? 1 : 0);
            command.Parameters.AddWithValue(ResourceStrings.Lookup(74636), countryCode ?? string.Empty);
            command.Parameters.AddWithValue(ResourceStrings.Lookup(74674), hasFullText ? 1 : 0);
            command.Parameters.AddWithValue(ResourceStrings.Lookup(74354), maxResults);
            var results = new Dictionary<long, FoodAlias>();
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var record = ReadFoodRecord(reader, null);
                // Rows are keyed by food id, and a later row with the same id replaces an earlier
                // one, so each id appears once.
                results[record.Id] = record;
            }
            return results;
        }

        /// <summary>
        /// Expects columns 0 through 8 in a fixed order; columns 3, 6 and 8 may be null. Column 4
        /// holds the match code: 1 maps to ExactAlias, 2 to ExactDescription, and any other value
        /// to FullText.
        /// </summary>
        private static FoodAlias ReadFoodRecord(SqliteDataReader reader, int? rank)
        {
            var matchKind = reader.GetInt32(4) switch
            {
                1 => FoodMatchKind.ExactAlias,
                2 => FoodMatchKind.ExactDescription,
                _ => FoodMatchKind.FullText
            };
            return new FoodAlias(reader.GetInt64(0), reader.GetString(1), reader.GetString(2),
                reader.IsDBNull(3) ? null : reader.GetString(3), matchKind, reader.GetString(5),
                reader.IsDBNull(6) ? null : reader.GetString(6), reader.GetString(7),
                reader.IsDBNull(8) ? null : reader.GetString(8), rank);
        }

        /// <summary>
        /// If another entry for the same id is stored between the check and the add, TryAdd keeps
        /// that one and this call still returns the detail it loaded.
        /// </summary>
        private AliasTable GetFoodDetail(SqliteConnection connection, FoodAlias candidate)
        {
            if (detailCache.TryGetValue(candidate.Id, out var cached))
            {
                return cached;
            }
            var detail = LoadFoodDetail(connection, candidate);
            detailCache.TryAdd(candidate.Id, detail);
            return detail;
        }

        /// <summary>
        /// Runs up to six queries against one food id. They collect aliases, nutrients, portions,
        /// local aliases and the summary row that carries serving grams and the nutrient count.
        /// </summary>
        private AliasTable LoadFoodDetail(SqliteConnection connection, FoodAlias candidate)
        {
            var aliases = new List<string>();
            var aliasSources = new Dictionary<string, string>(StringComparer.Ordinal);
            using (var command = connection.CreateCommand())
            {
                command.CommandText = schemaVersion >= 5 ? ResourceStrings.Lookup(74484) : ResourceStrings.Lookup(74240);
                command.Parameters.AddWithValue(ResourceStrings.Lookup(74047), candidate.Id);
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    var alias = reader.GetString(0);
                    aliases.Add(alias);
                    // When an alias repeats within this query, the source from the last row wins.
                    aliasSources[alias] = reader.GetString(1);
                }
            }

            using (var command = connection.CreateCommand())
            {
                command.CommandText = ResourceStrings.Lookup(74043);
                command.Parameters.AddWithValue(ResourceStrings.Lookup(74047), candidate.Id);
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    var alias = reader.GetString(0);
                    // Aliases from this second query are added only if the first query didn't
                    // already give them, and the first query's source is kept.
                    if (aliasSources.TryAdd(alias, reader.GetString(1)))
                    {
                        aliases.Add(alias);
                    }
                }
            }

            var nutrients = new Dictionary<string, decimal>(StringComparer.Ordinal);
            using (var command = connection.CreateCommand())
            {
                // Schema 2 stores one nutrient per row. Later schemas return a single row whose
                // columns come from StopWordsText, so column i must line up with StopWordList[i].
                command.CommandText = schemaVersion == 2
                    ? ResourceStrings.Lookup(74170)
                    : ResourceStrings.Lookup(74228) + StopWordsText + ResourceStrings.Lookup(74220);
                command.Parameters.AddWithValue(ResourceStrings.Lookup(74047), candidate.Id);
                using var reader = command.ExecuteReader();
                if (schemaVersion == 2)
                {
                    while (reader.Read())
                    {
                        nutrients.Add(reader.GetString(0), Convert.ToDecimal(reader.GetDouble(1)));
                    }
                }
                else if (reader.Read())
                {
                    // Null columns are skipped, so absent nutrients are left out of the dictionary
                    // rather than stored as zero.
                    for (var i = 0; i < StopWordList.Length; i++)
                    {
                        if (!reader.IsDBNull(i))
                        {
                            nutrients.Add(StopWordList[i], Convert.ToDecimal(reader.GetDouble(i)));
                        }
                    }
                }
            }

            var gramsPerUnit = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
            var portions = new List<FoodNutrient>();
            using (var command = connection.CreateCommand())
            {
                command.CommandText = ResourceStrings.Lookup(81842);
                command.Parameters.AddWithValue(ResourceStrings.Lookup(74047), candidate.Id);
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    var amount = Convert.ToDecimal(reader.GetDouble(0));
                    // Portions with zero or negative amounts are skipped, which also keeps the
                    // grams/amount division below from dividing by zero.
                    if (amount <= decimal.Zero)
                    {
                        continue;
                    }
                    var unit = reader.GetString(1);
                    var modifier = reader.IsDBNull(2) ? null : reader.GetString(2);
                    var grams = Convert.ToDecimal(reader.GetDouble(3));
                    portions.Add(new FoodNutrient(amount, unit, modifier, grams));
                    // The key is the modifier alone when the unit equals the looked-up unit and a
                    // modifier exists. Otherwise it is the unit alone, or the modifier, separator
                    // and unit joined together. For example, amount 2 with 30 grams stores 15
                    // grams per unit.
                    var key = unit.Equals(ResourceStrings.Lookup(81415), StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(modifier)
                        ? modifier
                        : string.IsNullOrWhiteSpace(modifier) ? unit : modifier + ResourceStrings.Lookup(81464) + unit;
                    // Keys ignore case, and the first portion with a given key sets its value;
                    // later duplicates are ignored.
                    gramsPerUnit.TryAdd(key, grams / amount);
                }
            }

            var localAliases = new List<global::Recipes.FoodAlias>();
            // Local aliases exist only from schema 7 and need a country code; otherwise the list
            // stays empty.
            if (schemaVersion >= 7 && countryCode != null)
            {
                using var command = connection.CreateCommand();
                command.CommandText = ResourceStrings.Lookup(81462);
                command.Parameters.AddWithValue(ResourceStrings.Lookup(74047), candidate.Id);
                command.Parameters.AddWithValue(ResourceStrings.Lookup(81267), countryCode);
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    localAliases.Add(new global::Recipes.FoodAlias(reader.GetString(0), reader.GetString(1),
                        reader.IsDBNull(2) ? null : reader.GetString(2),
                        reader.IsDBNull(3) ? (decimal?)null : Convert.ToDecimal(reader.GetDouble(3))));
                }
            }

            decimal? servingGrams;
            int nutrientCount;
            using (var command = connection.CreateCommand())
            {
                command.CommandText = schemaVersion == 2 ? ResourceStrings.Lookup(81374) : ResourceStrings.Lookup(81256);
                command.Parameters.AddWithValue(ResourceStrings.Lookup(74047), candidate.Id);
                using var reader = command.ExecuteReader();
                // A food that has aliases but no summary row is treated as a corrupt database and
                // throws with the food id.
                if (!reader.Read())
                {
                    throw new InvalidDataException($"{ResourceStrings.Lookup(81380)}{candidate.Id}{ResourceStrings.Lookup(81302)}");
                }
                servingGrams = reader.IsDBNull(0) ? null : Convert.ToDecimal(reader.GetDouble(0));
                // Schema 2 has no stored count, so it uses the number of nutrients loaded above;
                // later schemas read column 1.
                nutrientCount = schemaVersion == 2 ? nutrients.Count : reader.GetInt32(1);
            }

            var food = new Food($"{ResourceStrings.Lookup(81288)}{candidate.Id}", candidate.Name, aliases,
                new NutrientAmounts(nutrients), gramsPerUnit, servingGrams, candidate.Term, candidate.Replacement,
                portions, localAliases);
            return new AliasTable(food, aliasSources, nutrientCount);
        }

        /// <summary>
        /// The first three keys sort ascending and the rest mostly descending, with an ascending
        /// ordinal code as the last tie-break. Earlier keys decide before later ones. First throws
        /// InvalidOperationException when no candidates are given.
        /// </summary>
        private static MatchOptions PickBestCandidate(IEnumerable<MatchOptions> candidates)
        {
            var targets = DelegateCache2.Instance;
            return candidates
                .OrderBy(targets.IsCandidateRequired)
                .ThenBy(targets.IsCandidateFallback)
                .ThenBy(targets.IsCandidateOptional)
                .ThenByDescending(targets.CandidateCount)
                .ThenByDescending(targets.IsCandidateDirect)
                .ThenByDescending(targets.IsCandidateCompatible)
                .ThenByDescending(targets.CandidateDepth)
                .ThenByDescending(targets.CandidateOrder)
                .ThenByDescending(targets.CandidateLabel, StringComparer.Ordinal)
                .ThenByDescending(targets.CandidateConfidence)
                .ThenBy(targets.CandidateCode, StringComparer.Ordinal)
                .First();
        }

        /// <summary>
        /// Compares against two looked-up unit names, ignoring case.
        /// </summary>
        private static bool IsCountingUnit(string unit)
        {
            return unit.Equals(ResourceStrings.Lookup(79331), StringComparison.OrdinalIgnoreCase) ||
                   unit.Equals(ResourceStrings.Lookup(79236), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns a rank from 4 down to 1 for the recognized forms and 0 for anything else. The
        /// input is lowercased before the ordinal comparison, so only lowercase looked-up values
        /// can ever match.
        /// </summary>
        private static int ParseFoodForm(string form)
        {
            var normalized = form.ToLowerInvariant();
            if (normalized == ResourceStrings.Lookup(79289))
            {
                return 4;
            }
            if (normalized == ResourceStrings.Lookup(82338) || normalized == ResourceStrings.Lookup(82009))
            {
                return 3;
            }
            if (normalized == ResourceStrings.Lookup(81990) || normalized == ResourceStrings.Lookup(81984))
            {
                return 2;
            }
            if (normalized == ResourceStrings.Lookup(82035) || normalized == ResourceStrings.Lookup(87529))
            {
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Returns false when the other name is blank or its tokenized form is shorter than two
        /// characters. It returns true when the tokenized other name is a substring of the
        /// tokenized name. Otherwise every cached term of the other name must appear among the
        /// name's terms, and an empty term set counts as no overlap.
        /// </summary>
        private static bool NamesOverlap(string name, string other)
        {
            if (string.IsNullOrWhiteSpace(other))
            {
                return false;
            }
            var normalizedName = Tokenize(name);
            var normalizedOther = Tokenize(other);
            if (normalizedOther.Length < 2)
            {
                return false;
            }
            if (normalizedName.Contains(normalizedOther, StringComparison.Ordinal))
            {
                return true;
            }
            var otherTerms = GetCachedTerms(other);
            var nameTerms = GetCachedTerms(name);
            return otherTerms.Count > 0 && otherTerms.All(nameTerms.Contains);
        }

        /// <summary>
        /// Null input stays null after lowercasing, so it matches none of the eight looked-up
        /// words.
        /// </summary>
        private static bool IsTruthyWord(string? value)
        {
            var normalized = value?.ToLowerInvariant();
            return normalized == ResourceStrings.Lookup(87142) ||
                   normalized == ResourceStrings.Lookup(86501) ||
                   normalized == ResourceStrings.Lookup(86426) ||
                   normalized == ResourceStrings.Lookup(92296) ||
                   normalized == ResourceStrings.Lookup(92334) ||
                   normalized == ResourceStrings.Lookup(92331) ||
                   normalized == ResourceStrings.Lookup(91989) ||
                   normalized == ResourceStrings.Lookup(91977);
        }

        /// <summary>
        /// Works like IsTruthyWord, but with four looked-up words.
        /// </summary>
        private static bool IsYesWord(string? value)
        {
            var normalized = value?.ToLowerInvariant();
            return normalized == ResourceStrings.Lookup(91968) ||
                   normalized == ResourceStrings.Lookup(173960) ||
                   normalized == ResourceStrings.Lookup(173785) ||
                   normalized == ResourceStrings.Lookup(173813);
        }

        /// <summary>
        /// An empty first set is always false, whatever the second holds. Otherwise eight rule
        /// pairs are checked in order, several sharing the same first-list values, and the first
        /// pair that HasCrossMatch accepts returns true.
        /// </summary>
        private static bool MatchesCategoryRules(IReadOnlySet<string> first, IReadOnlySet<string> second)
        {
            if (first.Count == 0)
            {
                return false;
            }
            if (HasCrossMatch(first, second,
                    new[] { ResourceStrings.Lookup(173723), ResourceStrings.Lookup(173719), ResourceStrings.Lookup(173713) },
                    new[]
                    {
                        ResourceStrings.Lookup(173702), ResourceStrings.Lookup(173697), ResourceStrings.Lookup(173752),
                        ResourceStrings.Lookup(173746), ResourceStrings.Lookup(173738), ResourceStrings.Lookup(173732),
                        ResourceStrings.Lookup(173441), ResourceStrings.Lookup(172395), ResourceStrings.Lookup(172387)
                    }))
            {
                return true;
            }
            if (HasCrossMatch(first, second,
                    new[] { ResourceStrings.Lookup(172300) },
                    new[] { ResourceStrings.Lookup(177088) }))
            {
                return true;
            }
            if (HasCrossMatch(first, second,
                    new[] { ResourceStrings.Lookup(177145) },
                    new[] { ResourceStrings.Lookup(177045) }))
            {
                return true;
            }
            if (HasCrossMatch(first, second,
                    new[] { ResourceStrings.Lookup(173723), ResourceStrings.Lookup(173719) },
                    new[] { ResourceStrings.Lookup(176283), ResourceStrings.Lookup(176308) }))
            {
                return true;
            }
            if (HasCrossMatch(first, second,
                    new[] { ResourceStrings.Lookup(176303), ResourceStrings.Lookup(176289) },
                    new[] { ResourceStrings.Lookup(184134), ResourceStrings.Lookup(182245) }))
            {
                return true;
            }
            if (HasCrossMatch(first, second,
                    new[] { ResourceStrings.Lookup(182170) },
                    new[] { ResourceStrings.Lookup(182163) }))
            {
                return true;
            }
            if (HasCrossMatch(first, second,
                    new[] { ResourceStrings.Lookup(173723), ResourceStrings.Lookup(173719) },
                    new[] { ResourceStrings.Lookup(181774) }))
            {
                return true;
            }
            return HasCrossMatch(first, second,
                new[] { ResourceStrings.Lookup(173723), ResourceStrings.Lookup(173719) },
                new[] { ResourceStrings.Lookup(181768) });
        }
}
