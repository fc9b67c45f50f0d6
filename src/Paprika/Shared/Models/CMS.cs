using System;
using Recipes;

namespace Paprika.Shared.Models
{
    /// <summary>
    /// Base of the other version's synced models (meals, menu entries, pantry items): the program's
    /// SyncableEntity, plus the creation date that Meal.Copy carries over.
    /// </summary>
    public abstract class CMS : SyncableEntity
    {
        public DateTime? Created { get; set; }
    }
}
