/*
 * Opens the ingredient edit dialog from the context menu, the Enter key, a list box double-click
 * and grid row activation, and handles inline grid row editing. For an inline edit,
 * HandleGridViewBeginningEdit snapshots the row's text fields, first aisle and category into
 * _groceryBackup. HandleGridViewRowEditEnded compares the row against that snapshot, saves through
 * the grocery service when a text field changed, then clears the snapshot. A pending cell edit is
 * committed before the menu's edit dialog opens and when the mouse is pressed outside a row.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;

namespace Recipes
{
    public partial class GroceryListPage
    {
        /// <summary>
        /// Holds the values captured when a row edit starts and is null outside an edit. It is
        /// passed whole to SaveIngredients.
        /// </summary>
        private Dictionary<string, string> _groceryBackup;

        private async void EditSelected_Click(object sender, RoutedEventArgs e)
        {
            var item = GetOpenedGroceryItem();
            if (item == null)
                return;

            // Commits first, so the dialog sees the value being typed rather than the value from
            // before the edit.
            if (groceryGridView.CurrentCell != null && groceryGridView.CurrentCell.IsInEditMode)
                groceryGridView.CurrentCell.CommitEdit();

            await new IngredientEditDialog(item) { Owner = System.Windows.Window.GetWindow(this) }.ShowDialogAsync();
        }

        private async void HandleDataGridPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Reads only the list box selection. Only Enter on a row that has an entry is marked
            // handled; every other key passes through.
            if (e.Key == Key.Enter && groceryListBox.SelectedItem is IngredientRow item && item.Entry != null)
            {
                e.Handled = true;
                await new IngredientEditDialog(item.Entry) { Owner = System.Windows.Window.GetWindow(this) }.ShowDialogAsync();
            }
        }

        private async void HandleListBoxMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var groceryItem = (RoutedEventArgsExtensions.GetDataContextOfType<RadListBoxItem>(e) as IngredientRow)?.Entry;
            if (groceryItem == null)
                return;

            await new IngredientEditDialog(groceryItem) { Owner = System.Windows.Window.GetWindow(this) }.ShowDialogAsync();
        }

        private void HandleGridViewRowEditEnded(object sender, GridViewRowEditEndedEventArgs e)
        {
            // Cancelled edits, and edits that end while the collection is updating its sections,
            // return here before the backup is cleared.
            if (e.EditAction == GridViewEditAction.Cancel || viewModel.Collection.IsUpdatingSections)
                return;

            var gly = (e.EditedItem as IngredientRow).Entry;
            // Saves only when quantity, instruction or name differs from the snapshot; if none of
            // them changed, nothing is saved.
            if (_groceryBackup[ResourceStrings.Lookup(91263)] != gly.Quantity ||
                _groceryBackup[ResourceStrings.Lookup(91148)] != gly.Instruction ||
                _groceryBackup[ResourceStrings.Lookup(91136)] != gly.IngredientName)
            {
                // Falls back to the default aisle when the stored aisle can't be found, and to the
                // current list when the stored category name has no match.
                var aisle = GroceryService.Instance.FindAisle(_groceryBackup[ResourceStrings.Lookup(91191)]) ?? GroceryService.Instance.GetOrCreateDefaultAisle();
                var meal = Stores.Categories.FindByName(_groceryBackup[ResourceStrings.Lookup(91328)]) ?? viewModel.ListContext.Unit;
                // Every member of the group is saved with the same new values.
                GroceryService.Instance.SaveIngredients(gly.Members.ToList(), gly.IngredientName, gly.Instruction, gly.Quantity, aisle, meal, _groceryBackup);
            }

            _groceryBackup = null;
        }

        private void HandleGridViewBeginningEdit(object sender, GridViewBeginningEditRoutedEventArgs e)
        {
            var gly = (e.Row.DataContext as IngredientRow).Entry;
            // Taken before the user types; HandleGridViewRowEditEnded reads these values back by
            // key.
            _groceryBackup = new Dictionary<string, string> {
                {ResourceStrings.Lookup(94645), gly.Quantity },
                {ResourceStrings.Lookup(94317), gly.Instruction },
                {ResourceStrings.Lookup(94407), gly.IngredientName },
                {ResourceStrings.Lookup(94454), gly.FirstAisleUid },
                {ResourceStrings.Lookup(94444), gly.FirstAltCategory }
            };
        }

        private async void HandleGridViewRowActivated(object sender, RowEventArgs e)
        {
            if (e.Row.DataContext is not IngredientRow gly)
                return;
            
            groceryGridView.SelectedItems.Clear();
            if (groceryGridView.CurrentCell != null)
                groceryGridView.CurrentCell.IsCurrent = false;

            await new IngredientEditDialog(gly.Entry) { Owner = System.Windows.Window.GetWindow(this) }.ShowDialogAsync();
        }

        private void HandleGridViewPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // A press that lands anywhere not inside a row item commits an open cell edit, instead
            // of leaving the cell in edit mode.
            if (RoutedEventArgsExtensions.GetDataContextOfType<GridViewRowItem>(e) == null && groceryGridView.CurrentCell != null && groceryGridView.CurrentCell.IsInEditMode)
                groceryGridView.CurrentCell.CommitEdit();
        }
    }
}
