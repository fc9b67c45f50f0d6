/*
 * Holds the column sort map that the constructor fills, and runs pantry transfers.
 * ListStateView_Click shows the aisle dialog, in edit mode when copy is set. On confirmation it
 * hands either the selected groups or the whole current list to the pantry service on a worker
 * thread. The chosen location and quantity option are then stored as settings.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using Telerik.Windows.Data;

namespace Recipes
{
    public partial class GroceryListPage
    {
        /// <summary>
        /// Keyed by column unique name; filled in the constructor and read by
        /// GroceryGridView_Sorting.
        /// </summary>
        private readonly Dictionary<string, SortDescriptorBase> SortDescriptorsByUniqueName;
        
        private async void ListStateView_Click(bool selectedOnly, bool purchasedOnly, bool copy)
        {
            var dialog = new RecipeAisleDialog();
            dialog.IsEditMode = copy;
            dialog.Owner = Window.GetWindow(this);
            var result = await dialog.ShowDialogAsync();
            // A null or false dialog result returns with no transfer and no settings change.
            if (!result.GetValueOrDefault())
                return;

            var aisle = dialog.SelectedAisle;
            var includeQuantity = dialog.IncludeQuantity;
            if (selectedOnly)
            {
                // The selection is read on the UI thread before Task.Run, so the worker never
                // touches the controls. purchasedOnly plays no part in this branch.
                var groceries = GetSelectedGroceries();
                await Task.Run(() => PantryService.Instance.AddPurchasedItems(groceries, aisle, copy, includeQuantity));
            }
            else
            {
                await Task.Run(() => PantryService.Instance.AddPurchasedItems(viewModel.ListContext.Unit, aisle, purchasedOnly, copy, includeQuantity));
            }

            AppSettings2.LastUsedPantryLocation2 = aisle.Uid;
            AppSettings2.TransferPantryQuantity2 = dialog.IncludeQuantity;
        }
    }
}
