/*
 * Opens a SQLite database read-only and checks the ranking settings before any lookup runs. The
 * constructor validates the path and arguments, builds a pooled connection string, then uses one
 * connection to read the schema version and set a flag from a probe query. Link passes its work to
 * ResolveCandidates.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using Dapper;
using Microsoft.Data.Sqlite;
namespace Recipes;

public sealed partial class FoodIndex : IFoodLinker {

    public const int ExpectedVersion = 7;

    const int DefaultOpenMode = 2;

    const float Epsilon = 1e-06f;


    readonly string connectionString;

    readonly float titleWeight;

    readonly float bodyWeight;

    readonly int maxResults;

    readonly string? countryCode;

    readonly int schemaVersion;

    readonly bool hasFullText;

    /// <summary>
    /// Thread-safe cache keyed by a long id, so concurrent callers can share it.
    /// </summary>
    readonly ConcurrentDictionary<long, FoodIndex.AliasTable> detailCache = new();

    public FoodIndex(string path, float titleWeight = 0.64F, float bodyWeight = 0.08F, int maxResults = 100, string? countryCode = "en-US") {
        ArgumentException.ThrowIfNullOrWhiteSpace(path, ResourceStrings.Lookup(38814));
        if(!File.Exists(path)) {
            throw new FileNotFoundException(ResourceStrings.Lookup(43117), path);
        }
        ValidateUnitInterval(titleWeight, ResourceStrings.Lookup(47483));
        ValidateUnitInterval(bodyWeight, ResourceStrings.Lookup(47389));
        if(maxResults < 1) {
            throw new ArgumentOutOfRangeException(ResourceStrings.Lookup(46117));
        }
        // Null means no country code, but a non-null blank value is rejected.
        if(countryCode != null && string.IsNullOrWhiteSpace(countryCode)) {
            throw new ArgumentException(ResourceStrings.Lookup(46292), ResourceStrings.Lookup(46231));
        }
        this.titleWeight = titleWeight;
        this.bodyWeight = bodyWeight;
        this.maxResults = maxResults;
        this.countryCode = countryCode;
        // The full path keeps the data source independent of the working directory, and read-only
        // mode stops these connections from writing.
        this.connectionString = new SqliteConnectionStringBuilder{
            DataSource = Path.GetFullPath(path),
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = true
        }.ToString();
        // This connection is opened only for construction and is disposed once the version and
        // flag are read.
        using(var connection = this.OpenConnection()) {
            this.schemaVersion = ReadSchemaVersion(connection);
            using var command = connection.CreateCommand();
            command.CommandText = ResourceStrings.Lookup(46271);
            // The flag is false when the scalar is null or not a string, and the match is exact
            // and case-sensitive.
            this.hasFullText = string.Equals(command.ExecuteScalar() as string, ResourceStrings.Lookup(45945), StringComparison.Ordinal);
        }
    }

    public FoodLinkReview Link(Ingredient2 ingredient, int count = 5) => this.ResolveCandidates(ingredient, count, true);
}
