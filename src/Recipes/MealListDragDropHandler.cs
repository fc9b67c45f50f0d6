/*
 * Handles drag-and-drop on a list of meal plan entries: a drag carries the selected list items,
 * and a drop either creates new entries from dropped recipes or moves dropped entries to another
 * day. The drop point is resolved to a section, and that section index plus one becomes the
 * entry's Day. Each created or moved entry is saved and published on the message bus as an
 * ItemAssignment. Plan must be set before recipes are dropped, because each new entry takes its
 * Uid.
 */
using System.Collections.Generic;
using System.Linq;
using Telerik.Windows.Controls;
using Telerik.Windows.DragDrop;

namespace Recipes;

public class MealListDragDropHandler : DragReorderBehavior<MealPlanEntry2>
{

    public MealListDragDropHandler(RadListBox list) :
        base(list, ResourceStrings.Lookup(88772))
    {
    }

    public MealPlan Plan { get; set; }

    protected override void OnDragInitialize(object sender, DragInitializeEventArgs e)
    {
        // Only selected items that are MealSlotItem add to the payload, and their entries are
        // stored under DefaultName, the same key ProcessDrop reads back.
        List<MealPlanEntry2> meals = this.ListBox.SelectedItems.OfType<MealSlotItem>().Select(x => x.Meal).ToList();
        this.ProcessDragInitialize(e, MealPlanEntry2.DefaultName, meals);
    }

    protected override void ProcessDrop(DragEventArgs e)
    {
        GridPosition path = this.IndexPathForDrop(e);

        // A drop that resolves to no section is ignored, and nothing is saved.
        if (path == null)
        {
            return;
        }

        this.UpdateSection(path, false);

        var recipes = DragDropPayloadManager.GetDataFromObject(e.Data, Recipe4.LegacyKey) as List<Recipe4>;
        var meals = DragDropPayloadManager.GetDataFromObject(e.Data, MealPlanEntry2.DefaultName) as List<MealPlanEntry2>;

        // Recipes are checked first, so a payload carrying both recipes and entries only creates
        // new entries.
        if (recipes != null)
        {
            this.DropRecipes(path, recipes);
        }
        else if (meals != null)
        {
            this.DropMeals(path, meals);
        }
    }

    protected virtual void DropRecipes(GridPosition path, List<Recipe4> recipes)
    {
        ApiResponse mealType = CategoryRegistry.Instance.GetDefaultCategory();
        // Sections count from zero and days from one, so a drop on section 2 gives Day 3.
        int position = path.Section + 1;
        
        foreach (var item in recipes)
        {
            // Each recipe becomes a fresh entry with its display name, the default category and
            // the next order value for this plan.
            var meal = new MealPlanEntry2()
            {
                Name = item.DisplayName,
                RecipeUid = item.Uid,
                MenuUid = this.Plan.Uid,
                OrderFlag = Stores.Images.NextId(this.Plan.Uid),
                Day = position,
                TypeUid = mealType.Uid
            };

            Stores.Images.Save(meal);
            MessageBus.Instance.Publish(new ItemAssignment(meal, ListKind.Shopping, true), typeof(MealPlanEntry2));
        }
    }

    protected virtual void DropMeals(GridPosition path, List<MealPlanEntry2> meals)
    {
        int position = path.Section + 1;

        foreach (var item in meals)
        {
            // Moving rewrites only Day; name, category and recipe link are kept.
            item.Day = position;
            Stores.Images.Save(item, true);
                
            MessageBus.Instance.Publish(new ItemAssignment(item, ListKind.Custom, true), typeof(MealPlanEntry2));
        }
    }

    protected override string FormatDragVisual(List<MealPlanEntry2> meals)
    {
        // One entry shows its own name; several show a formatted count, for example of 3.
        return meals.Count == 1 ? meals[0].DisplayName : Strings.FormatRatingCount(meals.Count);
    }
}
