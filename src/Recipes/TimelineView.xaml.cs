/*
 * A week calendar page that shows meals in a DayGridView and supports drag and drop onto day
 * cells. Loading attaches the context menu, the double-click event and four drag-drop handlers to
 * the grid's selectionGrid; unloading removes each of them together with the week-start-day
 * subscription. Dragging packs the selected meals into a payload under MealPlanEntry.Separator.
 * Dropping on a cell either creates new meals from recipes stored under Recipe4.LegacyKey or saves
 * copies of dragged meals on the cell's date. Selection is read from each meal item's IsSelected
 * flag, and pasting targets the last pressed day cell.
 */
using Telerik.Windows.Controls;

namespace Recipes {
    /// <summary>
    /// Kalenderansicht "Woche": Mahlzeiten in Wochenansicht
    /// </summary>
    public partial class TimelineView : MealListPage<WeekPlanViewModel> {
        private MealCalendarPage calendarPage;

        public TimelineView(MealCalendarPage calendarPage) {
            InitializeComponent();
            AutomationExtensions.SetAutomationId(timelineView, ResourceStrings.Lookup(88544));
            this.calendarPage = calendarPage;
            base.CanPaste = false;
        }

        protected override void ControlLoaded(object sender, System.Windows.RoutedEventArgs e) {
            base.ControlLoaded(sender, e);
            if (PasteDate.HasValue) {
                viewModel.SetWeek(PasteDate.Value);
            }
            Fetch();
            UpdateTitle();
            Telerik.Windows.Controls.RadContextMenu.SetContextMenu(timelineView, MealContextMenu);
            timelineView.MealDoubleClicked += this.OnMealDoubleClicked;
            // The final true makes each handler run even for drag events already marked handled by
            // elements inside the grid.
            Telerik.Windows.DragDrop.DragDropManager.AddDragInitializeHandler(timelineView.selectionGrid, this.OnDragInitialize, true);
            Telerik.Windows.DragDrop.DragDropManager.AddDropHandler(timelineView.selectionGrid, this.OnDrop, true);
            Telerik.Windows.DragDrop.DragDropManager.AddDragEnterHandler(timelineView.selectionGrid, this.OnDragEnter, true);
            Telerik.Windows.DragDrop.DragDropManager.AddDragLeaveHandler(timelineView.selectionGrid, this.OnDragLeave, true);
            MessageBus.Instance.Subscribe<KeyHolder>(OnWeekStartDayChanged, AppSettings2.Key.WeekStartDay);
        }

        protected override void ControlUnloaded(object sender, System.Windows.RoutedEventArgs e) {
            base.ControlUnloaded(sender, e);
            MessageBus.Instance.Unsubscribe<KeyHolder>(OnWeekStartDayChanged, AppSettings2.Key.WeekStartDay);
            timelineView.MealDoubleClicked -= this.OnMealDoubleClicked;
            // Each removal pairs with an Add in ControlLoaded, so a later load does not register
            // the handlers a second time.
            Telerik.Windows.DragDrop.DragDropManager.RemoveDragInitializeHandler(timelineView.selectionGrid, this.OnDragInitialize);
            Telerik.Windows.DragDrop.DragDropManager.RemoveDropHandler(timelineView.selectionGrid, this.OnDrop);
            Telerik.Windows.DragDrop.DragDropManager.RemoveDragEnterHandler(timelineView.selectionGrid, this.OnDragEnter);
            Telerik.Windows.DragDrop.DragDropManager.RemoveDragLeaveHandler(timelineView.selectionGrid, this.OnDragLeave);
        }



        public override void ShowPrevious() {
            // Steps by PreviousMonth from WeekStart and then refreshes the calendar page's first
            // and second views to the new WeekStart; ShowNext uses NextMonth the same way.
            this.SetDate(DateTimeExtensions.PreviousMonth(viewModel.WeekStart));
            calendarPage.RefreshFirstAndSecondViews(viewModel.WeekStart);
        }

        public override void ShowNext() {
            this.SetDate(DateTimeExtensions.NextMonth(viewModel.WeekStart));
            calendarPage.RefreshFirstAndSecondViews(viewModel.WeekStart);
        }

        public override System.DateTime CurrentDate {
            get {
                return this.viewModel.WeekStart;
            }
        }

        public override void ShowDate(System.DateTime date) {
            this.SetDate(date);
            calendarPage.RefreshFirstAndSecondViews(date);
        }

        private void OnMealDoubleClicked(object sender, MealPlanEntry meal) {
            PushNotesToRecipe(meal);
        }

        /// <summary>
        /// With no selected meal the event is left unhandled and nothing is dragged. The payload
        /// carries the selected entries under MealPlanEntry.Separator, which OnDrop reads back, and
        /// only Move is allowed. The visual shows the meal's DisplayName for one meal; otherwise it
        /// shows the count, a space and the lowercased RejectText, so three meals show 3 followed
        /// by that text.
        /// </summary>
        protected void OnDragInitialize(object sender, Telerik.Windows.DragDrop.DragInitializeEventArgs e) {
            System.Collections.Generic.List<MealPlanEntry> meals = GetSelectedMeals();
            if (meals.Count == 0)
                return;
            Telerik.Windows.DragDrop.Behaviors.IDragPayload payload = Telerik.Windows.DragDrop.DragDropPayloadManager.GeneratePayload(null);
            payload.SetData(MealPlanEntry.Separator, meals);
            e.AllowedEffects = System.Windows.DragDropEffects.Move;
            e.Data = payload;
            e.DragVisual = new Telerik.Windows.DragDrop.DragVisual() {
                IsDraggingMultipleItems = meals.Count > 1,
                Content = (meals.Count == 1 ? (object) meals[0].DisplayName : $"{meals.Count} {Strings.RejectText.ToLower()}"),
                ContentTemplate = System.Windows.Application.Current.Resources[ResourceStrings.Lookup(88502)] as System.Windows.DataTemplate
            };
            // Using the press point as the visual's offset ties the visual to where the drag
            // started inside the element.
            e.DragVisualOffset = e.RelativeStartPoint;
            e.Handled = true;
        }

        protected void OnDragEnter(object sender, Telerik.Windows.DragDrop.DragEventArgs e) {
            // Enter sets and leave clears the cell's IsHighlighted; events not over a DayCell are
            // ignored.
            DayCell cell = this.GetCellFromEvent(e);
            if (cell != null)
                cell.IsHighlighted = true;
        }

        protected void OnDragLeave(object sender, Telerik.Windows.DragDrop.DragEventArgs e) {
            DayCell cell = this.GetCellFromEvent(e);
            if (cell != null)
                cell.IsHighlighted = false;
        }

        /// <summary>
        /// Drops outside a cell do nothing. Recipes are checked first, so a payload holding both
        /// keys creates meals from the recipes and ignores the dragged meals.
        /// </summary>
        protected void OnDrop(object sender, Telerik.Windows.DragDrop.DragEventArgs e) {
            // hervorheben beenden
            DayCell cell = this.GetCellFromEvent(e);
            if (cell == null)
                return;
            cell.IsHighlighted = false;

            // neue Mahlzeit?
            System.Collections.Generic.List<Recipe4> recipes = Telerik.Windows.DragDrop.DragDropPayloadManager.GetDataFromObject(e.Data, Recipe4.LegacyKey) as System.Collections.Generic.List<Recipe4>;
            System.Collections.Generic.List<MealPlanEntry> meals = Telerik.Windows.DragDrop.DragDropPayloadManager.GetDataFromObject(e.Data, MealPlanEntry.Separator) as System.Collections.Generic.List<MealPlanEntry>;
            if (recipes != null)
                this.CreateMealsFromGroups(cell, recipes);
            else if (meals != null)
                this.CopyMealsToDay(cell, meals);
        }

        protected void CreateMealsFromGroups(DayCell cell, System.Collections.Generic.List<Recipe4> recipes) {
            // Every new meal gets the default category's Uid and order, the recipe's name and Uid,
            // the cell's date, and an OrderFlag from Sessions.NextId for that date, requested per
            // meal before its Save. Each saved meal is then published with ListKind.Shopping.
            ApiResponse category = CategoryRegistry.Instance.GetDefaultCategory();
            long order = CategoryRegistry.Instance.GetOrder(category);
            System.DateTime date = cell.Date;
            foreach (Recipe4 recipe in recipes) {
                MealPlanEntry meal = new MealPlanEntry();
                meal.Name = recipe.DisplayName;
                meal.Date = date;
                meal.RecipeUid = recipe.Uid;
                meal.TypeUid = category.Uid;
                meal.OriginalType = order;
                meal.OrderFlag = Stores.Sessions.NextId(date);
                Stores.Sessions.Save(meal);
                MessageBus.Instance.Publish(new ItemAssignment(meal, ListKind.Shopping, true), typeof(MealPlanEntry));
            }
        }

        protected void CopyMealsToDay(DayCell cell, System.Collections.Generic.List<MealPlanEntry> meals) {
            System.DateTime date = cell.Date;
            foreach (MealPlanEntry meal in meals) {
                // A clone of each dragged meal is saved with the cell's date, leaving the dragged
                // entry itself unchanged; each copy is published with ListKind.Custom.
                MealPlanEntry copy = meal.Clone();
                copy.Date = date;
                Stores.Sessions.Save(copy, true);
                MessageBus.Instance.Publish(new ItemAssignment(copy, ListKind.Custom, true), typeof(MealPlanEntry));
            }
        }

        private DayCell GetCellFromEvent(Telerik.Windows.DragDrop.DragEventArgs e) {
            // When the source is not itself a Border, the nearest Border ancestor is used. Its
            // DataContext must be a DayCell, otherwise the result is null.
            System.Windows.FrameworkElement element = e.OriginalSource as System.Windows.FrameworkElement;
            if (!(element is System.Windows.Controls.Border))
                element = (e.OriginalSource as System.Windows.FrameworkElement).ParentOfType<System.Windows.Controls.Border>();
            return element?.DataContext as DayCell;
        }

        public override MealPlanEntry GetRightClickedMeal() {
            // Meals here are TextBlocks inside the grid rather than list-box items, so the clicked
            // TextBlock's data context is read.
            return (ContextMenuExtensions.GetClickedDataContext<System.Windows.Controls.TextBlock>(MealContextMenu) as MealItemViewModel)?.Meal;
        }

        public override System.Collections.Generic.List<MealPlanEntry> GetAllMeals() {
            // Cast requires every flattened item to be a MealPlanEntry, unlike the OfType filter
            // in MealListView.
            return System.Linq.Enumerable.ToList(System.Linq.Enumerable.Cast<MealPlanEntry>(viewModel.Collection.Flatten()));
        }

        public override System.Collections.Generic.List<MealPlanEntry> GetSelectedMeals() {
            System.Collections.Generic.List<MealPlanEntry> meals = new System.Collections.Generic.List<MealPlanEntry>();
            // Collects selected meals cell by cell in viewModel.Cells order, using the IsSelected
            // flags that DayGridView sets.
            foreach (DayCell cell in viewModel.Cells) {
                foreach (MealItemViewModel item in cell.Meals) {
                    if (item.IsSelected)
                        meals.Add(item.Meal);
                }
            }
            return meals;
        }

        public override void DeselectAll() {
            timelineView.ClearSelection();
        }

        public override System.DateTime? GetDateForPaste() {
            // Pastes go to the day cell last pressed in the grid; the result is null until a cell
            // has been pressed.
            return timelineView.ViewModel?.Date;
        }

        private void OnWeekStartDayChanged(KeyHolder message) {
            // Re-runs SetDate with the unchanged WeekStart so the week, title and data are
            // rebuilt.
            this.SetDate(viewModel.WeekStart);
        }

        /// <summary>
        /// As in MealListView, the date is parked in PasteDate until a view model exists, and
        /// otherwise the week is set before Fetch.
        /// </summary>
        public void SetDate(System.DateTime date) {
            if (viewModel != null) {
                viewModel.SetWeek(date);
                UpdateTitle();
                Fetch();
            } else
                this.PasteDate = date;
        }

        private void UpdateTitle() {
            this.Title = DateTimeExtensions.FormatTimeOnly(viewModel.WeekStart);
            calendarPage.RefreshIfCurrent(this);
            // Besides the title, the column headers are filled with the week's days starting at
            // WeekStart.
            HeaderDates.ItemsSource = DateTimeExtensions.GetWeekDays(viewModel.WeekStart);
        }
    }
}
