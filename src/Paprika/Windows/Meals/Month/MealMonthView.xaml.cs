/*
 * Shows meals on a month calendar inside a MealsView and handles navigation, selection and
 * drag-and-drop. On load, it applies any pending date, fetches meals and attaches the context
 * menu, double-click, drag handlers and week-start subscription. On unload, it detaches each of
 * them. Month changes go through MonthLoaded(DateTime), which moves the view model's week and
 * refetches; the parent MealsView is then told to refresh. Dragged meals travel in the payload
 * under Meal.Separator. Dropping on a day cell either creates new meals from dragged recipes or
 * saves re-dated copies of dragged meals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Recipes;
using Meal = Recipes.MealPlanEntry;
using Recipe = Recipes.Recipe4;
using EpochDateCell = Recipes.DayCell;
using Telerik.Windows.Controls;
using Telerik.Windows.DragDrop;

namespace Paprika.Windows.Meals.Month
{
    /// <summary>
    /// Interaction logic for MealMonthView.xaml
    /// </summary>
    public partial class MealMonthView
    {
        /// <summary>
        /// This is the parent view, which is told to refresh after each month change made here.
        /// </summary>
        private readonly MealsView MealsView;

        private bool HasLoaded;

        public MealMonthView(MealsView mealsView)
        {
            InitializeComponent();

            this.MealsView = mealsView;
            this.HasLoaded = false;
        }

        protected override void ControlLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            base.ControlLoaded(sender, e);

            // A date passed to MonthLoaded(DateTime) before the view model existed is parked in
            // PasteDate and applied here before the first fetch.
            if (this.PasteDate.HasValue)
            {
                var date = this.PasteDate.Value;
                this.ViewModel.SetWeek(date);
            }

            this.Fetch();
            this.MonthLoaded();

            // Handlers are attached on every load and removed again on unload.
            RadContextMenu.SetContextMenu(this.MonthCalendar, this.MealContextMenu);
            this.MonthCalendar.MealDoubleClicked += this.OnMealChanged;

            // The final true argument also delivers events that child elements have already marked
            // as handled, so drags over inner elements still reach these handlers.
            DragDropManager.AddDragInitializeHandler(
                this.MonthCalendar.Grid,
                this.OnDragInitialize,
                true);
            DragDropManager.AddDropHandler(
                this.MonthCalendar.Grid,
                this.OnDragDrop,
                true);
            DragDropManager.AddDragEnterHandler(
                this.MonthCalendar.Grid,
                this.OnDragEnter,
                true);
            DragDropManager.AddDragLeaveHandler(
                this.MonthCalendar.Grid,
                this.OnDragLeave,
                true);

            // When the week-start setting changes, the WeekStart handler re-applies the current
            // week, which resets the header and refetches.
            global::Recipes.MessageBus.Instance.Subscribe<KeyHolder>(this.WeekStart, AppSettings2.Key.WeekStartDay);
        }

        protected override void ControlUnloaded(object sender, System.Windows.RoutedEventArgs e)
        {
            base.ControlUnloaded(sender, e);
            global::Recipes.MessageBus.Instance.Unsubscribe<KeyHolder>(this.WeekStart, AppSettings2.Key.WeekStartDay);
            this.MonthCalendar.MealDoubleClicked -= this.OnMealChanged;
            DragDropManager.RemoveDragInitializeHandler(this.MonthCalendar.Grid, this.OnDragInitialize);
            DragDropManager.RemoveDropHandler(this.MonthCalendar.Grid, this.OnDragDrop);
            DragDropManager.RemoveDragEnterHandler(this.MonthCalendar.Grid, this.OnDragEnter);
            DragDropManager.RemoveDragLeaveHandler(this.MonthCalendar.Grid, this.OnDragLeave);
        }

        private void PreviousMonth(object sender, System.Windows.RoutedEventArgs e)
        {
            // WeekStart is read again after MonthLoaded has run, so MealsView receives the value
            // that SetWeek produced rather than the previous one.
            this.MonthLoaded(DateTimeExtensions.PreviousMonth(this.ViewModel.WeekStart));
            this.MealsView.RefreshMonth(this.ViewModel.WeekStart);
        }

        private void NextMonth(object sender, System.Windows.RoutedEventArgs e)
        {
            this.MonthLoaded(DateTimeExtensions.NextMonth(this.ViewModel.WeekStart));
            this.MealsView.RefreshMonth(this.ViewModel.WeekStart);
        }

        public override void ShowPrevious()
        {
            // The null event args are never read by PreviousMonth.
            this.PreviousMonth(this, null);
        }

        public override void ShowNext()
        {
            this.NextMonth(this, null);
        }

        public override DateTime CurrentDate => this.ViewModel.WeekStart;

        public override void ShowDate(DateTime date)
        {
            this.MonthLoaded(date);
            // Unlike the navigation buttons, this passes the requested date itself to MealsView
            // rather than the view model's WeekStart.
            this.MealsView.RefreshMonth(date);
        }

        private void OnMealChanged(object sender, Meal e)
        {
            this.PushNotesToRecipe(e);
        }

        protected void OnDragInitialize(object sender, DragInitializeEventArgs e)
        {
            var methodKey = "OnDragInitializeMonth";
            TraceLog.LogInfo(methodKey);
            var selectedMeals = this.GetSelectedMeals();
            // With nothing selected, the event is left unhandled and no payload or drag visual is
            // set.
            if (selectedMeals.Count == 0)
            {
                return;
            }

            // OnDragDrop reads the meals back under the same Meal.Separator key; recipe drops are
            // read under Recipe.LegacyKey instead.
            var payload = DragDropPayloadManager.GeneratePayload(null);
            payload.SetData(Meal.Separator, selectedMeals);
            e.AllowedEffects = System.Windows.DragDropEffects.Move;
            e.Data = payload;
            e.DragVisual = new DragVisual
            {
                IsDraggingMultipleItems = selectedMeals.Count > 1,
                Content = selectedMeals,
                ContentTemplate = System.Windows.Application.Current.Resources["DragVisualContentTemplate"] as System.Windows.DataTemplate
            };
            // Keeps the drag visual at the same offset from the pointer as where the press
            // started.
            e.DragVisualOffset = e.RelativeStartPoint;

            e.Handled = true;
        }

        protected void OnDragEnter(object sender, DragEventArgs e)
        {
            var methodKey = "OnDragEnterMonth";
            TraceLog.LogInfo(methodKey);

            // GetCell returns null when the pointer is not over a day cell, so no highlight
            // changes.
            var cell = this.GetCell(e);
            if (cell != null)
            {
                cell.IsHighlighted = true;
            }
        }

        protected void OnDragLeave(object sender, DragEventArgs e)
        {
            var methodKey = "OnDragLeaveMonth";
            TraceLog.LogInfo(methodKey);

            var cell = this.GetCell(e);
            if (cell != null)
            {
                cell.IsHighlighted = false;
            }
        }

        protected void OnDragDrop(object sender, DragEventArgs e)
        {
            var methodKey = "OnDragDropMonth";
            TraceLog.LogInfo(methodKey);

            var cell = this.GetCell(e);
            if (cell == null)
            {
                return;
            }
            // Clears the highlight that OnDragEnter set on this cell.
            cell.IsHighlighted = false;

            var recipes = DragDropPayloadManager.GetDataFromObject(e.Data, Recipe.LegacyKey) as List<Recipe>;
            var meals = DragDropPayloadManager.GetDataFromObject(e.Data, Meal.Separator) as List<Meal>;
            // Recipes are checked first, so a payload holding both recipes and meals only adds the
            // recipes.
            if (recipes != null)
            {
                this.DroppedOnMonth(cell, recipes);
                return;
            }
            if (meals != null)
            {
                this.DroppedOnMonth(cell, meals);
            }
        }

        protected void DroppedOnMonth(EpochDateCell cell, List<Recipe> recipes)
        {
            // Every dropped recipe gets the default category as its meal type, and that category's
            // order number is stored in OriginalType.
            var mealType = CategoryRegistry.Instance.GetDefaultCategory();
            var typeNumber = CategoryRegistry.Instance.GetOrder(mealType);

            foreach (var recipe in recipes)
            {
                var meal = new Meal();
                meal.Name = recipe.DisplayName;
                meal.Date = cell.Date;
                meal.RecipeUid = recipe.Uid;
                meal.TypeUid = mealType.Uid;
                meal.OriginalType = typeNumber;
                // NextId is fetched again for each recipe, after the previous meal was saved.
                meal.OrderFlag = Stores.Sessions.NextId(cell.Date);
                Stores.Sessions.Save(meal);
                global::Recipes.MessageBus.Instance.Publish(new ItemAssignment(meal, ListKind.Shopping, true), typeof(Meal));
            }
        }

        protected void DroppedOnMonth(EpochDateCell cell, List<Meal> meals)
        {
            var date = cell.Date;
            foreach (var meal in meals)
            {
                // Each dragged meal is cloned and the copy is saved with the target date; the
                // dragged Meal object itself is not changed.
                var copy = meal.Clone();
                copy.Date = date;
                Stores.Sessions.Save(copy, true);
                global::Recipes.MessageBus.Instance.Publish(new ItemAssignment(copy, ListKind.Custom, true), typeof(Meal));
            }
        }

        private EpochDateCell GetCell(DragEventArgs e)
        {
            // Uses the element under the pointer if it is a Border, otherwise its nearest Border
            // ancestor. That Border's DataContext is the day cell, and null is returned when there
            // is no Border or its context is not a cell.
            var source = e.OriginalSource as System.Windows.FrameworkElement;
            var border = source as System.Windows.Controls.Border;
            var element = border == null ? source.ParentOfType<System.Windows.Controls.Border>() : source;
            return element == null ? null : element.DataContext as EpochDateCell;
        }

        public override Meal GetRightClickedMeal()
        {
            // Returns null when the right-clicked text block's context is not a MealItemViewModel.
            return (this.MealContextMenu.GetClickedDataContext<System.Windows.Controls.TextBlock>() as MealItemViewModel)?.Meal;
        }

        public override List<Meal> GetAllMeals()
        {
            // Flattens the grouped collection into a single list of meals.
            return this.ViewModel.Collection.Flatten().Cast<Meal>().ToList();
        }

        /// <summary>
        /// Scans the cells in the view model's order and collects the meals marked as selected, so
        /// the result follows cell order.
        /// </summary>
        public override List<Meal> GetSelectedMeals()
        {
            var meals = new List<Meal>();
            foreach (var cells in this.ViewModel.Cells)
            {
                foreach (var meal in cells.Meals)
                {
                    if (!meal.IsSelected) continue;
                    meals.Add(meal.Meal);
                }
            }
            return meals;
        }

        public override void DeselectAll()
        {
            this.MonthCalendar.DeSelectAll();
        }

        public override DateTime? GetDateForPaste()
        {
            // MonthCalendar.Month is used as the current cell; when it is null, there is no paste
            // date.
            var cell = this.MonthCalendar.Month;
            if (cell == null)
            {
                return default(DateTime?);
            }
            return cell.Date;
        }

        /// <summary>
        /// The KeyHolder argument is ignored. The current WeekStart is passed through MonthLoaded,
        /// which resets the week and refetches.
        /// </summary>
        private void WeekStart(KeyHolder day)
        {
            var date = this.ViewModel.WeekStart;
            this.MonthLoaded(date);
        }

        public void MonthLoaded(DateTime date)
        {
            // With a view model, the week moves and the data reloads immediately. Before the view
            // model exists, the date is parked in PasteDate for ControlLoaded to apply.
            if (this.ViewModel != null)
            {
                this.ViewModel.SetWeek(date);
                this.MonthLoaded();
                this.Fetch();
                return;
            }

            this.PasteDate = date;
        }

        /// <summary>
        /// Only updates the header title and the weekday labels from WeekStart; it does not fetch
        /// any meals.
        /// </summary>
        private void MonthLoaded()
        {
            this.HeaderText.Text = DateTimeExtensions.FormatTimeOnly(this.ViewModel.WeekStart);
            this.HeaderDates.ItemsSource = DateTimeExtensions.GetWeekDays(this.ViewModel.WeekStart);
        }
    }
}
