/*
 * Adds drag-to-reorder to a RadGridView through Telerik's DragDropManager. AttachDragReorder
 * registers five handlers with handledEventsToo set, so they run even after the grid has handled
 * the event. Initialize packs the row's item into a payload. Drag-over hit-tests the target row
 * and draws a DropIndicatorAdorner on its upper or lower edge, and leave and completed remove that
 * line. Drop computes the new index and passes the move to ReorderMenu.MoveItem with the save
 * callback. The captured indicator variable is the only shared state, one per attached grid.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using Telerik.Windows.DragDrop;
using Telerik.Windows.DragDrop.Behaviors;
using DragEventArgs = Telerik.Windows.DragDrop.DragEventArgs;

namespace Recipes;

// GridView 通用拖拽排序工具。
//
// 依赖：Telerik.Windows.DragDrop。
//
// 设计：
//   1. 拖动预览用元素自身的 DragVisual，不创建独立窗口
//   2. 落点反馈用 Adorner，贴在目标行上
//
// 松手后重排数据源，并对被拖动项调用保存回调。

/// <summary>
/// Telerik RadGridView 行拖拽排序工具。
/// </summary>
internal static class GridDragReorderHelper
{
    private const string DragDataFormat = "GridDragReorderItem";

    public static void AttachDragReorder<T>(RadGridView grid, Func<NameSortKind<T>> getItemsSource, Action<T> save, Func<T, string> labelSelector, Func<bool> canDrag = null) where T : IdentifiedModel, IOrderable
    {
        DragDropManager.AddDragInitializeHandler(grid, delegate (object s, DragInitializeEventArgs e)
        {
            // A drag starts only when canDrag is null or returns true and the row's item is a T.
            // Anything else cancels the drag before a payload is built.
            T item = ((!((canDrag?.Invoke()) ?? true)) ? null : ((RowAt(e.OriginalSource)?.Item) as T));
            if (item == null)
            {
                e.Cancel = true;
            }
            else
            {
                IDragPayload dragPayload = DragDropPayloadManager.GeneratePayload(null);
                dragPayload.SetData(ResourceStrings.Lookup(116630), item);
                e.Data = dragPayload;
                e.AllowedEffects = DragDropEffects.Move;
                TreeDragHelper.ApplyDragVisual(e, labelSelector(item));
            }
        }, true);
        DropIndicatorAdorner indicator = null;
        void RemoveIndicator()
        {
            if (indicator == null)
            {
                return;
            }
            AdornerLayer.GetAdornerLayer(indicator.AdornedElement)?.Remove(indicator);
            indicator = null;
        }
        void ShowIndicator(GridViewRow row, bool below)
        {
            // DragOver fires repeatedly while the pointer moves. When the row and side are
            // unchanged, the existing adorner is kept instead of being removed and added again.
            if (indicator != null && indicator.AdornedElement == row && indicator.InsertBelow == below)
            {
                return;
            }
            RemoveIndicator();
            AdornerLayer layer = AdornerLayer.GetAdornerLayer(row);
            // GetAdornerLayer returns null when no AdornerDecorator is above the row. In that case
            // no line is drawn, but the drag still works.
            if (layer != null)
            {
                indicator = new DropIndicatorAdorner(row, below);
                layer.Add(indicator);
            }
        }
        DragDropManager.AddDragOverHandler(grid, delegate (object s, DragEventArgs e)
        {
            if (!(DragDropPayloadManager.GetDataFromObject(e.Data, ResourceStrings.Lookup(124740)) is T))
            {
                return;
            }
            (GridViewRow Row, bool Below)? target = GetDropTarget<T>(e);
            if (target.HasValue)
            {
                (GridViewRow Row, bool Below) dropTarget = target.GetValueOrDefault();
                ShowIndicator(dropTarget.Row, dropTarget.Below);
                e.Effects = DragDropEffects.Move;
            }
            else
            {
                RemoveIndicator();
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
        }, true);
        DragDropManager.AddDragLeaveHandler(grid, delegate
        {
            RemoveIndicator();
        }, true);
        DragDropManager.AddDragDropCompletedHandler(grid, delegate
        {
            RemoveIndicator();
        }, true);
        DragDropManager.AddDropHandler(grid, delegate (object s, DragEventArgs e)
        {
            RemoveIndicator();
            T dragged = DragDropPayloadManager.GetDataFromObject(e.Data, ResourceStrings.Lookup(124770)) as T;
            if (dragged == null)
            {
                return;
            }
            (GridViewRow Row, bool Below)? target = GetDropTarget<T>(e);
            // canDrag is checked again because its answer can change between the start of the drag
            // and the drop.
            if (!target.HasValue || (canDrag != null && !canDrag()))
            {
                return;
            }
            (GridViewRow Row, bool Below) dropTarget = target.GetValueOrDefault();
            NameSortKind<T> items = getItemsSource();
            List<T> list = items.OfType<T>().ToList();
            int fromIndex = list.IndexOf(dragged);
            // Example with items A,B,C,D: dropping A (index 0) on the lower half of C gives 2+1=3.
            // That is decremented to 2 because removing A shifts later items up, giving B,C,A,D.
            // Dropping A on the upper half of B gives 1, then 0, which equals fromIndex, so
            // nothing moves.
            int toIndex = list.IndexOf((T)dropTarget.Row.Item) + (dropTarget.Below ? 1 : 0);
            if (fromIndex < toIndex)
            {
                toIndex--;
            }
            // fromIndex is -1 when the dragged item is not in the current source, and then no move
            // is made.
            if (fromIndex >= 0 && toIndex != fromIndex)
            {
                ReorderMenu.MoveItem(items, dragged, toIndex, save);
                grid.SelectedItem = dragged;
            }
            e.Handled = true;
        }, true);
    }

    /// <summary>
    /// 命中测试行；返回 (行, 是否落在行下半部)。
    /// 命中不到 GridViewRow 或 Item 不是 T 时返回 null（被外层视作"非法落点"）。
    /// </summary>
    private static (GridViewRow Row, bool Below)? GetDropTarget<T>(DragEventArgs e)
    {
        GridViewRow row = RowAt(e.OriginalSource);
        if ((row?.Item) is not T)
        {
            return null;
        }
        // The row is split at mid-height: with ActualHeight 30, a pointer at y 20 exceeds 15 and
        // targets the gap below the row.
        double y = e.GetPosition(row).Y;
        double half = ((FrameworkElement)row).ActualHeight / 2.0;
        return (row, y > half);
    }

    /// <summary>
    /// OriginalSource 向上爬可视树找到容器行；source 不是 FrameworkElement 时返回 null。
    /// </summary>
    private static GridViewRow RowAt(object source)
    {
        // When the source is not the row itself, ParentOfType walks up the visual tree to the
        // enclosing row, or gives null if there is none.
        if (!(source is GridViewRow row))
        {
            if (!(source is FrameworkElement element))
            {
                return null;
            }
            row = element.ParentOfType<GridViewRow>();
        }
        return row;
    }

    /// <summary>
    /// 落点指示 adorner：在目标行的上 / 下边画一根主题色线。
    /// 不拦击中。
    /// </summary>
    private sealed class DropIndicatorAdorner : Adorner
    {
        private readonly bool insertBelow;

        private readonly System.Windows.Media.Pen pen;

        public bool InsertBelow => insertBelow;

        public DropIndicatorAdorner(UIElement adornedElement, bool insertAfter)
            : base(adornedElement)
        {
            insertBelow = insertAfter;
            // Hit testing is turned off so the line never becomes the drag's OriginalSource, which
            // RowAt must resolve to the row beneath it.
            base.IsHitTestVisible = false;
            pen = new Pen(new SolidColorBrush(Windows11Palette.Palette.AccentColor), 2.0);
            pen.Freeze();
        }

        protected override void OnRender(System.Windows.Media.DrawingContext drawingContext)
        {
            Size renderSize = base.AdornedElement.RenderSize;
            // A 2-pixel pen centred 1 pixel inside the edge covers y 0 to 2, or Height-2 to
            // Height, so the line stays within the row's bounds.
            double y = (InsertBelow ? (renderSize.Height - 1.0) : 1.0);
            drawingContext.DrawLine(pen, new Point(0.0, y), new Point(renderSize.Width, y));
        }
    }
}
