/*
 * Handles mouse input for a grid of day cells whose meals appear as text blocks: click selection,
 * selection extended with Shift, double-click notification and rectangle selection by dragging. A
 * left press on the grid records dragStart and collapses selectionRectangle at that point. Mouse
 * moves resize the rectangle while dragStart is set. The grid's mouse-up clears dragStart, hides
 * the rectangle and selects the meal blocks it touches. Selection lives in each block's
 * MealItemViewModel.IsSelected, and GetMealTextBlocks rebuilds the block list from the generated
 * containers on every use.
 */
using Telerik.Windows.Controls;

namespace Recipes {
    public partial class DayGridView : ViewBase {
        /// <summary>
        /// Grid-relative point where a left-button rectangle drag began, or null when no drag is in
        /// progress; OnGridMouseMove and OnMealMouseUp branch on whether it has a value.
        /// </summary>
        private System.Nullable<System.Windows.Point> dragStart;

        /// <summary>
        /// Text block under the last meal mouse-down, kept so OnMealMouseUp can leave it selected
        /// while deselecting the rest; that mouse-up resets it to null.
        /// </summary>
        private System.Windows.Controls.TextBlock pressedTextBlock;

        private DayCell selectedCell;

        /// <summary>
        /// Set from OnCellMouseDown to the last pressed day cell; TimelineView reads its Date as
        /// the paste target.
        /// </summary>
        public DayCell ViewModel {
            get {
                return this.selectedCell;
            }
            set {
                this.selectedCell = value;
            }
        }

        /// <summary>
        /// Raised with the meal's MealPlanEntry when a meal text block is left-double-clicked.
        /// </summary>
        public event System.EventHandler<MealPlanEntry> MealDoubleClicked;

        public DayGridView() {
            InitializeComponent();
        }

        protected override void ControlLoaded(object sender, System.Windows.RoutedEventArgs e) {
            base.ControlLoaded(sender, e);
        }

        /// <summary>
        /// The meal is marked selected for any button before the left-button check, so a
        /// right-click also selects it. A source that is not a TextBlock with a MealItemViewModel
        /// context returns early and leaves pressedTextBlock null. Marking a left press handled
        /// keeps it from handlers that skip handled events.
        /// </summary>
        private void OnMealMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            this.pressedTextBlock = e.OriginalSource as System.Windows.Controls.TextBlock;
            MealItemViewModel item = (this.pressedTextBlock as System.Windows.FrameworkElement)?.DataContext as MealItemViewModel;
            if (item == null)
                return;
            item.IsSelected = true;
            if (e.ChangedButton != System.Windows.Input.MouseButton.Left)
                return;
            if (e.ClickCount == 2)
                MealDoubleClicked?.Invoke(this, item.Meal);
            e.Handled = true;
        }

        /// <summary>
        /// Without either Shift key, every other meal is deselected and the pressed one kept,
        /// giving single selection; with Shift held the earlier selection stays, so clicks add to
        /// it.
        /// </summary>
        private void OnMealMouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            // During a rectangle drag the event is left unhandled so it bubbles to the grid.
            if (e.ChangedButton != System.Windows.Input.MouseButton.Left || this.dragStart.HasValue)
                return;
            System.Collections.Generic.List<System.Windows.Controls.TextBlock> textBlocks = this.GetMealTextBlocks();
            if (!System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftShift) && !System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.RightShift))
                this.ClearSelection(textBlocks, this.pressedTextBlock);
            this.pressedTextBlock = null;
            e.Handled = true;
        }

        /// <summary>
        /// The rectangle is placed at the press point with zero size, so it stays hidden until a
        /// move gives it area and a press without movement selects nothing.
        /// </summary>
        private void OnGridMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            if (e.ChangedButton != System.Windows.Input.MouseButton.Left)
                return;
            this.dragStart = new System.Nullable<System.Windows.Point>(e.GetPosition(selectionGrid));
            System.Windows.Controls.Canvas.SetLeft(selectionRectangle, this.dragStart.Value.X);
            System.Windows.Controls.Canvas.SetTop(selectionRectangle, this.dragStart.Value.Y);
            selectionRectangle.Width = 0;
            selectionRectangle.Height = 0;
        }

        /// <summary>
        /// dragStart is cleared first so later moves stop resizing the rectangle. Without Shift,
        /// the current selection is replaced by whatever the rectangle touches; with Shift, the
        /// rectangle adds to it.
        /// </summary>
        private void OnGridMouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            if (e.ChangedButton != System.Windows.Input.MouseButton.Left)
                return;
            this.dragStart = null;
            UIElementExtensions.SetVisible(selectionRectangle, false);
            System.Collections.Generic.List<System.Windows.Controls.TextBlock> textBlocks = this.GetMealTextBlocks();
            if (!System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftShift) && !System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.RightShift))
                this.ClearSelection(textBlocks);
            this.SelectInRectangle(textBlocks);
        }

        /// <summary>
        /// Left/Top take the smaller coordinate and Width/Height the absolute difference, so the
        /// drag can go in any direction. Example: start (100, 50) and current (40, 80) give Left
        /// 40, Width 60, Top 50, Height 30.
        /// </summary>
        private void OnGridMouseMove(object sender, System.Windows.Input.MouseEventArgs e) {
            if (!this.dragStart.HasValue)
                return;
            System.Windows.Point start = this.dragStart.Value;
            System.Windows.Point current = e.GetPosition(this.selectionGrid);
            if (start.X < current.X) {
                System.Windows.Controls.Canvas.SetLeft(selectionRectangle, start.X);
                this.selectionRectangle.Width = current.X - start.X;
            } else {
                System.Windows.Controls.Canvas.SetLeft(selectionRectangle, current.X);
                this.selectionRectangle.Width = start.X - current.X;
            }
            if (start.Y < current.Y) {
                System.Windows.Controls.Canvas.SetTop(selectionRectangle, start.Y);
                this.selectionRectangle.Height = current.Y - start.Y;
            } else {
                System.Windows.Controls.Canvas.SetTop(selectionRectangle, current.Y);
                this.selectionRectangle.Height = start.Y - current.Y;
            }
            // The rectangle becomes visible only once both sides are positive, so a straight
            // horizontal or vertical move keeps it hidden.
            if (this.selectionRectangle.Width > 0 && this.selectionRectangle.Height > 0)
                UIElementExtensions.SetVisible(selectionRectangle, true);
        }

        /// <summary>
        /// Alle selektierten deselektieren, ohne einen neuen Eintrag zu selektieren.
        /// </summary>
        public void ClearSelection() {
            System.Collections.Generic.List<System.Windows.Controls.TextBlock> textBlocks = this.GetMealTextBlocks();
            this.ClearSelection(textBlocks);
        }

        /// <summary>
        /// Alle TextBlocks außer dem ggf. übergebenen deselektieren.
        /// </summary>
        private void ClearSelection(System.Collections.Generic.List<System.Windows.Controls.TextBlock> textBlocks, System.Windows.Controls.TextBlock keep = null) {
            // keep is compared by reference; with the default null every block is deselected. This
            // only clears flags and never selects.
            foreach (System.Windows.Controls.TextBlock textBlock in textBlocks) {
                if (textBlock != keep)
                    (textBlock.DataContext as MealItemViewModel).IsSelected = false;
            }
        }

        /// <summary>
        /// Alle Objekte im Auswahlrechteck selektieren.
        /// </summary>
        private void SelectInRectangle(System.Collections.Generic.List<System.Windows.Controls.TextBlock> textBlocks) {
            // A zero width or height means no area was dragged, so nothing is added to the
            // selection.
            if (this.selectionRectangle.Width == 0 || this.selectionRectangle.Height == 0)
                return;
            System.Windows.Rect selection = new System.Windows.Rect(System.Windows.Controls.Canvas.GetLeft(selectionRectangle), System.Windows.Controls.Canvas.GetTop(selectionRectangle), this.selectionRectangle.Width, this.selectionRectangle.Height);
            foreach (System.Windows.Controls.TextBlock textBlock in textBlocks) {
                // Each block's top-left corner is transformed into selectionGrid coordinates, the
                // same space as the rectangle's Canvas position taken from
                // e.GetPosition(selectionGrid). IntersectsWith selects a meal that is only partly
                // covered.
                System.Windows.Point origin = textBlock.TransformToAncestor(selectionGrid).Transform(new System.Windows.Point(0, 0));
                System.Windows.Rect bounds = new System.Windows.Rect(origin.X, origin.Y, textBlock.ActualWidth, textBlock.ActualHeight);
                if (selection.IntersectsWith(bounds))
                    (textBlock.DataContext as MealItemViewModel).IsSelected = true;
            }
        }

        /// <summary>
        /// Alle TextBlock-Instanzen abrufen.
        /// </summary>
        private System.Collections.Generic.List<System.Windows.Controls.TextBlock> GetMealTextBlocks() {
            System.Collections.Generic.List<System.Windows.Controls.TextBlock> textBlocks = new System.Collections.Generic.List<System.Windows.Controls.TextBlock>();
            // Walks two levels of generated containers: for each day item in itemsHost, it finds
            // the inner ItemsControl of meals, then takes the first TextBlock in each meal
            // container. The result is ordered by day index, then by meal index.
            for (int i = 0; i < this.itemsHost.Items.Count; i++) {
                System.Windows.Controls.ItemsControl mealsControl = this.itemsHost.ItemContainerGenerator.ContainerFromIndex(i).FindChildByType<System.Windows.Controls.ItemsControl>();
                for (int j = 0; j < mealsControl.Items.Count; j++) {
                    System.Windows.Controls.TextBlock textBlock = mealsControl.ItemContainerGenerator.ContainerFromIndex(j).FindChildByType<System.Windows.Controls.TextBlock>();
                    textBlocks.Add(textBlock);
                }
            }
            return textBlocks;
        }

        private void OnCellMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            // A sender without a DayCell data context sets ViewModel to null.
            ViewModel = (sender as System.Windows.FrameworkElement)?.DataContext as DayCell;
        }
    }
}
