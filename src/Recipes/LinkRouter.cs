using System.Windows;

namespace Recipes
{
    /// <summary>
    /// Checks whether a feature may be used, opening the purchase window or the
    /// message dialog when it may not. Returns true only when the feature may be used,
    /// so the caller can continue with its normal operation.
    /// </summary>
    internal static class LinkRouter
    {
        /// <summary>
        /// Returns true when the feature may be used.
        /// </summary>
        public static bool HandleLink(DependencyObject owner, SearchResultKind purchase, System.Action onClose = null)
        {
            // Only Manual and Sorted block the feature. Any other access state lets it be used.
            ListPresentation availability = PurchaseAccess.GetAccessState(purchase);
            if (availability == ListPresentation.Manual)
            {
                NavigationHelper.ShowDestination(owner, purchase);
                return false;
            }

            if (availability == ListPresentation.Sorted)
            {
                // Show is modeless, so this returns false at once, without waiting for the dialog
                // to close. Work that depends on a later sign-in belongs in onClose.
                new MessageDialog(purchase, onClose) { Owner = NavigationHelper.FindOwnerWindow(owner) }.Show();
                return false;
            }

            return true;
        }
    }
    /// <summary>
    /// Checks whether a cookbook or a destination may be used, opening the purchase
    /// window when it may not, and finds the window that owns a dialog.
    /// </summary>
    internal static class NavigationHelper
    {
        /// <summary>
        /// Returns true when the cookbook may be used.
        /// </summary>
        public static bool RequireCookbook(DependencyObject owner, string fullName, string templateName = null)
        {
            if (PurchaseAccess.CanUseCookbook(fullName, templateName))
                return true;

            ShowDestination(owner, SearchResultKind.Cookbooks);
            return false;
        }

        /// <summary>
        /// Returns true when the destination may be used.
        /// </summary>
        public static bool RequireDestination(DependencyObject owner, Aisle2 source, string fullName = null)
        {
            if (PurchaseAccess.CanUseRecipe(source, fullName))
                return true;

            ShowDestination(owner, SearchResultKind.Step);
            return false;
        }

        public static void ShowDestination(DependencyObject owner, SearchResultKind purchase)
        {
            new PurchaseWindow(Stage.Second, false, purchase, null, false) { Owner = FindOwnerWindow(owner) }.Show();
        }

        /// <summary>
        /// A RadWindow is not a WPF Window, so Window.GetWindow would miss it. That is why this
        /// returns ContentControl. GetWindow can also give null, leaving the dialog without an
        /// owner.
        /// </summary>
        public static System.Windows.Controls.ContentControl FindOwnerWindow(DependencyObject owner)
        {
            if (owner is Telerik.Windows.Controls.RadWindow radWindow)
                return radWindow;

            return Window.GetWindow(owner);
        }

        public static Paprika.Windows.Views.Icon CreateIcon()
        {
            return new Paprika.Windows.Views.Icon
            {
                Source = ResourceStrings.Lookup(169973),
                Width = 16,
                Height = 16
            };
        }
    }
}
