using Microsoft.Data.Sqlite;
using System;

namespace Recipes;

/// <summary>
/// Exension methods for SQLite
/// </summary>
public static class SqliteReaderExtensions
{
    /* ************************* Extension methods ************************* */

    /// <summary>
    /// Read a typed value from column name.
    /// </summary>
    /// <typeparam name="B"></typeparam>
    /// <param name="reader"></param>
    /// <param name="columnName"></param>
    /// <returns></returns>
    public static B GetValueOrDefault<B>(this SqliteDataReader reader, string columnName)
    {
        object value = reader[columnName];
        if (value == DBNull.Value)
        {
            // Both null and DBNull map to default, so a missing value reads as 0 for value types.
            return default;
        }
        // The cast is an unboxing cast, so B must match the stored type exactly. SQLite integers
        // come back as long, so reading one as int throws.
        return (B)value;
    }

    /// <summary>
    /// Read a typed value from column name and backup value if not defined.
    /// </summary>
    /// <typeparam name="B"></typeparam>
    public static B GetValueOrDefault<B>(this SqliteDataReader reader, string columnName, B backup)
    {
        object value = reader[columnName];
        if (value == DBNull.Value)
        {
            return backup;
        }
        return (B)value;
    }
}
