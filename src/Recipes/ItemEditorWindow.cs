/*
 * Dialog that edits a meal plan's name and notes and saves the result as a new plan. The
 * constructor stores the selected plan, and WindowLoaded then fills the text boxes from it. Saving
 * builds EditedItem from the boxes and the original's days. A background task copies each of the
 * original's entries into entries pointing at EditedItem.Uid, then saves EditedItem and publishes
 * an ItemAssignment for it. A failure is logged and shown, and the window stays open.
 */
using System.Threading.Tasks;
using System.Windows;

namespace Recipes
{
    public partial class ItemEditorWindow : DialogWindow
    {
        #region - Declarations

        private MealPlan item;

        private MealPlan editedItem;

        #endregion

        #region - Parameters

        public MealPlan Item
        {
            get => item;
            set => item = value;
        }

        public MealPlan EditedItem
        {
            get => editedItem;
            set => editedItem = value;
        }

        #endregion

        /// <summary>Initializes a new instance.</summary>
        public ItemEditorWindow(MealPlan selectedItem)
        {
            InitializeComponent();

            AutomationExtensions.SetAutomationId(CancelButton, ResourceStrings.Lookup(88164));
            AutomationExtensions.SetAutomationId(NameBox, ResourceStrings.Lookup(88080));
            AutomationExtensions.SetAutomationId(NotesText, ResourceStrings.Lookup(88070));
            AutomationExtensions.SetAutomationId(SaveButton, ResourceStrings.Lookup(88125));
            Configure(Strings.StepTitleText, 300, 0);

            // Must be non-null, because WindowLoaded reads Item.Name and Item.Notes.
            Item = selectedItem;
        }

        /// <summary>Init values.</summary>
        protected override void WindowLoaded(object sender, RoutedEventArgs e)
        {
            base.WindowLoaded(sender, e);
            // The box starts with the name formatted through Strings.ProcessingText, not the bare
            // name.
            NameBox.Text = string.Format(Strings.ProcessingText, Item.Name);
            NotesText.Text = Item.Notes;
        }

        /// <summary>Saves changes.</summary>
        private async void SaveFavoriteChanges(object sender, RoutedEventArgs e)
        {
            try
            {
                var itemName = NameBox.Text;
                var itemNotes = NotesText.Text;
                // The new plan keeps the original's Days, but OrderFlag comes from
                // Stores.Reminders.NextId() rather than from the original.
                EditedItem = new MealPlan
                {
                    Name = itemName,
                    Notes = itemNotes,
                    Days = Item.Days,
                    OrderFlag = Stores.Reminders.NextId()
                };

                // Runs the store writes off the UI thread. Awaiting them means the dialog closes
                // only after they finish, and any exception from them reaches the catch below.
                await Task.Run(TransferSiteDataBalk);

                DialogResult = true;
                Close();
            }
            catch (System.Exception exception)
            {
                // On failure nothing sets DialogResult or closes the window, so the user can retry
                // or cancel.
                TraceLog.LogError(ResourceStrings.Lookup(88299), exception);
                MessageBox.Show(Strings.WelcomeTitleText, Strings.TermsText, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>Cancels and closes the window.</summary>
        private void CloseWindowWitoutSave(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void TransferSiteDataBalk()
        {
            // Looks up the entries stored under the original plan's Uid.
            var copiedEntries = Stores.Images.FindByPath(Item.Uid);
            foreach (MealPlanEntry2 copiedEntry in copiedEntries)
            {
                // Each copy keeps every shown field of its source except MenuUid, which moves it
                // to the edited plan.
                var entryToSave = new MealPlanEntry2
                {
                    Name = copiedEntry.Name,
                    RecipeUid = copiedEntry.RecipeUid,
                    TypeUid = copiedEntry.TypeUid,
                    Day = copiedEntry.Day,
                    OrderFlag = copiedEntry.OrderFlag,
                    IsIngredient = copiedEntry.IsIngredient,
                    Scale = copiedEntry.Scale,
                    MenuUid = EditedItem.Uid
                };

                Stores.Images.Save(entryToSave, true);
            }

            // Entries are saved first and the plan itself last.
            Stores.Reminders.Save(EditedItem, true);

            MessageBus.Instance.Publish<ItemAssignment>(new ItemAssignment(EditedItem, ListKind.Shopping, true), typeof(MealPlan));
        }
    }
}
