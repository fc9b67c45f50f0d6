/*
 * Dialog that edits one ingredient group entry and saves the changes through GroceryService. The
 * constructor keeps the entry; the load handler copies its name, instruction and quantity into the
 * text boxes and fills two combos from the stores, preselecting the entry's current aisle and
 * category. Save reads the boxes and the chosen combo items, persists them, starts a background
 * aisle assignment and closes with a true result, while cancel closes with false. The lists
 * fetched at load stay in fields so save can turn each combo's selected index back into an object.
 */
using Telerik.Windows.Controls;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Recipes
{
    public partial class IngredientEditDialog : DialogWindow
    {
        #region Constructor

        public IngredientEditDialog(IngredientGroup2<RecipeItem> item)
        {
            InitializeComponent();
            AutomationExtensions.SetAutomationId(CancelButton, ResourceStrings.Lookup(88040));
            AutomationExtensions.SetAutomationId(NameText, ResourceStrings.Lookup(92732));
            AutomationExtensions.SetAutomationId(InstructionText, ResourceStrings.Lookup(92891));
            AutomationExtensions.SetAutomationId(AisleCombo, ResourceStrings.Lookup(92917));
            AutomationExtensions.SetAutomationId(QuantityText, ResourceStrings.Lookup(92898));
            Configure(Strings.FeaturedText, 400, 0);
            entry = item;
        }

        #endregion

        #region Event Handlers

        protected override void WindowLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            base.WindowLoaded(sender, e);

            NameText.Text = entry.IngredientName;
            InstructionText.Text = entry.Instruction;
            QuantityText.Text = entry.Quantity;

            aisles = Stores.Identities.FetchAll().ToList();
            RecipeCombo.ItemsSource = aisles;
            // Example: if FirstAisleUid matches none of three fetched aisles, FindIndex returns -1
            // and ResolveIndex selects index 0, the first aisle.
            RecipeCombo.SelectedIndex = ResolveIndex(aisles.FindIndex(aisle => aisle.Uid == entry.FirstAisleUid), aisles.Count);

            lists = Stores.Categories.FetchCategories().ToList();
            AisleCombo.ItemsSource = lists;
            AisleCombo.SelectedIndex = ResolveIndex(lists.FindIndex(list => list.Uid == entry.FirstAltCategory), lists.Count);
        }

        // If the item was found, its index is already correct.
        // If not found but the list still has items, default to the first one so we never lose the selection.
        private static int ResolveIndex(int index, int count)
        {
            if (index >= 0)
            {
                return index;
            }

            // An empty list gives -1 and leaves the combo unselected, which makes save return
            // early.
            if (count <= 0)
            {
                return -1;
            }

            return 0;
        }

        #endregion

        #region Events

        private void OnSaveClicked(object sender, System.Windows.RoutedEventArgs e)
        {
            // Guards the list indexing below; if either combo has no selection, save does nothing
            // and the dialog stays open.
            if (RecipeCombo.SelectedIndex < 0 || AisleCombo.SelectedIndex < 0)
            {
                return;
            }

            string itemName = NameText.Text;
            string instruction = InstructionText.Text;
            string quantity = QuantityText.Text;
            Aisle selectedAisle = aisles[RecipeCombo.SelectedIndex];
            ItemList selectedList = lists[AisleCombo.SelectedIndex];
            GroceryService.Instance.SaveIngredients(entry, itemName, instruction, quantity, selectedAisle, selectedList);

            // The task is discarded and not awaited, so the dialog closes at once and anything the
            // task throws is not seen here; it uses the captured name and aisle, not the controls.
            _ = System.Threading.Tasks.Task.Run(() => GroceryService.Instance.AssignIngredientAisle(itemName, selectedAisle));

            DialogResult = true;
            Close();
        }

        private void OnCancelClicked(object sender, System.Windows.RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        #endregion

        #region Properties

        private IngredientGroup2<RecipeItem> entry;
        private List<Aisle> aisles;
        private List<ItemList> lists;

        #endregion
    }
}
