/*
 * Generic create, read, update and delete over one table for IdentifiedModel types, with SQL
 * assembled from resource fragments and the table name. Save routes by Id to Insert or Update, and
 * every write first passes ValidateState, which ties the operation kind to whether the entity has
 * an Id yet. Insert and Update build their column lists from LoadSchema, leaving out the primary
 * key and columns marked ignored on write. They pass the entity itself as the parameter source, so
 * placeholders are named after its properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Recipes;

/// <summary>
/// Base repository class for providing common database operations.
/// </summary>
public abstract class RepositoryBase<T>(string table) : ItemGrouping<T>(table) where T : IdentifiedModel
{
    /// <summary>
    /// Loads a single row by primary key; what happens when no row matches is up to
    /// Database.QuerySingle.
    /// </summary>
    public T GetById(long id)
    {
        var sql = ResourceStrings.Lookup(18188) + tableName + ResourceStrings.Lookup(18427);
        var parameters = new Dictionary<string, object>
        {
            [ResourceStrings.Lookup(18408)] = id
        };
        
        return Database.QuerySingle<T>(sql, parameters);
    }
    
    public void Save(T entity)
    {
        // An Id of 0 or below goes to Insert; a negative Id also passes Insert's check, which
        // rejects only positive Ids.
        if (entity.Id > 0)
        {
            Update(entity);
        }
        else
        {
            Insert(entity);
        }
    }
    
    public void Insert(T entity)
    {
        ValidateState(entity, ImportStatus.Pending);
        
        // The primary key is left out here, and its value comes back from the scalar query below.
        // Each placeholder is a fixed prefix plus the property name, matched against the entity's
        // properties.
        var writable = LoadSchema().Where(c => !c.IsPrimaryKey && !c.IsIgnoredOnWrite).ToList();
        var columns = string.Join(ResourceStrings.Lookup(18332), writable.Select(c => c.ColumnName));
        var parameters = string.Join(ResourceStrings.Lookup(18332), writable.Select(c => ResourceStrings.Lookup(18052) + c.PropertyName));
        
        var sql =
            $"{ResourceStrings.Lookup(18322)}{tableName}{ResourceStrings.Lookup(18360)}{columns}{ResourceStrings.Lookup(18359)}{parameters}{ResourceStrings.Lookup(18034)}";
        
        // The scalar result becomes the new Id, so after an insert the next Save of this entity
        // goes to Update.
        entity.Id = Database.QueryScalar<long>(sql, entity);
    }
    
    public void Update(T entity)
    {
        ValidateState(entity, ImportStatus.Custom);
        
        var writable = LoadSchema().Where(c => !c.IsPrimaryKey && !c.IsIgnoredOnWrite).ToList();
        // First throws InvalidOperationException when the schema has no primary-key column; the
        // key's property name is the placeholder in the final clause.
        var key = LoadSchema().First(c => c.IsPrimaryKey);
        var setClause = string.Join(ResourceStrings.Lookup(17138), writable.Select(c => c.ColumnName + ResourceStrings.Lookup(25199) + c.PropertyName));
        
        var sql = $"{ResourceStrings.Lookup(16707)}{tableName}{ResourceStrings.Lookup(16755)}{setClause}{ResourceStrings.Lookup(16736)}{key.PropertyName}";
        
        // The entity is the parameter source, so every writable property plus the key property is
        // read from it.
        Database.Execute(sql, entity);
    }
    
    public void Delete(T entity)
    {
        ValidateState(entity, ImportStatus.Done);
        
        var key = LoadSchema().First(c => c.IsPrimaryKey);
        var sql = ResourceStrings.Lookup(16890) + tableName + ResourceStrings.Lookup(16866) + key.PropertyName;
        
        Database.Execute(sql, entity);
    }
    
    public void SetField(T entity, string field, object value)
    {
        ValidateState(entity, ImportStatus.Custom);
        
        // field appears both in the statement text and as a parameter key, so one string names the
        // column and its placeholder.
        var sql = $"{ResourceStrings.Lookup(16397)}{tableName}{ResourceStrings.Lookup(16433)}{field}{ResourceStrings.Lookup(16423)}{field}{ResourceStrings.Lookup(16596)}";
        var parameters = new Dictionary<string, object>
        {
            [ResourceStrings.Lookup(16580)] = entity.Id,
            [field] = value
        };
        
        Database.Execute(sql, parameters);
    }
    
    protected void ValidateState(T entity, ImportStatus mode)
    {
        // Update and SetField (Custom) and Delete (Done) refuse an Id of exactly 0; a negative Id
        // passes this check.
        if ((mode == ImportStatus.Custom || mode == ImportStatus.Done) && entity.Id == 0)
        {
            throw new Exception(ResourceStrings.Lookup(16579));
        }
        
        // Insert (Pending) refuses any positive Id, such as an entity already saved as 5; both
        // checks throw with the same message.
        if (mode == ImportStatus.Pending && entity.Id > 0)
        {
            throw new Exception(ResourceStrings.Lookup(16579));
        }
    }
}
