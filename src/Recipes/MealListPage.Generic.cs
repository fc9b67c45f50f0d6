/*
 * Serves as the base for meal-plan list views. It rebuilds a right-click menu each time the menu
 * opens, based on the right-clicked meal, the current selection and any copied entries, and sends
 * each menu item to a handler here. Subclasses supply the right-clicked meal, the selection, the
 * paste date and date navigation through the abstract members. Copy stores the selected entries in
 * CopiedEntries, and a later paste creates new entries from them. ControlLoaded must run before
 * the menu opens, because it creates MealContextMenu.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using Telerik.Windows.Controls;

namespace Recipes;

public abstract class MealListPage<T> : ViewBase<T>, IMealPlanView where T : BoolSortComparer, new()
{
    protected RadContextMenu? MealContextMenu;
    protected List<MealPlanEntry>? CopiedEntries;
    protected DateTime? PasteDate;
    private string title;
    private bool titleIsToday;

    protected override void ControlLoaded(object sender, RoutedEventArgs e)
    {
        base.ControlLoaded(sender, e);

        // A new menu is created each time the control loads; its Opened handler fills it, so the
        // menu holds no items until it first opens.
        this.MealContextMenu = new RadContextMenu();
        this.MealContextMenu.Opened += this.OnContextMenuOpened;
    }

    protected void OnContextMenuOpened(object sender, RoutedEventArgs e)
    {
        var rightClickedMeal = this.GetRightClickedMeal();
        var selectedMeals = this.GetSelectedMeals();
        // With one selected entry that is the right-clicked one (compared with ==), this is true;
        // with two selected, or with a right-click on an unselected meal, it is false.
        var onlyRightClickedIsSelected = selectedMeals.Count == 1 && selectedMeals[0] == rightClickedMeal;

        // Clearing first stops items from earlier openings from piling up, since the whole menu is
        // rebuilt on every open.
        ContextMenuExtensions.ClearItems(this.MealContextMenu);

        if (rightClickedMeal is not null) {
            if (onlyRightClickedIsSelected) {
                ContextMenuExtensions.AddMenuItem(this.MealContextMenu, Strings.TrendingText, this.OnEditMealClicked, null, false, false, true);
            }

            ContextMenuExtensions.AddMenuItem(this.MealContextMenu, Strings.CountText, this.OnCopyClicked, null, false, false, true);

            // Paste appears on a meal's menu only if the subclass allows it and something has been
            // copied.
            if (this.CanPaste && (this.CopiedEntries is not null)) {
                ContextMenuExtensions.AddMenuItem(this.MealContextMenu, Strings.WeightText, this.PasteClicked, null, false, false, true);
            }

            ContextMenuExtensions.AddMenuItem(this.MealContextMenu, Strings.MarinadeText, this.OnDeleteClicked, null, false, false, true);

            ContextMenuExtensions.AddSeparator(this.MealContextMenu);

            var typeMenuItem = ContextMenuExtensions.AddMenuItem(this.MealContextMenu, Strings.MedianText, null, null, false, false, true);

            // Each fetched entry becomes a subitem and is passed as the item's data, which
            // AssignCategory reads back from Tag. The flag after it is true only for the entry
            // whose Uid matches the right-clicked meal's TypeUid.
            foreach (var type in Stores.Devices.FetchAll()) {
                ContextMenuExtensions.AddMenuItem(typeMenuItem, type.DisplayName, this.AssignCategory, type, true, rightClickedMeal?.TypeUid == type.Uid, true);
            }

            // This item is offered only for a single selected meal that is linked to a recipe.
            if (onlyRightClickedIsSelected && (rightClickedMeal.RecipeUid is not null)) {
                ContextMenuExtensions.AddSeparator(this.MealContextMenu);
                ContextMenuExtensions.AddMenuItem(this.MealContextMenu, Strings.StepDurationText, this.OnSaveToRecipeClicked, null, false, false, true);
            }
        } else {
            // On empty space, paste is the only item; its last argument depends on whether
            // anything has been copied.
            ContextMenuExtensions.AddMenuItem(this.MealContextMenu, Strings.WeightText, this.PasteClicked, null, false, false, this.CopiedEntries is not null);
        }
    }

    protected void AssignCategory(object sender, RoutedEventArgs e)
    {
        // The Tag holds the type entry attached in OnContextMenuOpened.
        var selectedType = (ApiResponse)((RadMenuItem)sender).Tag;

        foreach (var selected in this.GetSelectedMeals()) {
            // Meals that already have this type are skipped, so they are neither saved nor
            // announced again.
            if (selected.TypeUid != selectedType.Uid) {
                selected.TypeUid = selectedType.Uid;
                selected.OriginalType = CategoryRegistry.Instance.GetOrder(selectedType);
                Stores.Sessions.Save(selected, true);
                MessageBus.Instance.Publish(new ItemAssignment(selected, ListKind.Custom, true), typeof(MealPlanEntry));
            }
        }
    }

    protected async void OnEditMealClicked(object sender, RoutedEventArgs e)
    {
        var item = this.GetRightClickedMeal();
        if (item is null) {
            return;
        }

        await new MealEntryDialog(item.Clone()) { Owner = Window.GetWindow(this), }.ShowDialogAsync();
    }

    protected void OnDeleteClicked(object sender, RoutedEventArgs e)
    {
        var items = this.GetSelectedMeals();
        this.ConfirmDelete(items, null, null);
    }

    protected void OnCopyClicked(object sender, RoutedEventArgs e)
    {
        // This keeps the list returned now, so later selection changes do not alter what gets
        // pasted.
        this.CopiedEntries = this.GetSelectedMeals();
    }

    protected virtual void PasteClicked(object sender, RoutedEventArgs e)
    {
        // Either check failing ends the method with no entries created and the selection left
        // alone.
        var pasteToDate = this.GetDateForPaste();
        if (!pasteToDate.HasValue) {
            return;
        }

        if (this.CopiedEntries is null) {
            return;
        }

        foreach (var copy in this.CopiedEntries) {
            var addMeal = new MealPlanEntry();

            addMeal.Name = copy.Name;
            addMeal.Date = pasteToDate.Value;

            addMeal.RecipeUid = copy.RecipeUid;
            addMeal.TypeUid = copy.TypeUid;
            addMeal.OriginalType = copy.OriginalType;

            // NextId is called once per copied entry, after any earlier entry in the loop has been
            // saved for the same date.
            addMeal.OrderFlag = Stores.Sessions.NextId(pasteToDate.Value);

            Stores.Sessions.Save(addMeal);
            MessageBus.Instance.Publish(new ItemAssignment(addMeal, ListKind.Shopping, true), typeof(MealPlanEntry));
        }

        // Deselection happens only after every copy has been saved and announced.
        this.DeselectAll();
    }

    protected void OnSaveToRecipeClicked(object sender, RoutedEventArgs e)
    {
        var meal = this.GetRightClickedMeal();
        this.PushNotesToRecipe(meal);
    }

    protected void PushNotesToRecipe(MealPlanEntry? meal)
    {
        // Nothing happens if there is no meal, the meal has no recipe link, or the recipe lookup
        // returns null.
        if (meal is not null && meal.RecipeUid is not null) {
            var recipe = Stores.MealGroupService.GetRecipeByUid(meal.RecipeUid);
            if (recipe is not null) {
                // The meal's scale replaces the recipe's only when it is non-empty; otherwise the
                // recipe keeps its own.
                if (!String.IsNullOrEmpty(meal.Scale)) {
                    recipe.Scale = meal.Scale;
                }

                // The returned task is not awaited, and with no ParentHost nothing is applied.
                this.ParentHost?.ApplyRecipeAsync(recipe);
            }
        }
    }

    /// <summary>
    /// The delete command takes the same confirmation path as the menu item.
    /// </summary>
    protected void OnDeleteCommandExecuted(object sender, ExecutedRoutedEventArgs e)
    {
        this.OnDeleteClicked(sender, e);
    }

    public string Title
    {
        get => this.title;
        protected set => this.title = value;
    }

    public bool TitleIsToday
    {
        get => this.titleIsToday;
        protected set => this.titleIsToday = value;
    }

    /// <summary>
    /// Subclasses can set this to false to drop paste from a meal's menu; the empty-space menu does
    /// not check it.
    /// </summary>
    protected bool CanPaste = true;

    // Interface methods to be overridden.

    public abstract MealPlanEntry? GetRightClickedMeal();

    /// <summary>
    /// The selection returned here is what delete, copy and category assignment act on.
    /// </summary>
    public abstract List<MealPlanEntry> GetAllMeals();
    public abstract List<MealPlanEntry> GetSelectedMeals();
    public abstract void DeselectAll();
    /// <summary>
    /// A null result makes a paste do nothing.
    /// </summary>
    public abstract DateTime? GetDateForPaste();

    public abstract void ShowPrevious();
    public abstract void ShowNext();

    public abstract DateTime CurrentDate { get; }
    public abstract void ShowDate(DateTime date);
}
