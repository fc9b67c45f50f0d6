/*
 * A cookbook record that syncs, serializes itself to a dictionary keyed by column names, and
 * deletes itself in steps. Owner values are compared with the literal "local" counted as no owner.
 * DeleteEntity first moves the cookbook's recipes into the default cookbook, then removes its
 * recipe categories. Only then does it register the cookbook with the cookbook store if it has
 * been synced, or delete it outright. Neither delete path ever removes the default cookbook.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using Recipes;

namespace Paprika.Shared.Models {

    public class Cookbook : SyncableEntity, IOrderable {

        public const string DefaultCookbookUid = "9e50c366-3397-4c14-86f0-1fd7bb180990";

        /// <summary>
        /// Maps "local" in any letter case to null and returns every other value, null included,
        /// unchanged.
        /// </summary>
        public static string NullIfLocalOwner(string value) {
            if (!string.Equals(value, "local", StringComparison.OrdinalIgnoreCase)) {
                return value;
            }
            return null;
        }

        /// <summary>
        /// Compares owners after mapping "local" to null, so ("LOCAL", null) is true while ("abc",
        /// "local") is false. Apart from that mapping, the comparison is case-sensitive.
        /// </summary>
        public static bool SameCookbook(string first, string second) {
            return NullIfLocalOwner(first) == NullIfLocalOwner(second);
        }

        private string _name;
        [Column("name")]
        public string Name {
            get { return _name; }
            set { _name = value; }
        }

        private long _orderFlag;
        [Column("order_flag")]
        public long OrderFlag {
            get { return _orderFlag; }
            set { _orderFlag = value; }
        }

        private bool _default;
        [Column("is_default")]
        public bool IsDefault {
            get { return _default; }
            set { _default = value; }
        }

        private string _ownerUid;
        [Column("owner_uid")]
        public string OwnerUid {
            get { return _ownerUid; }
            set { _ownerUid = value; }
        }

        private string _sharedUid;
        [Column("shared_uid")]
        public string SharedUid {
            get { return _sharedUid; }
            set { _sharedUid = value; }
        }

        private string _sharedName;
        [Column("shared_name")]
        public string SharedName {
            get { return _sharedName; }
            set { _sharedName = value; }
        }

        private DateTime? _created;
        [Column("created")]
        public DateTime? Created {
            get { return _created; }
            set { _created = value; }
        }

        public bool HasOwner {
            get { return !string.IsNullOrEmpty(OwnerUid); }
        }

        public bool IsNotOwned {
            get { return !HasOwner; }
        }

        /// <summary>
        /// Shows Strings.MyCookbook when Name equals the looked-up resource string. The setter
        /// writes Name only when the value differs from what is shown, so saving that shown title
        /// back leaves the stored Name as it was.
        /// </summary>
        public string DisplayName {
            get {
                if (Name == ResourceStrings.Lookup(6958))
                    return Strings.MyCookbook;
                else
                    return Name ?? "";
            }
            set {
                if (value != DisplayName) {
                    Name = value;
                }
            }
        }

        public override OrderedDictionary ToDictionary() {
            // An empty owner is sent as null, because HasOwner is false for both null and empty.
            return new OrderedDictionary { 
                { "uid", Uid },
                { "deleted", Status == "deleted" },
                { "name", Name },
                { "shared_name", SharedName },
                { "order_flag", OrderFlag },
                { "is_default", IsDefault },
                { "shared_uid", SharedUid },
                { "owner_uid", HasOwner ? OwnerUid : null },
                { "created", DateHelper.FormatDate(Created, false) },
            };
        }

        /// <summary>
        /// Recipes are reassigned and categories removed first, so the recipes are already in the
        /// default cookbook before this one is registered or deleted.
        /// </summary>
        public override void DeleteEntity() {

            if (IsDefault) {
                return;
            }

            DeleteRecipes();
            DeleteRecipeCategories();

            if (IsSynced) {
                Stores.Cookbooks.Register(this);
                return;
            }

            Stores.Cookbooks.Delete(this);
        }

        /// <summary>
        /// Unlike DeleteEntity, this path neither moves recipes nor removes categories. It calls
        /// Sync and then Delete on the cookbook store.
        /// </summary>
        public override void DeleteEntityFromSync() {

            if (IsDefault) {
                return;
            }

            Stores.Cookbooks.Sync(this);
            Stores.Cookbooks.Delete(this);
        }

        private void DeleteRecipes() {
            List<Recipe4> recipes = Stores.MealGroupService.GetRecipesInCookbook(this).ToList();
            // With no recipes, the default cookbook is not fetched, so it is never created just
            // for an empty reassignment.
            if (recipes.Count > 0) {
                CookbookManager.Instance.ReassignToCookbook(recipes, CookbookManager.Instance.GetOrCreateDefaultCookbook(), true);
            }
        }

        private void DeleteRecipeCategories() {
            RecipeFilter query = new RecipeFilter(this);
            var categories = Stores.RecipeCategories.FetchAllCategories(query);
            // Each category is deleted through its own DeleteEntity, and an ItemAssignment message
            // is published for it.
            foreach (RecipeCategory c in categories) {
                c.DeleteEntity();
                MessageBus.Instance.Publish<ItemAssignment>(new ItemAssignment(c, ListKind.Pantry, true));
            }
        }
    }
}
