/*
 * Handles mouse selection on the month grid: pressing a meal's text block selects it, and a left
 * double-click raises MealDoubleClicked with that meal. A left press on the grid clears the other
 * selections unless Shift is held, sparing the block recorded in mPreviousTextBlock by
 * Item_MouseDown, and then resets that field. A left drag draws the SelectionBox rectangle from
 * mSelectionStartPoint, and on release every meal text block intersecting it is selected. All
 * selection state lives in each block's MealItemViewModel.IsSelected, reached by walking two
 * levels of item containers.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Numerics;
using System.Windows.Controls;
using System.Windows.Input;
using Recipes;
using IMonth = Recipes.DayCell;
using Meal = Recipes.MealPlanEntry;
using Telerik.Windows.Controls;
using Point = System.Windows.Point;
using Rect = System.Windows.Rect;
using Rectangle = System.Windows.Shapes.Rectangle;
using System;

namespace Paprika.Windows.Meals.Month {
    public partial class MealMonthCalendar  {
        /// <summary>
        /// Grid-relative press point of a box drag; non-null while the left button is down, cleared
        /// on left release.
        /// </summary>
        private Point? mSelectionStartPoint;
        /// <summary>
        /// Text block under the last item press; the next plain grid click keeps it selected, then
        /// resets this to null.
        /// </summary>
        private TextBlock mPreviousTextBlock;
        /// <summary>
        /// Set to the data context of the element last pressed in FrameworkElement_OnMouseDown.
        /// </summary>
        private IMonth mMonth;
        private EventHandler<Meal> mMealDoubleClicked;

        public IMonth Month {
            get { return mMonth; }
            set { mMonth = value; }
        }

        public event EventHandler<Meal> MealDoubleClicked {
            add { mMealDoubleClicked += value; }
            remove { mMealDoubleClicked -= value; }
        }

        public MealMonthCalendar() {
            InitializeComponent();
        }

        protected override void ControlLoaded(object sender, RoutedEventArgs e) {
            base.ControlLoaded(sender, e);
        }

        /// <summary>
        /// Selection is set for any button, but only the left button goes on: ClickCount 2 raises
        /// the event, while 1 or 3 raises nothing, and the event is marked handled.
        /// </summary>
        private void Item_MouseDown(object sender, MouseButtonEventArgs e) {
            mPreviousTextBlock = e.OriginalSource as TextBlock;
            MealItemViewModel viewModel = mPreviousTextBlock?.DataContext as MealItemViewModel;
            if (viewModel == null) {
                return;
            }

            viewModel.IsSelected = true;
            
            if (e.ChangedButton != MouseButton.Left) {
                return;
            }

            switch (e.ClickCount) {
            case 2:
                mMealDoubleClicked?.Invoke(this, viewModel.Meal);
                break;
            }

            e.Handled = true;
        }

        private void Grid_MouseDown(object sender, MouseButtonEventArgs e) {
            // During a box drag the event is left unhandled so it bubbles to the grid.
            if (e.ChangedButton != MouseButton.Left || this.mSelectionStartPoint.HasValue) {
                return;
            }

            // Without Shift, every meal except the one just pressed is deselected, so a plain
            // click leaves a single selection; with Shift the earlier selection stays.
            List<TextBlock> textBlocks = GetTextBlocks();

            if (!Keyboard.IsKeyDown(Key.LeftShift) && !Keyboard.IsKeyDown(Key.RightShift)) {
                SetSelection(textBlocks, this.mPreviousTextBlock);
            }

            this.mPreviousTextBlock = null;
            e.Handled = true;
        }

        /// <summary>
        /// Starts the box at the press point with zero size; it stays hidden until MouseMove gives
        /// it positive width and height.
        /// </summary>
        private void Grid_MouseDown1(object sender, MouseButtonEventArgs e) {
            if (e.ChangedButton != MouseButton.Left) {
                return;
            }

            this.mSelectionStartPoint = e.GetPosition(this.Grid);

            SelectionBox.SetValue(Canvas.LeftProperty, mSelectionStartPoint.Value.X);
            SelectionBox.SetValue(Canvas.TopProperty, mSelectionStartPoint.Value.Y);
            SelectionBox.Width = 0;
            SelectionBox.Height = 0;
        }

        private void Grid_MouseUp(object sender, MouseButtonEventArgs e) {
            if (e.ChangedButton != MouseButton.Left) {
                return;
            }

            // Ending the drag clears the start point, so MouseMove stops resizing the box.
            this.mSelectionStartPoint = null;
            Rectangle selectionBox = SelectionBox;
            UIElementExtensions.SetVisible(selectionBox, false);

            List<TextBlock> textBlocks = GetTextBlocks();
            // Without Shift the box replaces the selection; with Shift it adds to it.
            if (!Keyboard.IsKeyDown(Key.LeftShift) && !Keyboard.IsKeyDown(Key.RightShift)) {
                SetSelection(textBlocks, null);
            } 

            // The box keeps its last size here; a press without movement left it at zero, so
            // nothing is added.
            SetSelection(textBlocks);
        }

        /// <summary>
        /// Normalises the box to a positive size: start (100,50) and end (40,80) give Left 40,
        /// Width 60, Top 50, Height 30.
        /// </summary>
        private void Grid_MouseMove(object sender, MouseEventArgs e) {
            if (!this.mSelectionStartPoint.HasValue) {
                return;
            }

            Point start = this.mSelectionStartPoint.Value;
            Point end = e.GetPosition(this.Grid);

            if (start.X > end.X) {
                SelectionBox.SetValue(Canvas.LeftProperty, end.X);
                SelectionBox.Width = start.X - end.X;
            } else {
                SelectionBox.SetValue(Canvas.LeftProperty, start.X);
                SelectionBox.Width = end.X - start.X;
            }

            if (start.Y < end.Y) {
                SelectionBox.SetValue(Canvas.TopProperty, start.Y);
                SelectionBox.Height = end.Y - start.Y;
            } else {
                SelectionBox.SetValue(Canvas.TopProperty, end.Y);
                SelectionBox.Height = start.Y - end.Y;
            }

            if (SelectionBox.Width > 0 && SelectionBox.Height > 0) {
                UIElementExtensions.SetVisible(SelectionBox, true);
            } 
        } 

        public void DeSelectAll() {
            List<TextBlock> textBlocks = GetTextBlocks();
            SetSelection(textBlocks, null);
        }

        /// <summary>
        /// Deselects every block except previousTextBlock; passing null clears them all.
        /// </summary>
        private void SetSelection(List<TextBlock> textBlocks, TextBlock previousTextBlock = null) {
            foreach (var textBlock in textBlocks) {
                if (textBlock == previousTextBlock) continue;
                MealItemViewModel viewModel = textBlock.DataContext as MealItemViewModel;
                viewModel.IsSelected = false;    
            }
        }

        /// <summary>
        /// Only selects, never deselects; blocks outside the box keep their state.
        /// </summary>
        private void SetSelection(List<TextBlock> textBlocks) {
            double selectionWidth = SelectionBox.Width;
            double selectionHeight = SelectionBox.Height;

            if (selectionWidth == 0 || selectionHeight == 0) {
                return;
            }

            Rect selectionRect = new Rect((double)SelectionBox.GetValue(Canvas.LeftProperty), 
                                          (double)SelectionBox.GetValue(Canvas.TopProperty),
                                          SelectionBox.Width,
                                          SelectionBox.Height);

            foreach (var textBlock in textBlocks) {
                // Each block's top-left is mapped into Grid coordinates, the same space the box
                // position came from in Grid_MouseDown1.
                Point textBlockPoint = textBlock.TransformToAncestor(this.Grid).Transform(new Point(0, 0));
                Rect textBlockRect = new Rect(textBlockPoint.X, textBlockPoint.Y, textBlock.ActualWidth, textBlock.ActualHeight);
                if (!selectionRect.IntersectsWith(textBlockRect)) {
                    continue;
                }
                MealItemViewModel viewModel = textBlock.DataContext as MealItemViewModel;
                viewModel.IsSelected = true;    
            }
        }
 
        /// <summary>
        /// Walks each cell container of CellsItemControl to its inner ItemsControl, then each inner
        /// container to its first TextBlock, in item order.
        /// </summary>
        private List<TextBlock> GetTextBlocks() {
            List<TextBlock> retVal = new List<TextBlock>();

            for (int i = 0; i < this.CellsItemControl.Items.Count; i++) {
                var container = CellsItemControl.ItemContainerGenerator.ContainerFromIndex(i);
                var itemsControl = container.FindChildByType<ItemsControl>();

                for (int k = 0; k < itemsControl.Items.Count; k++) {
                    var container2 = itemsControl.ItemContainerGenerator.ContainerFromIndex(k);
                    var textBlock = container2.FindChildByType<TextBlock>();
                    retVal.Add(textBlock);
                } 
            }

            return retVal;
        }

        private void FrameworkElement_OnMouseDown(object sender, MouseButtonEventArgs e) {
            // Month becomes null when the pressed element's data context is not an IMonth.
            this.Month = (sender as FrameworkElement)?.DataContext as IMonth;
        }
    }
}
