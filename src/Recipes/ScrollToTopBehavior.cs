/*
 * An attached boolean property that, when turned on, watches the ItemsSource of an ItemsControl or
 * a RadGridView and scrolls back to the first item whenever that source is replaced. Turning it
 * off removes the watcher. The target is checked as an ItemsControl first and as a RadGridView
 * only otherwise, and each kind gets its own handler.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.ComponentModel;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;

namespace Recipes {
    public static class ScrollToTopBehavior {
        public static readonly DependencyProperty ScrollToTopProperty = DependencyProperty.RegisterAttached(ResourceStrings.Lookup(168408), typeof(bool), typeof(ScrollToTopBehavior), new UIPropertyMetadata(false, new PropertyChangedCallback(OnScrollToTopChanged)));
        public static bool GetScrollToTop(DependencyObject obj) { return (bool)obj.GetValue(ScrollToTopProperty); }
        public static void SetScrollToTop(DependencyObject obj, bool value) { obj.SetValue(ScrollToTopProperty, value); }

        private static void OnScrollToTopChanged(DependencyObject target, DependencyPropertyChangedEventArgs e) {
            if (target is ItemsControl ic) {
                var dpd = DependencyPropertyDescriptor.FromProperty(ItemsControl.ItemsSourceProperty, typeof(ItemsControl));
                if (dpd != null) {
                    // The removal works with a new delegate because delegates for the same static
                    // method compare equal.
                    if ((bool)e.NewValue) {
                        dpd.AddValueChanged(ic, new EventHandler(OnItemsSourceChanged));
                        return;
                    }
                    dpd.RemoveValueChanged(ic, new EventHandler(OnItemsSourceChanged));
                    return;
                }
            } else if (target is RadGridView gv) {
                var dpd = DependencyPropertyDescriptor.FromProperty(DataControl.ItemsSourceProperty, typeof(RadGridView));
                if (dpd != null) {
                    if ((bool)e.NewValue) {
                        dpd.AddValueChanged(gv, new EventHandler(OnGridItemsSourceChanged));
                        return;
                    }
                    dpd.RemoveValueChanged(gv, new EventHandler(OnGridItemsSourceChanged));
                }
            }
        }
        /// <summary>
        /// Right after a source change the item containers do not exist yet, so scrolling waits for
        /// the generator to report ContainersGenerated. The handler removes itself only once it has
        /// scrolled, so while the control is hidden it stays subscribed, and every further source
        /// change adds another handler.
        /// </summary>
        private static void OnItemsSourceChanged(object sender, EventArgs e)
        {
            var ic = sender as ItemsControl;
            EventHandler temp = null;
            temp = (d, h) => {
                if (ic.IsVisible && ic.ItemContainerGenerator.Status == GeneratorStatus.ContainersGenerated) {
                    // Find first ScrollViewer that control has and scroll it to top
                    ic.FindChildByType<ScrollViewer>()?.ScrollToTop();
                    ic.ItemContainerGenerator.StatusChanged -= temp;
                }
            };
            ic.ItemContainerGenerator.StatusChanged += temp;
        }
        private static void OnGridItemsSourceChanged(object sender, EventArgs e) {
            var gv = sender as RadGridView;
            // A hidden grid is skipped, not scrolled later.
            if (gv.IsVisible)
                gv.ScrollIndexIntoView(0);
        }
    }
}
