/*
 * Grid helpers for selecting rows from a context-menu click and for keeping UI Automation row
 * peers current once the grid is shown.
 */
using System;
using System.Windows.Automation.Peers;
using System.Windows.Input;
using System.Windows.Threading;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;

namespace Recipes
{
    public static class GridViewExtensions
    {
        public static void SelectClickedRow(this RadGridView grid)
        {
            var row = RadContextMenu.GetContextMenu(grid).GetClickedElement<GridViewRowItem>();
            var item = row?.DataContext;
            // Without Ctrl or Shift, clicking outside the current selection replaces it, while
            // clicking inside a multi-selection keeps it so the menu acts on every selected row.
            bool control = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
            bool shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
            if (!control && !shift && !grid.SelectedItems.Contains(item))
            {
                grid.SelectedItems.Clear();
            }

            if (row != null)
            {
                row.IsSelected = true;
            }

            if (item != null)
            {
                grid.CurrentItem = item;
            }
        }

        public static void RefreshAutomationOnVisible(this RadGridView grid)
        {
            // Each call adds another handler. The work is deferred to Loaded priority so rows are
            // realized first, and resetting each row peer's children cache makes automation
            // clients re-read the rows' children.
            grid.IsVisibleChanged += (sender, e) =>
            {
                if (!(bool)e.NewValue)
                {
                    return;
                }

                grid.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
                {
                    foreach (var row in grid.ChildrenOfType<GridViewRow>())
                    {
                        UIElementAutomationPeer.FromElement(row)?.ResetChildrenCache();
                    }
                }));
            };
        }
    }
}
