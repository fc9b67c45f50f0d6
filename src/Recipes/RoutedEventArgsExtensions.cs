/*
 * Finds the nearest element of type T by ParentOfType from an event's original source, and that
 * element's DataContext, which is null when none is found.
 */
using System.Windows;
using Telerik.Windows.Controls;

namespace Recipes
{
    public static class RoutedEventArgsExtensions
    {
        public static T FindParentOfType<T>(this RoutedEventArgs e) where T : FrameworkElement
        {
            return (e.OriginalSource as FrameworkElement).ParentOfType<T>();
        }

        public static object GetDataContextOfType<T>(this RoutedEventArgs e) where T : FrameworkElement
        {
            FrameworkElement element = e.FindParentOfType<T>();
            return element?.DataContext;
        }
    }
}
