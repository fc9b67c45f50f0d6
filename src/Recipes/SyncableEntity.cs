/*
 * Adds status, uid, sync flag and sync hash columns to IdentifiedModel and fills them for each new
 * instance. The uid comes from a version 7 GUID and the hash from random bytes. Delete,
 * delete-from-sync and dictionary export throw until a subclass overrides them. Two comparers
 * follow, one non-generic (used as an OrderedDictionary key comparer) and one generic, and both
 * treat objects as equal when their Id values match.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel.DataAnnotations.Schema;
using System.Security.Cryptography;

namespace Recipes;

public class SyncableEntity : IdentifiedModel
{

    private string? status;
    [Column("status")]
    public string? Status
    {
        get { return status; }
        set { status = value; }
    }

    private string uid;
    [Column("uid")]
    public string Uid
    {
        get { return uid; }
        set { uid = value; }
    }

    private bool isSynced;
    [Column("is_synced")]
    public bool IsSynced
    {
        get { return isSynced; }
        set { isSynced = value; }
    }

    private string syncHash;
    [Column("sync_hash")]
    public string SyncHash
    {
        get { return syncHash; }
        set { syncHash = value; }
    }

    /// <summary>
    /// Each new instance starts unsynced, with a fresh uid and hash, and its status comes from a
    /// resource string.
    /// </summary>
    public SyncableEntity()
    {
        Status = ResourceStrings.Lookup(5604);
        Uid = GenerateUid();
        IsSynced = false;
        SyncHash = GenerateSyncHash();
    }


    /// <summary>
    /// Subclasses must override this before it is called, or it throws NotImplementedException.
    /// </summary>
    public virtual void DeleteEntity()
    {
        throw new NotImplementedException(ResourceStrings.Lookup(5533));
    }

    public virtual void DeleteEntityFromSync()
    {
        throw new NotImplementedException(ResourceStrings.Lookup(5219));
    }

    public virtual OrderedDictionary ToDictionary()
    {
        throw new NotImplementedException(ResourceStrings.Lookup(5359));
    }

    public string GenerateUid()
    {
        // Version 7 GUIDs begin with a timestamp, so the uppercase uids roughly sort by creation
        // time.
        return Guid.CreateVersion7().ToString().ToUpperInvariant();
    }
    
    public string GenerateSyncHash()
    {
        // Eight bytes from a cryptographic generator become 16 uppercase hex characters.
        return Convert.ToHexString(RandomNumberGenerator.GetBytes(8));
    }
}

public class EntityUidComparer : System.Collections.IEqualityComparer
{
    /// <summary>
    /// Both arguments must be non-null IdentifiedModel instances, because the Id of each is read
    /// directly.
    /// </summary>
    public new bool Equals(object? x, object? y)
    {
        IdentifiedModel first = (IdentifiedModel?)x;
        IdentifiedModel second = (IdentifiedModel?)y;
        return first.Id == second.Id;
    }

    public int GetHashCode(object? obj)
    {
        // The hash comes from Id alone so that it agrees with Equals, which dictionary lookups
        // rely on.
        return ((IdentifiedModel)obj).Id.GetHashCode();
    }
}

/// <summary>
/// Compares entities by Id only, so two instances of the same stored record count as equal.
/// </summary>
public class FamilyMember<T> : IEqualityComparer<T> where T : SyncableEntity
{
    public bool Equals(T? x, T? y)
    {
        return x.Id == y.Id;

    }

    public int GetHashCode(T obj)
    {
        return obj.Id.GetHashCode();
    }
}
