/*
 * Dapper type map that binds result columns to properties only through ColumnAttribute names.
 * Every interface member forwards to a CustomPropertyTypeMap built with FindProperty as its
 * selector.
 */
using System;
using Dapper;
using System.Linq;
using System.Reflection;
using System.ComponentModel.DataAnnotations.Schema;

namespace Recipes;

public class ColumnTypeMap : SqlMapper.ITypeMap
{
    private CustomPropertyTypeMap _typeMap;

    public ColumnTypeMap(Type typeProcessed)
    {
        _typeMap = new CustomPropertyTypeMap(
            typeProcessed,
            (type, columnName) => FindProperty(type, columnName));
    }

    public ConstructorInfo FindConstructor(string[] names, Type[] types)
    {
        return _typeMap.FindConstructor(names, types);
    }

    public ConstructorInfo FindExplicitConstructor()
    {
        return _typeMap.FindExplicitConstructor();
    }

    public SqlMapper.IMemberMap GetConstructorParameter(ConstructorInfo constructor, string columnName)
    {
        return _typeMap.GetConstructorParameter(constructor, columnName);
    }

    public SqlMapper.IMemberMap GetMember(string columnName)
    {
        return _typeMap.GetMember(columnName);
    }

    /// <summary>
    /// Matching is an exact, case-sensitive comparison with the attribute's Name, so a property
    /// whose own name equals the column but has no ColumnAttribute is never picked. When nothing
    /// matches, a warning is logged and null is returned, which CustomPropertyTypeMap reports as no
    /// member for that column.
    /// </summary>
    private PropertyInfo FindProperty(Type type, string columnName)
    {
        var property = type.GetProperties().FirstOrDefault(x => x.GetCustomAttribute<ColumnAttribute>()?.Name == columnName); // Check if there is a ColumnAttribute
        if (property == null)
        {
            TraceLog.LogWarning($"{ResourceStrings.Lookup(25924)}{type.Name}{ResourceStrings.Lookup(24676)}{columnName}{ResourceStrings.Lookup(24676)}");
        }
        return property;
    }
}
