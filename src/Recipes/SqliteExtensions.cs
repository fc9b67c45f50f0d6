/*
 * Runs a SQL query with optional named parameters and lazily yields one ColumnReader per result
 * row.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;

namespace Recipes
{
    public static class SqliteExtensions
    {
        /// <summary>
        /// As an iterator, nothing runs until enumeration starts. The command and reader stay open
        /// until enumeration finishes or the enumerator is disposed, and each ColumnReader is built
        /// while the reader sits on its row.
        /// </summary>
        public static IEnumerable<ColumnReader> QueryRows(this SqliteConnection conn, string query, Dictionary<string, object>? parameters = null)
        {
            using var command = conn.CreateCommand();

            command.CommandText = query;
            // Null parameter values are sent as DBNull.Value, so they bind as SQL NULL.
            if (parameters != null)
            {
                foreach (var param in parameters)
                {
                    // Keys are passed as given ("@key" for a query naming "@key").
                    command.Parameters.AddWithValue(param.Key, param.Value ?? DBNull.Value);
                }
            }

            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                yield return new ColumnReader(reader);
            }
        }

    }
}
