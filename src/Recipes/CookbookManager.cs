/*
 * Manages the default and current cookbook and moves recipes, with their category trees, between
 * cookbooks. A lazily built singleton subscribes to cookbook ItemAssignment messages. When the
 * selected cookbook is removed, it switches the selection to the default cookbook and announces
 * it. The default cookbook is looked up and created on demand. DeleteCookbook first moves recipes
 * into the default cookbook, may trash them, then deletes the cookbook and publishes a Pantry-kind
 * message that this same handler reacts to. Category copies are made parent-first, so a tree is
 * rebuilt in the target cookbook.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Recipes;

/// <summary>
/// Default and current cookbook handling, and moving recipes with their
/// categories between cookbooks.
/// </summary>
internal class CookbookManager
{
    public static CookbookManager Instance => s_Instance.Value;

    private CookbookManager()
    {
        // Runs once, when Instance is first read, so removals are only seen after something has
        // touched Instance.
        MessageBus.Instance.Subscribe<ItemAssignment>(CookbookRemoved, typeof(Paprika.Shared.Models.Cookbook));
    }

    private void CookbookRemoved(ItemAssignment e)
    {
        if (e.Target is not Paprika.Shared.Models.Cookbook cookbook || cookbook.IsDefault)
            return;

        // A message counts as a removal when its kind is Pantry, as DeleteCookbook publishes, or
        // when the cookbook's status equals the looked-up string.
        if (e.Kind != ListKind.Pantry && cookbook.Status != ResourceStrings.Lookup(7298))
            return;

        if (AppSettings2.SelectedCookbook2 != cookbook.Uid)
            return;

        // Can create and save the default cookbook if the store has none.
        var fallback = GetOrCreateDefaultCookbook();
        AppSettings2.SelectedCookbook2 = fallback.Uid;
        MessageBus.Instance.Publish(new CookbookHolder(fallback));
    }

    private Paprika.Shared.Models.Cookbook CreateDefaultCookbook()
    {
        var cookbook = new Paprika.Shared.Models.Cookbook();
        cookbook.Name = ResourceStrings.Lookup(6958);
        cookbook.Uid = ResourceStrings.Lookup(6945);
        cookbook.SharedUid = null;
        cookbook.OrderFlag = 0;
        cookbook.IsDefault = true;
        cookbook.Created = DateTimeExtensions.TruncateToSecond(DateTime.Now);
        cookbook.Status = ResourceStrings.Lookup(7162);
        Stores.Cookbooks.Save(cookbook);
        return cookbook;
    }

    public Paprika.Shared.Models.Cookbook GetOrCreateDefaultCookbook()
    {
        var cookbook = Stores.Cookbooks.FindCookbook();
        if (cookbook == null)
            cookbook = CreateDefaultCookbook();
        return cookbook;
    }

    public Paprika.Shared.Models.Cookbook GetCurrentCookbook()
    {
        var uid = AppSettings2.SelectedCookbook2;
        if (uid != null)
        {
            var cb = Stores.Cookbooks.FindByName(uid);
            // A stored cookbook whose status equals the looked-up string is passed over in favour
            // of the default one.
            if (cb != null && cb.Status != ResourceStrings.Lookup(7154))
                return cb;
        }
        return GetOrCreateDefaultCookbook();
    }

    public Paprika.Shared.Models.Cookbook CommonCookbook(IEnumerable<Recipe4> recipes)
    {
        // Returns null for an empty list or for recipes spread over more than one cookbook.
        var arr = recipes != null ? recipes.ToList() : new List<Recipe4>();
        if (arr.Count == 0)
            return null;

        var firstCookbookUid = arr[0].CookbookUid;
        var sameCookbook = arr.All(r => Paprika.Shared.Models.Cookbook.SameCookbook(r.CookbookUid, firstCookbookUid));
        if (!sameCookbook)
            return null;

        // A null result here means the default cookbook.
        var commonUid = Paprika.Shared.Models.Cookbook.NullIfLocalOwner(firstCookbookUid);
        if (commonUid == null)
            return GetOrCreateDefaultCookbook();

        // Falls back to the default cookbook when the uid is not found in the store.
        return Stores.Cookbooks.FindByName(commonUid) ?? GetOrCreateDefaultCookbook();
    }

    /// <summary>
    /// Moves the cookbook's recipes to the default cookbook, optionally trashes
    /// them, and deletes the cookbook.
    /// </summary>
    public void DeleteCookbook(Paprika.Shared.Models.Cookbook cookbook, bool deleteRecipes)
    {
        // The default cookbook cannot be deleted
        if (cookbook.IsDefault)
            return;

        var recipes = Stores.MealGroupService.GetRecipesInCookbook(cookbook).ToList();
        if (recipes.Count > 0)
        {
            // Recipes and their categories move to the default cookbook before anything is trashed
            // or deleted.
            ReassignToCookbook(recipes, GetOrCreateDefaultCookbook(), true);

            if (deleteRecipes)
            {
                foreach (var recipe in recipes)
                {
                    // Reloads by Id so the trash flag is set on the stored recipe, skipping those
                    // already in the trash.
                    var materializedRecipe = Stores.MealGroupService.GetById(recipe.Id);
                    if (materializedRecipe != null && !materializedRecipe.InTrash)
                    {
                        materializedRecipe.InTrash = true;
                        Stores.MealGroupService.Save(materializedRecipe);
                        MessageBus.Instance.Publish(new ItemAssignment(materializedRecipe, ListKind.Custom, true), typeof(Recipe4));
                    }
                }
            }
        }

        cookbook.DeleteEntity();
        MessageBus.Instance.Publish(new ItemAssignment(cookbook, ListKind.Pantry, true), typeof(Paprika.Shared.Models.Cookbook));
    }

    public void ReassignToCookbook(List<Recipe4> recipes, Paprika.Shared.Models.Cookbook cookbook, bool update)
    {
        foreach (var incoming in recipes)
        {
            // Derived recipes are reloaded by Id, and the reloaded copy is the one changed and
            // saved.
            var recipe = incoming.IsDerived ? Stores.MealGroupService.GetById(incoming.Id) : incoming;

            var changed = false;
            // Recipes in the default cookbook keep a null CookbookUid, not the default cookbook's
            // Uid.
            if (cookbook.IsDefault)
            {
                if (recipe.CookbookUid != null)
                {
                    recipe.CookbookUid = null;
                    changed = true;
                }
            }
            else if (recipe.CookbookUid != cookbook.Uid)
            {
                recipe.CookbookUid = cookbook.Uid;
                changed = true;
            }

            if (changed)
            {
                // The categories are read before RemoveAllCategories, or the list would come back
                // empty.
                var categories = Stores.RecipeCategories.GetCategoriesForIngredient(incoming);
                Stores.MealGroupService.RemoveAllCategories(incoming);
                foreach (var category in categories)
                {
                    // When update is false, the recipe loses its categories without getting copies
                    // in the new cookbook.
                    if (update)
                        AssignCategory(category, incoming, cookbook);
                }
                Stores.MealGroupService.SaveCookbook(recipe);
                MessageBus.Instance.Publish(new ItemAssignment(recipe, ListKind.Custom, true), typeof(Recipe4));
            }
        }
    }

    private void AssignCategory(RecipeCategory category, Recipe4 recipe, Paprika.Shared.Models.Cookbook cookbook)
    {
        // Looks up or creates the category, with its parents, inside the target cookbook.
        var rootCategory = GetOrCreateCategory(category, cookbook);
        Stores.MealGroupService.SetRecipeField(recipe, rootCategory.Uid);
    }

    public RecipeCategory GetOrCreateCategory(RecipeCategory category, Paprika.Shared.Models.Cookbook cookbook)
    {
        RecipeCategory parentCategory = null;
        // Parents are resolved first, so the lookup below can match on the parent's Uid in this
        // cookbook.
        var parent = GetParentCategory(category);
        if (parent != null)
            parentCategory = GetOrCreateCategory(parent, cookbook);

        var name = StringExtensions.ToCleanText(category.Name);
        // An existing category with the same cleaned name and parent in this cookbook is reused,
        // not duplicated.
        var named = Stores.RecipeCategories.FindCategory(name, parentCategory?.Uid, cookbook);
        if (named != null)
            return named;

        var newCategory = new RecipeCategory();
        newCategory.Name = name;
        // The copy keeps the source's OrderFlag.
        newCategory.OrderFlag = category.OrderFlag;
        newCategory.ParentUid = parentCategory?.Uid;
        if (!cookbook.IsDefault)
            newCategory.CookbookUid = cookbook.Uid;

        Stores.RecipeCategories.Save(newCategory);
        MessageBus.Instance.Publish(new ItemAssignment(newCategory, ListKind.Shopping, true), typeof(RecipeCategory));
        return newCategory;
    }

    public RecipeCategory FindExistingCategory(RecipeCategory category, Paprika.Shared.Models.Cookbook cookbook)
    {
        RecipeCategory parentCategory = null;
        var parent = GetParentCategory(category);
        if (parent != null)
        {
            // Stops at the first missing ancestor, because a child cannot exist without its
            // parent.
            parentCategory = FindExistingCategory(parent, cookbook);
            if (parentCategory == null)
                return null;
        }
        return Stores.RecipeCategories.FindCategory(StringExtensions.ToCleanText(category.Name), parentCategory?.Uid, cookbook);
    }

    public bool HasMissingCategories(IEnumerable<RecipeCategory> categories, Paprika.Shared.Models.Cookbook cookbook)
    {
        var arr = new List<RecipeCategory>();
        if (categories != null)
            arr.AddRange(categories);

        // An empty or null list counts as nothing missing.
        return arr.Count > 0 && !AllCategoriesExist(arr, cookbook);
    }

    public bool AllCategoriesExist(IEnumerable<RecipeCategory> categories, Paprika.Shared.Models.Cookbook cookbook)
    {
        foreach (var category in categories)
        {
            if (FindExistingCategory(category, cookbook) == null)
                return false;
        }
        return true;
    }

    private RecipeCategory GetParentCategory(RecipeCategory category)
    {
        if (category.ParentUid == null)
            return null;

        var p = Stores.RecipeCategories.FindByName(category.ParentUid);
        // A missing parent, or one whose status equals the looked-up string, is treated as no
        // parent, so the category is matched at root level.
        if (p == null || p.Status == ResourceStrings.Lookup(7067))
            return null;
        return p;
    }

    private static readonly Lazy<CookbookManager> s_Instance = new(() => new CookbookManager());
}
