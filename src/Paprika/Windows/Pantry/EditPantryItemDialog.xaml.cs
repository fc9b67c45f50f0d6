/*
 * Edits one pantry item in a dialog. The constructor keeps the item, and window load copies its
 * fields into the controls and loads the aisle list. Save writes the controls back onto that same
 * item object, stores it, publishes an update message and assigns the ingredient's aisle on a
 * background task. Cancel closes with a false result and leaves the item as it was.
 */
using System;
using System.Linq;
using System.Windows;
using Paprika.Windows.Base;
using Recipes;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Paprika.Windows.Pantry
{
    public partial class EditPantryItemDialog : BaseWindow
    {
        private PantryItem Item;
        /// <summary>
        /// Kept in the combo box's order, so the selected index maps straight back to an Aisle on
        /// save.
        /// </summary>
        private List<Aisle> Aisles;

        public EditPantryItemDialog(PantryItem item)
        {
            InitializeComponent();
            Item = item;
        }

        protected override void WindowLoaded(object sender, RoutedEventArgs e)
        {
            base.WindowLoaded(sender, e);
            IngredientText.Text = Item.Ingredient;
            QuantityText.Text = Item.Quantity;
            InStockCheckBox.IsChecked = Item.InStock;
            BoughtPicker.SelectedDate = Item.PurchaseDate;
            ExpiresPicker.SelectedDate = Item.ExpirationDate;
            Aisles = Stores.Identities.FetchAll().ToList();
            AisleComboBox.ItemsSource = Aisles;
            // FindIndex gives -1 when no aisle's Uid matches the item's AisleUid, which leaves the
            // combo box with no selection.
            AisleComboBox.SelectedIndex = Aisles.FindIndex(FindSelectedAisle);
        }

        private void HandleSaveClick(Object sender, RoutedEventArgs e)
        {
            // With no aisle selected the index is -1; Save does nothing and the dialog stays open
            // until an aisle is chosen.
            if (AisleComboBox.SelectedIndex < 0)
            {
                return;
            }
            var aisle = Aisles[AisleComboBox.SelectedIndex];
            Item.Quantity = QuantityText.Text;
            Item.Ingredient = IngredientText.Text;
            Item.InStock = InStockCheckBox.IsChecked == true;
            Item.ExpirationDate = ExpiresPicker.SelectedDate;
            // Derived from the picker, so clearing the expiration date also clears the flag.
            Item.HasExpiration = ExpiresPicker.SelectedDate.HasValue;
            Item.PurchaseDate = BoughtPicker.SelectedDate;
            Item.AisleUid = aisle.Uid;
            Item.AisleName = aisle.Name;
            Stores.ItemLists.Save(Item, true);
            MessageBus.Instance.Publish(new ItemAssignment(Item, ListKind.Updated, true), typeof(PantryItem));
            // This call is not awaited, so the dialog closes without waiting for the aisle
            // assignment to finish.
            Task.Run(() => GroceryService.Instance.AssignIngredientAisle(Item.Ingredient, aisle));
            DialogResult = true;
        }

        private void HandleCancelClick(Object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private Boolean FindSelectedAisle(Aisle item)
        {
            return item.Uid == Item.AisleUid;
        }
    }
}
