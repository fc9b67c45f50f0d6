/*
 * Drives a WPF view that shows a meal plan either read-only or in an edit form, and lets the user
 * manage the plan's entries in a grouped list. MenuViewModel loads the plan's entries through a
 * store search, groups them by day title and wraps each one as a MealSlotItem row for the list
 * box. The view then hands that collection, the row model and the plan to a drag-drop handler.
 * Saving writes the plan to a store, publishes an ItemAssignment on the message bus and returns to
 * the viewer. A context menu, rebuilt each time it opens, changes the assigned item and day number
 * of the selected entries, saving and publishing each changed entry.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;

namespace Recipes
{
    /// <summary>
    /// Interaction logic for MenuEditorView.xaml
    /// </summary>
    public partial class MenuEditorView : ViewBase<MenuViewModel>, IPrintable
    {
        /// <summary>
        /// Receives the newly created plan as its argument, after the plan has been saved, the
        /// viewer shown and a refetch started.
        /// </summary>
        public event EventHandler<MealPlan>? MenuCreated;

        /// <summary>
        /// Created on the first ControlLoaded, before Fetch; ViewModelLoaded writes into it and
        /// relies on it already being set.
        /// </summary>
        private MealListDragDropHandler helper;
        /// <summary>
        /// A fresh menu is created and attached to the item list on each ControlLoaded; its items
        /// are rebuilt in menu_Opening every time it opens.
        /// </summary>
        private RadContextMenu contextMenu;

        public MenuEditorView()
        {
            InitializeComponent();

            // Automation ids come from resource lookups, so UI automation can find these controls
            // by id.
            AutomationExtensions.SetAutomationId(cancelButton, ResourceStrings.Lookup(93418));
            AutomationExtensions.SetAutomationId(notesTextBox, ResourceStrings.Lookup(93325));

            AutomationExtensions.SetAutomationId(menuOptionsButton, ResourceStrings.Lookup(93369));
            AutomationExtensions.SetAutomationId(addItemMenuItem, ResourceStrings.Lookup(93356));

            AutomationExtensions.SetAutomationId(statusPanel, ResourceStrings.Lookup(93008));
            AutomationExtensions.SetAutomationId(itemListBox, ResourceStrings.Lookup(97329));

            AutomationExtensions.SetAutomationId(nameTextBox, ResourceStrings.Lookup(97048));
            AutomationExtensions.SetAutomationId(NotesText, ResourceStrings.Lookup(96763));
        }

        /// <summary>
        /// Runs on each load of the control: builds the context menu, sets the empty-state text,
        /// then loads data and decides which panels show.
        /// </summary>
        protected override void ControlLoaded(object sender, RoutedEventArgs e)
        {
            base.ControlLoaded(sender, e);

            this.contextMenu = new RadContextMenu();
            this.contextMenu.Opened += menu_Opening;

            RadContextMenu.SetContextMenu(itemListBox, this.contextMenu);

            statusPanel.Title = Strings.CategoryEmptyText;
            statusPanel.Description = Strings.CategoryHintText;

            // The drag-drop handler is attached to the list before the entries are fetched, as
            // ViewModelLoaded hands it the loaded collection. It is created once and reused on
            // later loads, so its drop handlers are not registered on the list box again.
            helper ??= new MealListDragDropHandler(itemListBox);
            this.Fetch();
            // UpdateLayoutState reads only the plan and the edit grid's visibility, so with no
            // plan and the editor hidden it shows the status panel.
            UpdateLayoutState();
        }

        /// <summary>
        /// After every load, gives the drag-drop handler the new grouped collection, row collection
        /// and plan, so drops act on the current data and not on lists from an earlier plan.
        /// </summary>
        protected override void ViewModelLoaded()
        {
            base.ViewModelLoaded();
            helper.Collection = viewModel.Collection;
            helper.ListModel = viewModel.Items;
            helper.Plan = viewModel.Menu;
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            // Plans that are new at save time are published as Shopping and existing ones as
            // Custom, and MenuCreated below fires only for a new plan.
            ListKind event_type = ListKind.Custom;

            MealPlan? menu = viewModel.Menu;

            // A null plan means nothing is being edited, so saving creates a plan.
            if (menu == null)
            {
                menu = new MealPlan();
                // The new plan takes the next id from the reminders store as its OrderFlag before
                // its first save.
                menu.OrderFlag = Stores.Reminders.NextId();
                event_type = ListKind.Shopping;
            }

            menu.Name = nameTextBox.Text;
            menu.Notes = notesTextBox.Text;
            // A null spinner value counts as one day.
            menu.Days = (long)(valueUpDown.Value ?? 1);

            // The plan is stored before it is published and before the view refetches it.
            Stores.Reminders.Save(menu, true);
            MessageBus.Instance.Publish<ItemAssignment>(new ItemAssignment(menu, event_type, true), typeof(MealPlan));

            ShowViewer();
            Fetch();
            
            // MenuCreated is raised last, after the viewer is shown and Fetch has been called.
            if (event_type == ListKind.Shopping)
            {
                MenuCreated?.Invoke(this, menu);
            }
        }

        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            ShowViewer();
        }

        private void editButton_Click(object sender, RoutedEventArgs e)
        {
            ShowEditor();
        }

        #region Add entry menu clicks
        private void AddEmptyEntry(object sender, RoutedEventArgs e)
        {
            AddEntry(MealPlanEntry2.EntryKind.None);
        }

        private void AddRecipeEntry(object sender, RoutedEventArgs e)
        {
            AddEntry(MealPlanEntry2.EntryKind.Recipe);
        }

        private void AddNoteEntry(object sender, RoutedEventArgs e)
        {
            AddEntry(MealPlanEntry2.EntryKind.Note);
        }
        #endregion

        /// <summary>
        /// Opens the recipe of the double-clicked entry through GetDay; rows that are not a
        /// MealSlotItem, or that have no recipe, do nothing.
        /// </summary>
        private void MenuItemDoubleClicked(object sender, RoutedEventArgs e)
        {
            GetDay((RoutedEventArgsExtensions.GetDataContextOfType<RadListBoxItem>(e) as MealSlotItem)?.Meal);
        }

        /// <summary>
        /// Rebuilds the assign submenu on each opening. The first item is tagged true and acts on
        /// every entry. The second is tagged false, acts only on the selection, and is enabled only
        /// when at least one row is selected. Its header places the selection count between two
        /// looked-up strings.
        /// </summary>
        private void AssignMenu_Opened(object sender, RoutedEventArgs e)
        {
            string header = "";
            assignMenuItem.Items.Clear();
            ContextMenuExtensions.AddMenuItem(assignMenuItem, Strings.SyncText, ApplySelection, true, false, false, true);
            ContextMenuExtensions.AddSeparator(assignMenuItem);

            List<MealPlanEntry2> selectedDays = SelectedDays();
            header = Strings.SendCopyText + ResourceStrings.Lookup(166914) + selectedDays.Count + ResourceStrings.Lookup(166958);
            ContextMenuExtensions.AddMenuItem(assignMenuItem, header, ApplySelection, false, false, false, selectedDays.Count > 0);
        }

        private async void ApplySelection(object sender, RoutedEventArgs e)
        {
            // The Tag set in AssignMenu_Opened picks between every entry of the loaded collection
            // and only the selected rows; the picker dialog then runs modally over this window.
            List<MealPlanEntry2> days = (bool)((RadMenuItem)sender).Tag ? AllDays() : SelectedDays();

            var window = new IngredientPickerWindow { Tags = days, Owner = Window.GetWindow(this) };
            await window.ShowDialogAsync();
        }

        private void PrintMenuItem_Click(object sender, RoutedEventArgs e)
        {
            Print();
        }

        private void SendMenuItem_Click(object sender, RoutedEventArgs e)
        {
            string subject = viewModel.Menu.Name;
            // The mail body is rendered the same way as the printed HTML in Print.
            string body = RecipeExporter.RenderInstructionSteps(viewModel.Menu, viewModel.Collection.Groups, false);
            MailSender.Send(subject, body, null);
        }

        /// <summary>
        /// Clears the menu and rebuilds it from scratch. It stays empty when no rows are selected.
        /// The right-clicked row counts as a single selection only when it is the one selected row;
        /// right-clicking another row while one row is selected gives no single-selection items.
        /// </summary>
        private void menu_Opening(object sender, RoutedEventArgs e)
        {
            ContextMenuExtensions.ClearItems(contextMenu);

            MealPlanEntry2? day = SelectedDayUnderMouse();
            List<MealPlanEntry2> selectedDays = SelectedDays();

            bool singleSelection = selectedDays.Count == 1 && selectedDays[0] == day;

            if (selectedDays.Count == 0)
            {
                return;
            }

            if (singleSelection)
            {
                ContextMenuExtensions.AddMenuItem(contextMenu, Strings.TrendingText, ApplyToAllAsync, null, false, false, true);
            }

            ContextMenuExtensions.AddMenuItem(contextMenu, Strings.MarinadeText, OnDeleteSelectedClicked, null, false, false, true);
            ContextMenuExtensions.AddSeparator(contextMenu);

            RadMenuItem color_Menu_Item = ContextMenuExtensions.AddMenuItem(contextMenu, Strings.MedianText, null, null, false, false, true);

            // Adds one item per record from the devices store, tagged with that record and marked
            // when its Uid equals the clicked entry's TypeUid. The None item after the loop
            // carries a null tag and is marked when that entry has no TypeUid.
            foreach (ApiResponse color in Stores.Devices.FetchAll())
            {
                ContextMenuExtensions.AddMenuItem(color_Menu_Item, color.DisplayName, SetAssignedItem, color, true, day?.TypeUid == color.Uid, true);
            }

            ContextMenuExtensions.AddMenuItem(color_Menu_Item, Strings.None, SetAssignedItem, null, true, day != null && day.TypeUid == null, true);

            RadMenuItem days_menu = ContextMenuExtensions.AddMenuItem(contextMenu, Strings.StateText, null, null, false, false, true);
            // Offers day numbers from 1 to the plan's Days, or only 1 without a plan; Days = 3
            // gives items 1, 2 and 3. Each is tagged with its number as a long, so SetItemQuantity
            // can unbox it directly.
            var maxdays = viewModel.Menu?.Days ?? 1;
            var days = Enumerable.Range(1, (int)maxdays).Select(x => (long)x).ToList();

            foreach (long day_count in days)
            {
                ContextMenuExtensions.AddMenuItem(days_menu, day_count.ToString(), SetItemQuantity, day_count, true, day?.Day == day_count, true);
            }

            // Opening the recipe is offered only for a single selection whose entry links a
            // recipe.
            if (singleSelection && day.RecipeUid != null)
            {
                ContextMenuExtensions.AddSeparator(contextMenu);
                ContextMenuExtensions.AddMenuItem(contextMenu, Strings.StepDurationText, OnOpenSelectedClicked, null, false, false, true);
            }
        }

        /// <summary>
        /// Edits the right-clicked entry in a MealSlotDialog bound to the current plan and awaits
        /// the dialog; a click that did not land on an entry does nothing.
        /// </summary>
        protected async void ApplyToAllAsync(object sender, RoutedEventArgs e)
        {
            MealPlanEntry2? day = SelectedDayUnderMouse();

            if (day == null)
            {
                return;
            }

            var window = new MealSlotDialog(day) { Plan = viewModel.Menu, Owner = Window.GetWindow(this) };
            await window.ShowDialogAsync();
        }

        protected void OnDeleteSelectedClicked(object sender, RoutedEventArgs e)
        {
            // Every selected entry is passed to ConfirmDelete in a single call.
            List<MealPlanEntry2> days = SelectedDays();

            this.ConfirmDelete<MealPlanEntry2>(days, null, null);
        }

        protected void SetAssignedItem(object sender, RoutedEventArgs e)
        {
            // The null tag from the None item clears the assignment on each selected entry.
            ApiResponse color_input = (ApiResponse)((RadMenuItem)sender).Tag;

            List<MealPlanEntry2> days = SelectedDays();

            foreach (MealPlanEntry2 day in days)
            {
                // Only entries whose value actually changes are saved and published, so choosing
                // the current value writes nothing.
                if (day.TypeUid != color_input?.Uid)
                {
                    day.TypeUid = color_input?.Uid;
                    Stores.Images.Save(day, true);
                    MessageBus.Instance.Publish<ItemAssignment>(new ItemAssignment(day, ListKind.Custom, true), typeof(MealPlanEntry2));
                }
            }
        }

        protected void SetItemQuantity(object sender, RoutedEventArgs e)
        {
            // The tag is the boxed long set in menu_Opening, which is why the unboxing cast
            // matches it.
            long day_count = (long)((RadMenuItem)sender).Tag;

            List<MealPlanEntry2> days = SelectedDays();

            foreach (MealPlanEntry2 day in days)
            {
                // Follows the same pattern as SetAssignedItem: unchanged entries are skipped, and
                // each changed entry is saved and published as Custom one at a time.
                if (day.Day != day_count)
                {
                    day.Day = day_count;
                    Stores.Images.Save(day, true);
                    MessageBus.Instance.Publish<ItemAssignment>(new ItemAssignment(day, ListKind.Custom, true), typeof(MealPlanEntry2));
                }
            }
        }

        protected void OnOpenSelectedClicked(object sender, RoutedEventArgs e)
        {
            MealPlanEntry2? day = SelectedDayUnderMouse();

            GetDay(day);
        }

        /// <summary>
        /// Swaps in another plan, or none, then refetches and returns to viewer mode; calls made
        /// before the view model exists are ignored.
        /// </summary>
        public void SetMenu(object sender, MealPlan? menu)
        {
            if (viewModel == null)
            {
                return;
            }
            viewModel.Menu = menu;
            Fetch();
            ShowViewer();
        }

        /// <summary>
        /// Clears the plan and opens the editor, so the next save creates a new plan and raises
        /// MenuCreated.
        /// </summary>
        public void ClearMenu()
        {
            viewModel.Menu = null;
            ShowEditor();
        }

        /// <summary>
        /// Both Print and any IPrintable caller need a plan and a finished load.
        /// </summary>
        public bool CanPrint => viewModel.Menu != null && viewModel.IsLoaded;

        public void Print()
        {
            if (!CanPrint) return;
            string html = RecipeExporter.RenderInstructionSteps(viewModel.Menu, viewModel.Collection.Groups, false);
            PrintService.Instance.ShowHtmlAsync(html);
        }

        /// <summary>
        /// Opens the slot dialog for a new entry of the given kind in the current plan; without a
        /// plan the click does nothing.
        /// </summary>
        private async void AddEntry(MealPlanEntry2.EntryKind kind)
        {
            if (viewModel.Menu == null)
            {
                return;
            }

            var window = new MealSlotDialog(kind) { Plan = viewModel.Menu, Owner = Window.GetWindow(this) };
            await window.ShowDialogAsync();
        }

        private void ShowEditor()
        {
            UIElementExtensions.SetVisible(viewScroller, false);
            UIElementExtensions.SetVisible(editGrid, true);
            UpdateLayoutState();
            nameTextBox.Focus();
        }

        private void ShowViewer()
        {
            UIElementExtensions.SetVisible(viewScroller, true);
            UIElementExtensions.SetVisible(editGrid, false);
            UpdateLayoutState();
        }

        /// <summary>
        /// The status panel replaces the content only when there is no plan and the editor is
        /// hidden, as after SetMenu with null. After ClearMenu the editor is visible, so the
        /// content stays shown even without a plan. Both option buttons depend only on whether a
        /// plan is set.
        /// </summary>
        private void UpdateLayoutState()
        {
            bool show = viewModel.Menu == null && editGrid.Visibility != Visibility.Visible;

            UIElementExtensions.SetVisible(contentGrid, !show);
            UIElementExtensions.SetVisible(statusPanel, show);

            menuOptionsButton.IsEnabled = viewModel.Menu != null;
            menuActionsButton.IsEnabled = viewModel.Menu != null;
        }

        private List<MealPlanEntry2> AllDays()
        {
            // Flattens every day group into one list of entries, in the collection's order.
            return viewModel.Collection.Flatten().Cast<MealPlanEntry2>().ToList();
        }

        private List<MealPlanEntry2> SelectedDays()
        {
            // Selected rows that are not a MealSlotItem are skipped.
            return itemListBox.SelectedItems.OfType<MealSlotItem>().Select(x => x.Meal).ToList();
        }

        private MealPlanEntry2? SelectedDayUnderMouse()
        {
            // Resolves the row that was right-clicked to open contextMenu; this row can differ
            // from the selection.
            return (ContextMenuExtensions.GetClickedDataContext<RadListBoxItem>(contextMenu) as MealSlotItem)?.Meal;
        }

        /// <summary>
        /// Loads the entry's recipe and passes it to the host. A non-empty Scale on the entry
        /// overrides the recipe's scale first. A missing entry, recipe link, recipe or host leaves
        /// nothing to do.
        /// </summary>
        private void GetDay(MealPlanEntry2? day)
        {
            if (day != null && day.RecipeUid != null)
            {
                Recipe4? recipe = Stores.MealGroupService.GetRecipeByUid(day.RecipeUid);

                if (recipe != null)
                {
                    if (!string.IsNullOrEmpty(day.Scale))
                    {
                        recipe.Scale = day.Scale;
                    }
                    ParentHost?.ApplyRecipeAsync(recipe);
                }
            }
        }
    }

    /// <summary>
    /// Loads the entries of the current Menu and exposes them twice: Collection groups them by each
    /// entry's DayTitle, and Items wraps each entry in a MealSlotItem row.
    /// </summary>
    public class MenuViewModel : CollectionScreen<MealPlanEntry2>
    {
        private MealPlan _menu;
        /// <summary>
        /// Setting Menu raises a change notification but does not reload; SetMenu calls Fetch
        /// itself afterward.
        /// </summary>
        public MealPlan Menu { get => _menu; set => SetField(ref _menu, value, ResourceStrings.Lookup(81974)); }
        /// <summary>
        /// The same filter instance is reused on every load, with its Store pointed at the current
        /// plan.
        /// </summary>
        public StoreFilter QueryOptions { get => _populate_filter; set => _populate_filter = value; }

        private GroupedCollection _items;
        public GroupedCollection Items { get => _items; set => SetField(ref _items, value, ResourceStrings.Lookup(81971)); }

        private StoreFilter _populate_filter = new StoreFilter();

        protected override void PerformLoad()
        {
            // With no plan, the previous Collection and Items are left as they were.
            if (Menu == null) { return; }
            QueryOptions.Store = Menu;
            var days = Stores.Images.Search(QueryOptions);
            var c = new ServingSectionedList(QueryOptions);
            c.Servings = Menu;
            c.GroupKeySelector = x => ((MealPlanEntry2)x).DayTitle;
            // The plan and the day-title grouping key are set on the list before the search
            // results are fed into it.
            c.ProcessResults(days);
            Collection = c;
            Items = new RunAwareRowCollection(c, x => new MealSlotItem((MealPlanEntry2)x));
        }
    }
}
