/*
 * Attached property that hides a theme's focus brush unless focus came from the keyboard. Enabling
 * it hooks the focus events and clears the brush locally, keyboard focus removes that local value
 * so the theme brush shows, and losing focus hides the brush again.
 */
using System.Windows;
using System.Windows.Input;
using Telerik.Windows.Controls.Theming.Helpers;

namespace Recipes
{
    public static class KeyboardFocusVisuals
    {
        public static bool GetKeyboardOnly(DependencyObject obj)
        {
            return (bool)obj.GetValue(KeyboardOnlyProperty);
        }

        public static void SetKeyboardOnly(DependencyObject obj, bool value)
        {
            obj.SetValue(KeyboardOnlyProperty, value);
        }

        private static void OnKeyboardOnlyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var element = d as UIElement;
            if (element == null)
            {
                return;
            }

            // Detaching first keeps handlers from doubling when the value is set true repeatedly,
            // and leaves none attached after switching to false.
            element.GotKeyboardFocus -= OnGotKeyboardFocus;
            element.LostKeyboardFocus -= OnLostKeyboardFocus;
            if ((bool)e.NewValue)
            {
                element.GotKeyboardFocus += OnGotKeyboardFocus;
                element.LostKeyboardFocus += OnLostKeyboardFocus;
                HideFocusBrush(element);
                return;
            }

            // Removing the local value restores the theme's brush.
            element.ClearValue(ThemeHelper.FocusBrushProperty);
        }

        private static void OnGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Keyboard focus events bubble up from descendants, so only focus that lands on the
            // element itself counts.
            if (e.NewFocus != sender)
            {
                return;
            }

            if (InputManager.Current.MostRecentInputDevice is KeyboardDevice)
            {
                ((DependencyObject)sender).ClearValue(ThemeHelper.FocusBrushProperty);
                return;
            }

            // Focus from any other input device keeps the brush hidden.
            HideFocusBrush((DependencyObject)sender);
        }

        private static void OnLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (e.OldFocus == sender)
            {
                HideFocusBrush((DependencyObject)sender);
            }
        }

        private static void HideFocusBrush(DependencyObject element)
        {
            // A local null overrides the theme-supplied brush.
            element.SetValue(ThemeHelper.FocusBrushProperty, null);
        }

        public static readonly DependencyProperty KeyboardOnlyProperty = DependencyProperty.RegisterAttached(
            ResourceStrings.Lookup(86651),
            typeof(bool),
            typeof(KeyboardFocusVisuals),
            new PropertyMetadata(false, OnKeyboardOnlyChanged));
    }
}
