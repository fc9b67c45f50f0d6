/*
 * A week page that lists meals in a list box grouped by day and keeps a MealCalendarPage informed
 * when the shown week changes. On load it applies any date stored in PasteDate while no view model
 * existed, then fetches, sets the title and context menu, creates the drag handler once and
 * subscribes to week-start-day changes. Unload removes only that subscription. ViewModelLoaded
 * passes the view model's collection and meal rows to the drag handler. Selection comes from the
 * list box's own SelectedItems.
 */
using System.Linq;
using Telerik.Windows.Controls;

namespace Recipes {
    /// <summary>
    /// Kalenderansicht "Plan": Mahlzeiten in Tagesansicht
    /// </summary>
    public partial class MealListView : MealListPage<WeekViewModel> {
        private MealDragHandler dragHandler;

        private MealCalendarPage calendarPage;

        public MealListView(MealCalendarPage calendarPage) {
            InitializeComponent();
            AutomationExtensions.SetAutomationId(mealListBox, ResourceStrings.Lookup(87435));
            this.calendarPage = calendarPage;
        }

        protected override void ControlLoaded(object sender, System.Windows.RoutedEventArgs e) {
            base.ControlLoaded(sender, e);
            if (PasteDate.HasValue) {
                viewModel.SetDate(PasteDate.Value);
            }
            Fetch();
            UpdateTitle();
            Telerik.Windows.Controls.RadContextMenu.SetContextMenu(mealListBox, MealContextMenu);
            // ViewModelLoaded assigns collections to this handler, so it depends on the handler
            // being created here first. It is created once and reused on later loads, so its drop
            // handlers are not registered on the list box again.
            this.dragHandler ??= new MealDragHandler(mealListBox);
            MessageBus.Instance.Subscribe<KeyHolder>(OnWeekStartDayChanged, AppSettings2.Key.WeekStartDay);
        }

        /// <summary>
        /// Only the message-bus subscription is undone here; the drag handler survives for the next
        /// load.
        /// </summary>
        protected override void ControlUnloaded(object sender, System.Windows.RoutedEventArgs e) {
            base.ControlUnloaded(sender, e);
            MessageBus.Instance.Unsubscribe<KeyHolder>(OnWeekStartDayChanged, AppSettings2.Key.WeekStartDay);
        }

        /// <summary>
        /// A null view model leaves the drag handler's collections unchanged from the previous
        /// load.
        /// </summary>
        protected override void ViewModelLoaded() {
            base.ViewModelLoaded();
            if (viewModel != null) {
                this.dragHandler.Collection = viewModel.Collection;
                this.dragHandler.ListModel = viewModel.Meals;
            }
        }

        /// <summary>
        /// Moves one week back from the current date, then has the calendar page refresh its first
        /// and third views to the new date; ShowNext mirrors this forward.
        /// </summary>
        public override void ShowPrevious() {
            this.SetDate(DateTimeExtensions.PreviousWeek(viewModel.Date));
            calendarPage.RefreshFirstAndThirdViews(viewModel.Date);
        }

        public override void ShowNext() {
            this.SetDate(DateTimeExtensions.NextWeek(viewModel.Date));
            calendarPage.RefreshFirstAndThirdViews(viewModel.Date);
        }

        public override System.DateTime CurrentDate {
            get {
                return this.viewModel.Date;
            }
        }

        public override void ShowDate(System.DateTime date) {
            this.SetDate(date);
            calendarPage.RefreshFirstAndThirdViews(date);
        }

        private void OnMealDoubleClick(object sender, System.Windows.RoutedEventArgs e) {
            // A double-click whose data context is not a MealItemViewModel passes null to
            // PushNotesToRecipe.
            MealItemViewModel item = RoutedEventArgsExtensions.GetDataContextOfType<Telerik.Windows.Controls.RadListBoxItem>(e) as MealItemViewModel;
            PushNotesToRecipe(item?.Meal);
        }

        public override MealPlanEntry GetRightClickedMeal() {
            return (ContextMenuExtensions.GetClickedDataContext<Telerik.Windows.Controls.RadListBoxItem>(MealContextMenu) as MealItemViewModel)?.Meal;
        }

        public override System.Collections.Generic.List<MealPlanEntry> GetAllMeals() {
            // OfType keeps only MealPlanEntry items from the flattened collection and skips any
            // other objects.
            return viewModel.Collection.Flatten().OfType<MealPlanEntry>().ToList();
        }

        public override System.Collections.Generic.List<MealPlanEntry> GetSelectedMeals() {
            return mealListBox.SelectedItems.OfType<MealItemViewModel>().Select(item => item.Meal).ToList();
        }

        public override void DeselectAll() {
            this.mealListBox.SelectedItems.Clear();
        }

        /// <summary>
        /// The right-clicked item is mapped by the drag handler to a position whose Section indexes
        /// the DateSectionedList's Dates. The result is null when no position is found for the
        /// click.
        /// </summary>
        public override System.DateTime? GetDateForPaste() {
            Telerik.Windows.Controls.RadListBoxItem clickedItem = MealContextMenu.GetClickedElement<Telerik.Windows.Controls.RadListBoxItem>();
            GridPosition position = this.dragHandler.GetIndexPath(clickedItem);
            if (position == null)
                return null;
            return (viewModel.Collection as DateSectionedList).Dates[position.Section];
        }

        private void OnWeekStartDayChanged(KeyHolder message) {
            // Re-runs SetDate with the unchanged date so the query range, title and data are
            // rebuilt.
            this.SetDate(viewModel.Date);
        }

        /// <summary>
        /// Before the view model exists, the date is only stored in PasteDate, which ControlLoaded
        /// applies later. Otherwise the view model's range is set before Fetch, so the fetch loads
        /// the new week.
        /// </summary>
        public void SetDate(System.DateTime date) {
            if (viewModel != null) {
                viewModel.SetDate(date);
                UpdateTitle();
                Fetch();
            } else
                this.PasteDate = date;
        }

        private void UpdateTitle() {
            // RefreshIfCurrent lets the calendar page pick up the new title when this page is the
            // one it shows.
            this.Title = DateTimeExtensions.GetWeekRangeText(viewModel.Date);
            calendarPage.RefreshIfCurrent(this);
        }
    }
}
