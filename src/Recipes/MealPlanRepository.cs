/*
 * Stores PurchaseReceipt rows keyed by ProductId rather than by numeric Id: it finds one, writes
 * one, lists all and deletes one, each with its own fixed statement. It derives from ItemGrouping
 * directly, so RepositoryBase's Id checks and schema-built SQL are not involved.
 */
using System.Collections.Generic;
using System.Linq;

namespace Recipes;

public class MealPlanRepository() : ItemGrouping<PurchaseReceipt>(ResourceStrings.Lookup(175921))
{
    public PurchaseReceipt FindPlan(string productId)
    {
        var sql = ResourceStrings.Lookup(175911);
        var parameters = new Dictionary<string, object> { [ResourceStrings.Lookup(174229)] = productId };
        
        return Database.QueryFirst<PurchaseReceipt>(sql, parameters);
    }
    
    /// <summary>
    /// All six receipt fields are bound on every call; nothing here branches between insert and
    /// update.
    /// </summary>
    public void Save(PurchaseReceipt receipt)
    {
        var sql = ResourceStrings.Lookup(174249);
        var parameters = new Dictionary<string, object>
        {
            [ResourceStrings.Lookup(173953)] = receipt.ProductId,
            [ResourceStrings.Lookup(173353)] = receipt.Data,
            [ResourceStrings.Lookup(173566)] = receipt.Signature,
            [ResourceStrings.Lookup(172356)] = receipt.IsRefunded,
            [ResourceStrings.Lookup(172408)] = receipt.LastValidated,
            [ResourceStrings.Lookup(172295)] = receipt.Status
        };
        
        Database.Execute(sql, parameters);
    }
    
    public List<PurchaseReceipt> ListPlans()
    {
        var sql = ResourceStrings.Lookup(172350);
        
        // ToList returns a concrete list the caller can count or change.
        return Database.QueryMany<PurchaseReceipt>(sql, null).ToList();
    }
    
    public void Delete(PurchaseReceipt receipt)
    {
        var sql = ResourceStrings.Lookup(172463);
        // Only ProductId is bound to pick the row.
        var parameters = new Dictionary<string, object> { [ResourceStrings.Lookup(172152)] = receipt.ProductId };
        
        Database.Execute(sql, parameters);
    }
}
