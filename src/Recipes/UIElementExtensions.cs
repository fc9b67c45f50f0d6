/*
 * Visibility shortcuts and dialog helpers for UI elements; each dialog helper parents its dialog
 * to the window containing the element, which is null when the element is not in a window.
 */
using System.Threading.Tasks;
using System.Windows;

namespace Recipes
{
    public static class UIElementExtensions
    {
        /// <summary>
        /// False collapses the element rather than hiding it, so it gives up its layout space.
        /// </summary>
        public static void SetVisible(this UIElement element, bool visible)
        {
            element.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }

		public static void Show(this UIElement element)
		{
			element.Visibility = Visibility.Visible;
		}

		public static void Hide(this UIElement element)
		{
			element.Visibility = Visibility.Collapsed;
		}

		public static void ShowMessage(this UIElement element, string message, string title = null)
		{
			Window parent = Window.GetWindow(element);
			MessageDialogs.ShowSimpleAlert(message, title, parent);
		}

		/// <summary>
		/// Null labels are passed through unchanged to MessageDialogs.ConfirmAsync.
		/// </summary>
		public static Task<bool> ConfirmAsync(this UIElement element, string message, string title, string yesLabel = null, string noLabel = null)
		{
			Window parent = Window.GetWindow(element);
			return MessageDialogs.ConfirmAsync(message, title, parent, yesLabel, noLabel);
		}

		public static void ShowWarning(this UIElement element, string message, string title, string ok = null)
		{
			Window parent = Window.GetWindow(element);
			MessageDialogs.ShowAlert(message, title, ok, parent);
		}

        /// <summary>
        /// Unlike ShowWarning, returns the task from ShowAlertAsync so callers can await the
        /// dialog.
        /// </summary>
        public static Task ShowInfoAsync(this UIElement element, string message, string title, string ok = null)
        {
            Window parent = Window.GetWindow(element);
            return MessageDialogs.ShowAlertAsync(message, title, ok, parent);
        }
    }
}
