/*
 * Builds the shared grocery context menu each time it opens, then applies the chosen command to
 * the selected rows of whichever view is shown. Opening clears the menu and fills it again from
 * the clicked row and the current selection, so the entries follow the latest aisles, lists and
 * flag state. The move, list and copy handlers read their target from the Tag of the clicked menu
 * item, which the opening handler set. Each handler walks every member of every selected group,
 * saves it through the recipe entry store and publishes an ItemAssignment.
 */
using System.Linq;
using System.Windows;
using Telerik.Windows.Controls;

namespace Recipes
{
    public partial class GroceryListPage
    {
        /// <summary>
        /// Created in ControlLoaded and attached to both the grid and the list box, so one menu
        /// instance serves both view modes. GetOpenedGroceryItem reads the clicked row from it.
        /// </summary>
        private RadContextMenu _uiSelectedGroceryItemsContextMenu;

        /// <summary>
        /// Rebuilds the whole menu on every open. The edit entry needs a clicked row, and every
        /// other entry needs at least one selected group. Check marks on the aisle, list and flag
        /// entries come from the clicked row only, not from the whole selection.
        /// </summary>
        private void Handle_GroceryItemsContextMenuOpened(object sender, RoutedEventArgs e)
        {
            // Runs before the selection is read, so whatever SelectClickedRow changes is reflected
            // in the entries built below.
            GridViewExtensions.SelectClickedRow(groceryGridView);
            // Items are added on every open, so without this clear the entries would pile up.
            ContextMenuExtensions.ClearItems(_uiSelectedGroceryItemsContextMenu);

            var opened = GetOpenedGroceryItem();
            var selected = GetSelectedGroceries();

            if (opened != null)
                ContextMenuExtensions.AddMenuItem(_uiSelectedGroceryItemsContextMenu, Strings.TrendingText, EditSelected_Click, null, false, false, true);

            if (selected.Count > 0)
            {
                ContextMenuExtensions.AddMenuItem(_uiSelectedGroceryItemsContextMenu, Strings.MarinadeText, ConfirmDelete_Click, null, false, false, true);
                ContextMenuExtensions.AddSeparator(_uiSelectedGroceryItemsContextMenu);

                // A parent entry with no click handler. Each aisle becomes a checkable child whose
                // Tag is the aisle, and it is checked when it matches the clicked row's first
                // aisle.
                var moveMenuItem = ContextMenuExtensions.AddMenuItem(_uiSelectedGroceryItemsContextMenu, Strings.ImageCountText, null, null, false, false, true);
                foreach (var aisle in Stores.Identities.FetchAll())
                    ContextMenuExtensions.AddMenuItem(moveMenuItem, aisle.DisplayName, Aisle_Click, aisle, true, opened?.FirstAisleUid == aisle.Uid, true);

                var listMenuItem = ContextMenuExtensions.AddMenuItem(_uiSelectedGroceryItemsContextMenu, Strings.RecipeDateText, null, null, false, false, true);
                // Materialized once because it is enumerated twice: once for the move submenu and
                // once for the copy-target filter below.
                var meals = Stores.Categories.FetchCategories().ToList();
                foreach (var meal in meals)
                    ContextMenuExtensions.AddMenuItem(listMenuItem, meal.DisplayName, Meal_Click, meal, true, meal.Uid == opened?.FirstAltCategory, true);

                ContextMenuExtensions.AddSeparator(_uiSelectedGroceryItemsContextMenu);

                // The list being shown is left out as a copy target. If no other list exists, the
                // copy submenu is omitted entirely.
                var otherLists = meals.Where(x => x.Uid != viewModel.ListContext.Unit.Uid).ToList();
                if (otherLists.Count > 0)
                {
                    var copyMenuItem = ContextMenuExtensions.AddMenuItem(_uiSelectedGroceryItemsContextMenu, Strings.MinimumStockText, null, null, false, false, true);
                    foreach (var list in otherLists)
                        ContextMenuExtensions.AddMenuItem(copyMenuItem, list.DisplayName, CopyToList_Click, list, false, false, true);
                }

                ContextMenuExtensions.AddSeparator(_uiSelectedGroceryItemsContextMenu);
                // The checked state comes from the clicked row and defaults to unchecked when no
                // row was clicked. ToggleBoolProperty inverts that state across the selection.
                ContextMenuExtensions.AddMenuItem(_uiSelectedGroceryItemsContextMenu, Strings.FridgeText, ToggleBoolProperty, null, false, opened?.IsFlagged ?? false, true);
            }
        }

        /// <summary>
        /// Moves every member of the selected groups to the aisle in the menu item's Tag. Members
        /// already in that aisle are skipped, so they are not saved or announced again.
        /// </summary>
        private void Aisle_Click(object sender, RoutedEventArgs e)
        {
            var selectedAisle = (Aisle)((RadMenuItem)sender).Tag;
            foreach (var group in GetSelectedGroceries())
            {
                // Iterates a snapshot of the members, so the loop is unaffected if Members changes
                // during the saves and publishes below.
                foreach (var grocery in group.Members.ToList())
                {
                    if (grocery.AisleUid == selectedAisle.Uid)
                        continue;

                    grocery.AisleUid = selectedAisle.Uid;
                    grocery.AisleName = selectedAisle.Name;
                    Stores.RecipeEntries.Save(grocery, true);
                    MessageBus.Instance.Publish<ItemAssignment>(new ItemAssignment(grocery, ListKind.Custom, true), typeof(RecipeItem));
                    // Runs once per moved member, so an ingredient shared by several members of a
                    // group is assigned once for each of them.
                    GroceryService.Instance.AssignIngredientAisle(grocery.Ingredient, selectedAisle);
                }
            }
        }

        /// <summary>
        /// Follows the same pattern as Aisle_Click but reassigns the list id. No grocery-service
        /// call follows, so only the item records change.
        /// </summary>
        private void Meal_Click(object sender, RoutedEventArgs e)
        {
            var selectedMeal = (ItemList)((RadMenuItem)sender).Tag;
            foreach (var group in GetSelectedGroceries())
            {
                foreach (var grocery in group.Members.ToList())
                {
                    if (grocery.ListUid == selectedMeal.Uid)
                        continue;

                    grocery.ListUid = selectedMeal.Uid;
                    Stores.RecipeEntries.Save(grocery, true);
                    MessageBus.Instance.Publish<ItemAssignment>(new ItemAssignment(grocery, ListKind.Custom, true), typeof(RecipeItem));
                }
            }
        }

        /// <summary>
        /// Copies each member into a new RecipeItem on the target list. Nothing is skipped, so
        /// copying the same selection twice creates two copies of each member. Save is called
        /// without the second argument that the move handlers pass.
        /// </summary>
        private void CopyToList_Click(object sender, RoutedEventArgs e)
        {
            var targetList = (ItemList)((RadMenuItem)sender).Tag;
            foreach (var group in GetSelectedGroceries())
            {
                foreach (var grocery in group.Members)
                {
                    // Only the properties assigned below are carried over; every other RecipeItem
                    // property keeps its default on the copy. The copy is published with
                    // ListKind.Shopping rather than Custom.
                    var copy = new RecipeItem();
                    copy.Name = grocery.Name;
                    copy.Quantity = grocery.Quantity;
                    copy.Ingredient = grocery.Ingredient;
                    copy.Instruction = grocery.Instruction;
                    copy.AisleUid = grocery.AisleUid;
                    copy.AisleName = grocery.AisleName;
                    copy.Separate = grocery.Separate;
                    copy.RecipeName = grocery.RecipeName;
                    copy.ListUid = targetList.Uid;
                    copy.OrderFlag = grocery.OrderFlag;
                    Stores.RecipeEntries.Save(copy);
                    MessageBus.Instance.Publish<ItemAssignment>(new ItemAssignment(copy, ListKind.Shopping, true), typeof(RecipeItem));
                }
            }
        }
    }
}
