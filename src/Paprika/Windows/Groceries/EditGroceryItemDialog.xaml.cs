/*
 * Lets the user edit one grocery entry's ingredient name, instruction, quantity, aisle and grocery
 * list. The constructor stores the entry. On load, the text boxes are filled from the entry, and
 * both combo boxes are filled from the stores and preselected by matching Uid. Accept saves the
 * edits synchronously through GroceryService, then records the ingredient's aisle on a background
 * task.
 */
using Recipes;
using Paprika.Windows.Base;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Telerik.Windows.Controls;

namespace Paprika.Windows.Groceries
{
    /// <summary>
    /// Interaction logic for EditGroceryItemDialog.xaml
    /// </summary>
    public partial class EditGroceryItemDialog : BaseWindow
    {
        private IngredientGroup2<RecipeItem> Item;
        private List<Aisle> Aisles;
        private List<ItemList> GroceryLists;

        /// <summary>
        /// The item must not be null, because WindowLoaded reads its fields without a check.
        /// </summary>
        public EditGroceryItemDialog(IngredientGroup2<RecipeItem> item)
        {
            InitializeComponent();
            this.Item = item;
        }

        protected override void WindowLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            base.WindowLoaded(sender, e);
            this.IngredientText.Text = this.Item.IngredientName;
            this.InstructionText.Text = this.Item.Instruction;
            this.QuantityText.Text = this.Item.Quantity;

            // The aisles are kept in a List so that the combo box's SelectedIndex maps straight
            // back to an entry in AcceptClick. FindIndex yields -1 when no aisle matches the
            // item's first aisle, leaving nothing selected.
            this.Aisles = Stores.Identities.FetchAll().ToList();
            this.AisleComboBox.ItemsSource = this.Aisles;
            this.AisleComboBox.SelectedIndex = this.Aisles.FindIndex(aisle => aisle.Uid == this.Item.FirstAisleUid);

            // The grocery lists use the same index mapping, matched against the item's
            // FirstAltCategory instead of an aisle Uid.
            this.GroceryLists = Stores.Categories.FetchCategories().ToList();
            this.ListComboBox.ItemsSource = this.GroceryLists;
            this.ListComboBox.SelectedIndex = this.GroceryLists.FindIndex(list => list.Uid == this.Item.FirstAltCategory);
        }

        private void AcceptClick(object sender, System.Windows.RoutedEventArgs e)
        {
            var ingredient = this.IngredientText.Text;
            var instructions = this.InstructionText.Text;
            var quantity = this.QuantityText.Text;
            // Both combo boxes need a selection; with either at -1 Save does nothing and the
            // dialog stays open.
            if (this.AisleComboBox.SelectedIndex < 0 || this.ListComboBox.SelectedIndex < 0)
            {
                return;
            }

            var aisle = this.Aisles[this.AisleComboBox.SelectedIndex];
            var list = this.GroceryLists[this.ListComboBox.SelectedIndex];
            GroceryService.Instance.SaveIngredients(this.Item, ingredient, instructions, quantity, aisle, list);
            // This task is not awaited, so the dialog closes before the aisle assignment finishes.
            // It uses the ingredient text read above.
            Task.Run(() => GroceryService.Instance.AssignIngredientAisle(ingredient, aisle));

            this.DialogResult = true;
        }

        private void CancelClick(object sender, System.Windows.RoutedEventArgs e)
        {
            this.DialogResult = false;
        }
    }
}
