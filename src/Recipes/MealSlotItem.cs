/*
 * Wraps a MealPlanEntry2 for display in the meal list, adding highlight and run-start flags that
 * raise change notification through SetField. The category name, subtitle and type Uid are
 * resolved through CategoryRegistry on every read, so they follow later changes to the entry. The
 * linked recipe is fetched lazily and cached.
 */
namespace Recipes;

public class MealSlotItem : BoolSortComparer, IHighlightable, IStepDescriptor
{

    /// <summary>
    /// A new item starts a run until it is told otherwise.
    /// </summary>
    private bool startsRun = true;

    public MealSlotItem(MealPlanEntry2 meal)
    {
        this.Meal = meal;
    }

    public MealPlanEntry2 Meal { get; set; }

    private bool _highlighted;

    /// <summary>
    ///     Definiert eine Highlight Markierung für die Darstellung.
    /// </summary>
    public bool IsHighlighted
    {
        get
        {
            return this._highlighted;
        }

        set
        {
            this.SetField(ref this._highlighted, value, ResourceStrings.Lookup(88767));
        }
    }

    public bool IsCustom
    {
        get
        {
            // An entry without a recipe Uid counts as custom.
            return this.Meal.RecipeUid == null;
        }
    }

    public string MealTypeDisplayName
    {
        get
        {
            // Falls back to the None text when no category resolves for the entry.
            return CategoryRegistry.Instance.ResolveCategory(this.Meal)?.DisplayName ?? Strings.None;
        }
    }

    public string Subtitle
    {
        get
        {
            return CategoryRegistry.Instance.ResolveCategory(this.Meal)?.Color ?? ResourceStrings.Lookup(88753);
        }
    }

    public string TypeUid => CategoryRegistry.Instance.ResolveCategory(this.Meal)?.Uid;

    public bool StartsRun
    {
        get
        {
            return this.startsRun;
        }

        set
        {
            this.SetField(ref this.startsRun, value, ResourceStrings.Lookup(88408));
        }
    }

    private Recipe4 _recipe;

    /// <summary>
    ///     Holt das Rezept zur Mahlzeit.
    /// </summary>
    public Recipe4 Recipe
    {
        get
        {
            // Custom entries always give null; a found recipe is cached, while a lookup that
            // returns null is repeated on the next read.
            return this._recipe ?? (this._recipe = this.IsCustom ? null : Stores.MealGroupService.GetRecipeByUid(this.Meal.RecipeUid));
        }
    }
}
