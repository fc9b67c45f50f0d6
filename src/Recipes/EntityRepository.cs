/*
 * Adds sync-aware queries on top of RepositoryBase for any SyncableEntity table, building SQL from
 * lookup fragments around the constructor's table name. Reads cover name lookup, listing with an
 * optional extra clause, existence checks and the next free Id. Register, and Save with
 * markChanged, set Status and SyncHash in memory before persisting; Record binds fields straight
 * from the entity. Save with a flag defers to the base Save, so insert versus update still depends
 * on the Id.
 */
using System.Collections.Generic;
using System.Linq;

namespace Recipes;

public class EntityRepository<T>(string table) : RepositoryBase<T>(table) where T : SyncableEntity
{
    public T FindByName(string name)
    {
        // A null or empty name skips the database and yields default, which is null for these
        // class types.
        if (string.IsNullOrEmpty(name))
        {
            return default;
        }
        
        var sql = ResourceStrings.Lookup(172143) + tableName + ResourceStrings.Lookup(172059);
        var parameters = new Dictionary<string, object> { [ResourceStrings.Lookup(172083)] = name };
        
        return Database.QueryFirst<T>(sql, parameters);
    }
    
    public List<T> ListAll(bool activeOnly)
    {
        var sql = ResourceStrings.Lookup(172079) + tableName;
        var parameters = new Dictionary<string, object>();
        
        // With activeOnly false, no clause or parameter is added and the query covers the whole
        // table.
        if (activeOnly)
        {
            sql += ResourceStrings.Lookup(172253);
            parameters[ResourceStrings.Lookup(180120)] = ResourceStrings.Lookup(179372);
        }
        
        return Database.QueryMany<T>(sql, parameters).ToList();
    }
    
    public long NextId()
    {
        var sql = ResourceStrings.Lookup(179363) + tableName;
        // The scalar is nullable because a maximum over no rows comes back null.
        var max = Database.QueryScalar<long?>(sql, null);
        
        // A table whose largest Id is 41 yields 42; an empty table yields 0.
        if (max.HasValue)
        {
            return max.Value + 1;
        }
        
        return 0;
    }
    
    public bool HasRecord(string uid)
    {
        var parameters = new Dictionary<string, object> { [ResourceStrings.Lookup(179056)] = uid };
        
        // Any positive count counts as present, not just exactly one.
        return Database.QueryScalar<long>(ResourceStrings.Lookup(178961) + tableName + ResourceStrings.Lookup(179001), parameters) > 0;
    }
    
    /// <summary>
    /// TEntity is separate from T so the IOrderable constraint can supply OrderFlag; it is still
    /// written into this repository's table.
    /// </summary>
    public void Record<TEntity>(TEntity entity) where TEntity : SyncableEntity, IOrderable
    {
        var sql = ResourceStrings.Lookup(178980) + tableName + ResourceStrings.Lookup(179088);
        var parameters = new Dictionary<string, object>
        {
            [ResourceStrings.Lookup(178807)] = entity.Id,
            [ResourceStrings.Lookup(178796)] = entity.OrderFlag,
            [ResourceStrings.Lookup(178787)] = entity.SyncHash,
            [ResourceStrings.Lookup(178708)] = entity.Status
        };
        
        Database.Execute(sql, parameters);
    }
    
    public void Register(T entity)
    {
        // Status is set and the hash regenerated before the parameters are built, so the row
        // written carries both new values.
        entity.Status = ResourceStrings.Lookup(178694);
        entity.SyncHash = entity.GenerateSyncHash();
        
        var sql = ResourceStrings.Lookup(178891) + tableName + ResourceStrings.Lookup(178883);
        var parameters = new Dictionary<string, object>
        {
            [ResourceStrings.Lookup(178820)] = entity.Id,
            [ResourceStrings.Lookup(178819)] = entity.Status,
            [ResourceStrings.Lookup(178874)] = entity.SyncHash
        };
        
        Database.Execute(sql, parameters);
    }
    
    public void Save(T entity, bool markChanged)
    {
        // When markChanged is false, the entity is saved with whatever Status and SyncHash it
        // already holds.
        if (markChanged)
        {
            entity.Status = ResourceStrings.Lookup(178856);
            entity.SyncHash = entity.GenerateSyncHash();
        }
        
        Save(entity);
    }
    
    public bool Exists(T entity)
    {
        return ExistsWhere(entity, null);
    }
    
    protected bool ExistsWhere(T entity, string condition)
    {
        // A null condition gives an empty clause. Any other string, even an empty one, is wrapped
        // in the two lookup fragments.
        var clause = condition != null ? ResourceStrings.Lookup(178523) + condition + ResourceStrings.Lookup(178509) : "";
        var sql = $"{ResourceStrings.Lookup(178502)}{tableName}{ResourceStrings.Lookup(178558)}{clause}{ResourceStrings.Lookup(178448)}";
        var parameters = new Dictionary<string, object>
        {
            [ResourceStrings.Lookup(178471)] = entity.Id,
            [ResourceStrings.Lookup(178466)] = entity.Status,
            [ResourceStrings.Lookup(178653)] = entity.IsSynced,
            [ResourceStrings.Lookup(178643)] = entity.SyncHash
        };
        
        // The result is true when the affected-row count reported by Execute is one or more.
        return Database.Execute(sql, parameters) > 0;
    }
}
