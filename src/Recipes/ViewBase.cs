/*
 * A base UserControl for views that wires lifecycle handlers outside the designer, remembers the
 * Window it loads into to hear that window closing, and owns an optional RadWindow and a busy
 * indicator. Unload detaches from the window, closes the hosted RadWindow and stops the busy
 * indicator, so subclasses overriding ControlLoaded or ControlUnloaded need to call the base
 * method.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Telerik.Windows.Controls;
namespace Recipes {
    public class ViewBase : System.Windows.Controls.UserControl {
        private Telerik.Windows.Controls.RadWindow radWindow;
        private System.Windows.Window ownerWindow;
        private ProgressWindow busyIndicator;
        public RecipeEditHost ParentHost {
            get {
                // Walks up the visual parents on every read and returns the nearest
                // RecipeEditHost, or null when there is none or the control is not in a visual
                // tree.
                for (System.Windows.DependencyObject parent = System.Windows.Media.VisualTreeHelper.GetParent((System.Windows.DependencyObject)this); (object)parent != null; parent = System.Windows.Media.VisualTreeHelper.GetParent(parent)) {
                    RecipeEditHost host = (object)parent as RecipeEditHost;
                    if ((object)host != null) {
                        return host;
                    }
                }
                return null;
            }
        }
        public Telerik.Windows.Controls.RadWindow HostRadWindow {
            get {
                return radWindow;
            }
            set {
                radWindow = value;
            }
        }
        public System.Windows.Window HostWindow {
            get {
                return ownerWindow;
            }
            set {
                ownerWindow = value;
            }
        }
        public ViewBase() {
            if (!System.ComponentModel.DesignerProperties.GetIsInDesignMode((System.Windows.DependencyObject)this)) {
                base.Initialized += new System.EventHandler(ControlInitialized);
                base.Loaded += new System.Windows.RoutedEventHandler(ControlLoaded);
                base.Unloaded += new System.Windows.RoutedEventHandler(ControlUnloaded);
            }
        }
        protected bool IsBusy {
            get {
                // True from StartBusy until StopBusy clears the field.
                return (object)busyIndicator != null;
            }
        }
        protected void StartBusy(string message) {
            // Only the first call creates the indicator; a second call while busy ignores its
            // message.
            if ((object)busyIndicator == null) {
                busyIndicator = ProgressWindow.Create(this, message);
            }
        }
        protected void StopBusy() {
            if ((object)busyIndicator != null) {
                // The field is cleared whether or not an indicator existed, so calling StopBusy
                // when not busy does nothing.
                busyIndicator.RequestClose();
            }
            busyIndicator = null;
        }
        protected virtual void ControlInitialized(object sender, System.EventArgs e) {
        }
        protected virtual void ControlLoaded(object sender, System.Windows.RoutedEventArgs e) {
            // GetWindow returns null when there is no Window ancestor, and then no closing handler
            // is attached.
            System.Windows.Window window = System.Windows.Window.GetWindow((System.Windows.DependencyObject)this);
            if ((object)window != null) {
                window.Closing += new System.ComponentModel.CancelEventHandler(WindowClosing);
                HostWindow = window;
            }
        }
        protected virtual void ControlUnloaded(object sender, System.Windows.RoutedEventArgs e) {
            if ((object)HostWindow != null) {
                // A new delegate for the same method matches the one added on load, so the handler
                // is detached.
                HostWindow.Closing -= new System.ComponentModel.CancelEventHandler(WindowClosing);
                HostWindow = null;
            }
            if ((object)HostRadWindow != null) {
                ((Telerik.Windows.Controls.WindowBase)HostRadWindow).Close();
                HostRadWindow = null;
            }
            StopBusy();
        }
        /// <summary>
        /// Subclasses can override this to react to the host window closing, for example by setting
        /// e.Cancel.
        /// </summary>
        protected virtual void WindowClosing(object sender, System.ComponentModel.CancelEventArgs e) {
        }
    }
}
