/*
 * Builds Telerik context menus and submenus in code. Both public AddMenuItem overloads feed one
 * private helper that configures and appends an item, separators are items with IsSeparator set,
 * and GetClickedDataContext reports what the menu was opened on.
 */
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows;
using Telerik.Windows.Controls;

namespace Recipes
{
    public static class ContextMenuExtensions
    {
        /// <summary>
        /// Returns the appended item so callers can nest further items under it; a null click
        /// handler leaves the item without a Click subscription.
        /// </summary>
        private static RadMenuItem AddMenuItem(ItemCollection items, string header, RadRoutedEventHandler click, object tag, bool isCheckable, bool isChecked, bool isEnabled)
        {
            var item = new RadMenuItem();
            item.Header = header;
            if (click != null)
            {
                item.Click += click;
            }

            item.Tag = tag;
            item.IsCheckable = isCheckable;
            item.IsChecked = isChecked;
            item.IsEnabled = isEnabled;
            items.Add(item);
            return item;
        }

        /// <summary>
        /// Adds a top-level entry; the defaults give a plain, enabled, unchecked item with no
        /// handler or tag.
        /// </summary>
        public static RadMenuItem AddMenuItem(this RadContextMenu menu, string header, RadRoutedEventHandler click = null, object tag = null, bool isCheckable = false, bool isChecked = false, bool isEnabled = true)
        {
            return AddMenuItem(menu.Items, header, click, tag, isCheckable, isChecked, isEnabled);
        }

        public static RadMenuItem AddMenuItem(this RadMenuItem menu, string header, RadRoutedEventHandler click = null, object tag = null, bool isCheckable = false, bool isChecked = false, bool isEnabled = true)
        {
            return AddMenuItem(menu.Items, header, click, tag, isCheckable, isChecked, isEnabled);
        }

        public static void AddSeparator(this RadContextMenu menu)
        {
            var item = new RadMenuItem();
            item.IsSeparator = true;
            menu.Items.Add(item);
        }

        public static void AddSeparator(this RadMenuItem menu)
        {
            var item = new RadMenuItem();
            item.IsSeparator = true;
            menu.Items.Add(item);
        }

        public static void ClearItems(this RadContextMenu menu)
        {
            menu.Items.Clear();
        }

        /// <summary>
        /// Finds the element of type T under the click that opened the menu and returns its
        /// DataContext, or null when no such element was found.
        /// </summary>
        public static object GetClickedDataContext<T>(this RadContextMenu menu) where T : FrameworkElement
        {
            FrameworkElement element = menu.GetClickedElement<T>();
            return element?.DataContext;
        }
    }
}
