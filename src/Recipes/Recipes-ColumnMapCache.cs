/*
 * Caches, for each type, the list of column descriptions read by reflection, and defines the three
 * marker attributes that fill its flags. GetColumns returns the cached list when present and
 * otherwise builds and stores it. Every caller then receives that same List instance, so changes
 * one caller makes to it show up for the rest.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.ComponentModel.DataAnnotations.Schema;

namespace Recipes;

public class ColumnMapCache
{
    private ConcurrentDictionary<Type, List<ColumnInfo>> _columnsByType = new ConcurrentDictionary<Type, List<ColumnInfo>>();

    public List<ColumnInfo> GetColumns(Type type)
    {
        List<ColumnInfo> columns;
        if (_columnsByType.TryGetValue(type, out columns))
        {
            return columns;
        }
        _columnsByType[type] = BuildColumns(type);
        return _columnsByType[type];
    }

    /// <summary>
    /// Only properties with a ColumnAttribute become columns, in the order GetProperties yields
    /// them. ColumnName is the attribute's Name exactly, and a type with no such properties caches
    /// an empty list.
    /// </summary>
    private List<ColumnInfo> BuildColumns(Type type)
    {
        List<ColumnInfo> columns = new List<ColumnInfo>();
        foreach (var property in type.GetProperties()) // Get all properties using reflection
        {
            var column = property.GetCustomAttribute<ColumnAttribute>(); // Check for ColumnAttribute
            if (column != null)
            {
                var info = new ColumnInfo()
                {
                    ColumnName = column.Name,
                    PropertyName = property.Name,
                    IsPrimaryKey = property.GetCustomAttribute<PrimaryKeyAttribute>() != null,
                    IsComputed = property.GetCustomAttribute<ComputedAttribute>() != null,
                    IsIgnoredOnWrite = property.GetCustomAttribute<IgnoreOnWriteAttribute>() != null
                };
                columns.Add(info);
            }
        }
        return columns;
    }
}

/// <summary>
/// Maps one property to a column and holds its flags; BuildColumns is what fills it in.
/// </summary>
public class ColumnInfo
{
    private string _propertyName;

    public string PropertyName
    {
        get { return _propertyName; }
        set { _propertyName = value; }
    }

    private string _columnName;

    public string ColumnName
    {
        get { return _columnName; }
        set { _columnName = value; }
    }

    private bool _isPrimaryKey;

    public bool IsPrimaryKey
    {
        get { return _isPrimaryKey; }
        set { _isPrimaryKey = value; }
    }

    private bool _isComputed;

    public bool IsComputed
    {
        get { return _isComputed; }
        set { _isComputed = value; }
    }

    private bool _isIgnoredOnWrite;

    public bool IsIgnoredOnWrite
    {
        get { return _isIgnoredOnWrite; }
        set { _isIgnoredOnWrite = value; }
    }
}

/// <summary>
/// Marker attributes with no data; BuildColumns checks only whether each one is present on a
/// property.
/// </summary>
[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
public class PrimaryKeyAttribute : Attribute
{
}

[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
public class ComputedAttribute : Attribute
{
}

[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
public class IgnoreOnWriteAttribute : Attribute
{
}
