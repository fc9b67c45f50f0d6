/*
 * Attached behavior that scrolls a list back to its top whenever its ItemsSource is replaced.
 * Setting the flag true on an ItemsControl or RadGridView subscribes to that control's ItemsSource
 * changes through a DependencyPropertyDescriptor, and setting it false removes the subscription.
 * Other element types are ignored. An ItemsControl waits until its item containers are generated
 * before it scrolls its inner ScrollViewer, while a grid scrolls row zero into view at once.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Paprika.Shared.Utils;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
namespace Paprika.Windows.Behaviors
{
    public static class ScrollToTopBehavior
    {
        /// <summary>
        /// Defaults to false, so nothing is subscribed until an element sets the flag to true.
        /// </summary>
        public static readonly DependencyProperty scrollToTopProperty =
            DependencyProperty.RegisterAttached(global::Recipes.ResourceStrings.Lookup(63869),
                typeof(bool), typeof(ScrollToTopBehavior), new UIPropertyMetadata(false, OnScrollToTopChanged));

        public static bool GetScrollToTop(DependencyObject e)
        {
            return (bool) e.GetValue(scrollToTopProperty);
        }

        public static void SetScrollToTop(DependencyObject e, bool f)
        {
            e.SetValue(scrollToTopProperty, f);
        }

        private static void OnScrollToTopChanged(DependencyObject e, DependencyPropertyChangedEventArgs f)
        {
            if (e is ItemsControl itemsControl)
            {
                var dpd = DependencyPropertyDescriptor.FromProperty(ItemsControl.ItemsSourceProperty,
                    typeof(ItemsControl));
                // FromProperty returns null when no descriptor exists, and the change is then
                // ignored.
                if (dpd != null)
                {
                    if ((bool) f.NewValue)
                        dpd.AddValueChanged(itemsControl, OnItemsSourceChanged);
                    else
                        dpd.RemoveValueChanged(itemsControl, OnItemsSourceChanged);
                }
            }
            else if (e is RadGridView radGridView)
            {
                var dpd = DependencyPropertyDescriptor.FromProperty(DataControl.ItemsSourceProperty,
                    typeof(RadGridView));
                if (dpd != null)
                {
                    if ((bool) f.NewValue)
                        dpd.AddValueChanged(radGridView, OnGridItemsSourceChanged);
                    else
                        dpd.RemoveValueChanged(radGridView, OnGridItemsSourceChanged);
                }
            }
        }

        private static void OnItemsSourceChanged(object e, System.EventArgs f)
        {
            if (e is ItemsControl itemsControl)
            {
                // Scrolls only once the generator reports ContainersGenerated while the control is
                // visible, then removes itself so later regenerations do not scroll again.
                void OnStatusChanged(object s, System.EventArgs a)
                {
                    if (itemsControl.IsVisible)
                    {
                        if (itemsControl.ItemContainerGenerator.Status == GeneratorStatus.ContainersGenerated)
                        {
                            // If no ScrollViewer is found nothing scrolls, but the handler is
                            // still removed.
                            itemsControl.FindChildByType<ScrollViewer>()?.ScrollToTop();
                            itemsControl.ItemContainerGenerator.StatusChanged -= OnStatusChanged;
                        }
                    }
                }

                // A hidden control keeps this handler until a status change happens while it is
                // visible.
                itemsControl.ItemContainerGenerator.StatusChanged += OnStatusChanged;
            }
        }

        private static void OnGridItemsSourceChanged(object e, System.EventArgs f)
        {
            if (e is RadGridView radGridView)
            {
                // A hidden grid is not scrolled, and unlike the ItemsControl path no later retry
                // is set up.
                if (radGridView.IsVisible)
                    radGridView.ScrollIndexIntoView(0);
            }
        }
    }
}
