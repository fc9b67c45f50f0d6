/*
 * Recipe list model that can overwrite each recipe's Categories with a display name looked up by
 * Uid. It hands UpdateSections a detached, field-by-field copy marked IsDerived. EntityUpdated
 * recognises such copies and, when a RecipeFilter3 with search criteria is active, swaps them for
 * the stored recipe fetched by Id before the base class handles the change.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Recipes;

public class RecipeListModel : NameSortKind<Recipe4>
{
    private bool _showDetailFields;

    private Dictionary<String, String> _displayNames = null;

    public RecipeListModel(EntityFilter filter) : base(filter)
    {
    }

    public bool ShowDetailFields
    {
        get { return _showDetailFields; }
        set { _showDetailFields = value; }
    }

    public Dictionary<String, String> DisplayNames
    {
        get { return _displayNames; }
        set { _displayNames = value; }
    }

    public override void ProcessResults(IEnumerable<Recipe4> results)
    {
        // Select is lazy, so the display names are written onto the recipes as the base class
        // enumerates them, changing those objects in place.
        if (DisplayNames != null)
        {
            results = results.Select(ApplyDisplayName);
        }
        base.ProcessResults(results);
        return;
    }

    private Recipe4 ApplyDisplayName(Recipe4 recipe)
    {
        string displayName;
        // A Uid missing from the map gets Strings.SubtractText instead.
        recipe.Categories = DisplayNames.TryGetValue(recipe.Uid, out displayName) ? displayName : Strings.SubtractText;
        return recipe;
    }

    protected override void EntityUpdated(ItemAssignment e)
    {
        if (e.Kind != ListKind.Pantry)
        {
            Recipe4 recipe = e.Target as Recipe4;
            if (recipe != null && recipe.IsDerived)
            {
                // The stored recipe keeps the change's Kind and IsActive; if no recipe is found
                // for that Id, the incoming one is passed on unchanged.
                if (Filter is RecipeFilter3 filter && filter.HasSearchCriteria)
                {
                    Recipe4 stored = Stores.MealGroupService.GetById(recipe.Id);
                    if (stored != null)
                    {
                        e = new ItemAssignment(stored, e.Kind, e.IsActive);
                    }
                }
            }
        }
        base.EntityUpdated(e);
    }

    protected override void UpdateSections(NameSortKind<Recipe4>.ChangeKind kind, object oldItem, object newItem)
    {
        Recipe4 original = (Recipe4)newItem;
        Recipe4 copy = new Recipe4();
        copy.Id = original.Id;
        copy.Uid = original.Uid;
        copy.Name = original.Name;
        copy.Rating = original.Rating;
        copy.Source = original.Source;
        copy.Photo = original.Photo;
        copy.Created = original.Created;
        copy.IsSynced = original.IsSynced;
        copy.InTrash = original.InTrash;
        copy.CookbookUid = original.CookbookUid;
        copy.CookMinutes = original.CookMinutes;
        copy.PrepMinutes = original.PrepMinutes;
        copy.TotalMinutes = original.TotalMinutes;
        copy.ServingsMin = original.ServingsMin;
        copy.ServingsMax = original.ServingsMax;
        copy.IsDerived = true;
        if (DisplayNames != null)
        {
            ApplyDisplayName(copy);
        }
        // The detail fields are copied only when ShowDetailFields is set; otherwise the copy
        // leaves them at Recipe4's defaults.
        if (ShowDetailFields)
        {
            copy.PrepTime = original.PrepTime;
            copy.CookTime = original.CookTime;
            copy.TotalTime = original.TotalTime;
            copy.Servings = original.Servings;
            copy.Difficulty = original.Difficulty;
            copy.Source = original.Source;
        }
        base.UpdateSections(kind, oldItem, copy);
    }
}
