/*
 * A view that shows one child control per key inside ContentPanel, building each control on first
 * request through the overridable CreateControl and keeping it in ControlCache. Switching
 * collapses the current control and either makes the new one visible or adds it to the panel, so
 * controls stay in the panel and keep their state while hidden. ContentPanel must be set before
 * Show2 is called.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;
namespace Recipes {
    public class KeyedPanelSwitcher<TKey> : ViewBase where TKey : struct {
        protected System.Nullable<TKey> SelectedKey;
        private System.Windows.Controls.Panel contentPanel;
        protected System.Windows.Controls.Panel ContentPanel {
            get {
                return contentPanel;
            }
            set {
                contentPanel = value;
            }
        }
        protected void Show2(TKey key) {
            // Boxing the nullable gives the boxed key when one is selected and null otherwise, so
            // showing the selected key again returns early and the first call always proceeds.
            if (key.Equals((object)SelectedKey)) {
                return;
            }
            using (ProfileScope scope = Profiler.Begin2(ResourceStrings.Lookup(173066), key.ToString())) {
                if (SelectedKey.HasValue) {
                    GetOrCreateControl(SelectedKey.Value).Visibility = System.Windows.Visibility.Collapsed;
                }
                System.Windows.UIElement control = GetOrCreateControl(key);
                // A control is added to the panel the first time it is shown; after that only its
                // Visibility changes.
                if (ContentPanel.Children.Contains(control)) {
                    control.Visibility = System.Windows.Visibility.Visible;
                } else {
                    ContentPanel.Children.Add(control);
                }
                SelectedKey = new System.Nullable<TKey>(key);
            }
        }
        protected System.Windows.UIElement GetOrCreateControl(TKey key) {
            // A cached control is returned as is; otherwise CreateControl builds one inside a
            // profiling scope and it is stored under the key, so later calls for that key reuse
            // it.
            System.Windows.UIElement control = DictionaryExtensions.GetValueOrNull<TKey, System.Windows.UIElement>(ControlCache, key);
            if ((object)control != null) {
                return control;
            }
            using (ProfileScope scope = Profiler.Begin2(ResourceStrings.Lookup(173113), key.ToString())) {
                control = CreateControl(key);
            }
            ControlCache[key] = control;
            return control;
        }
        /// <summary>
        /// Goes through GetOrCreateControl, but Show2 has already cached the control for any
        /// selected key, so reading this does not build one.
        /// </summary>
        protected System.Windows.UIElement CurrentControl {
            get {
                if (SelectedKey.HasValue) {
                    return GetOrCreateControl(SelectedKey.Value);
                }
                return null;
            }
        }
        /// <summary>
        /// Subclasses must override this; the base version throws NotImplementedException.
        /// </summary>
        protected virtual System.Windows.UIElement CreateControl(TKey key) {
            throw new System.NotImplementedException(ResourceStrings.Lookup(173092));
        }
        protected System.Collections.Generic.Dictionary<TKey, System.Windows.UIElement> ControlCache = new System.Collections.Generic.Dictionary<TKey, System.Windows.UIElement>();
    }
}
