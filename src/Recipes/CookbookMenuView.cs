/*
 * Shows the active cookbook's name on a button and offers a menu to switch cookbooks, open a
 * sharing or purchase window, or manage cookbooks. The view subscribes to CookbookHolder messages
 * while loaded, so the button text follows any published selection, including the ones it
 * publishes itself. Opening the cookbooks menu rebuilds its items from the store each time,
 * tagging each item with either a Cookbook or a command value. A click handler then dispatches on
 * that tag. A separate sort menu checks the item whose tag matches the stored category sort order
 * and forwards clicks to the host.
 */
using Paprika.Shared.Models;
using System.Windows;
using Telerik.Windows;
using Telerik.Windows.Controls;

namespace Recipes;

public partial class CookbookMenuView : ViewBase
{
    /// <summary>
    /// InitializeComponent must run first because it creates the named controls that get automation
    /// ids here.
    /// </summary>
    public CookbookMenuView()
    {
        InitializeComponent();
        AutomationExtensions.SetAutomationId(CookbooksButton, DesignStrings.StyleCookbooksButton);
        AutomationExtensions.SetAutomationId(CloseButton, DesignStrings.StyleNextUnratedButton);
        AutomationExtensions.SetAutomationId(CookbookHost, DesignStrings.StyleActiveCookbookDropDown);
    }

    protected override void ControlLoaded(object? sender, System.Windows.RoutedEventArgs e)
    {
        base.ControlLoaded(sender, e);
        // This subscription is paired with the unsubscribe on unload, so the handler only runs
        // while the view is loaded.
        MessageBus.Instance.Subscribe<CookbookHolder>(_Cookbook_SelectedMessage);
    }

    protected override void ControlUnloaded(object? sender, System.Windows.RoutedEventArgs e)
    {
        base.ControlUnloaded(sender, e);
        MessageBus.Instance.Unsubscribe<CookbookHolder>(_Cookbook_SelectedMessage);
    }

    private void _Cookbook_SelectedMessage(CookbookHolder message)
    {
        CookbooksButton.Content = message.Cookbook.DisplayName;
    }

    private void CloseButtonClicked(object? sender, System.Windows.RoutedEventArgs e)
    {
        CookbookHost.CreateCategory(false);
    }

    private void CookbooksMenu_Opened(object? sender, System.Windows.RoutedEventArgs e)
    {
        // The list is cleared and rebuilt on every open, so it reflects the current store contents
        // and the current active cookbook.
        ContextMenuExtensions.ClearItems(CookbooksMenu);
        Cookbook? activeCookbook = CookbookHost.Cookbook;
        foreach (Cookbook cookbook in Stores.Cookbooks.FetchCookbooks())
        {
            // Each item carries its Cookbook as the tag and is checked when its Uid matches the
            // active one. With no active cookbook, no item is checked.
            ContextMenuExtensions.AddMenuItem(CookbooksMenu, cookbook.DisplayName, null, cookbook, true, cookbook.Uid == activeCookbook?.Uid, true);
        }
        ContextMenuExtensions.AddSeparator(CookbooksMenu);
        // The extra command appears when there is no active cookbook or the active one reports
        // IsNotOwned. With a null cookbook, the formatted text gets an empty name.
        if ((activeCookbook?.IsNotOwned ?? true))
        {
            ContextMenuExtensions.AddMenuItem(CookbooksMenu, string.Format(Strings.SearchRecentText, activeCookbook?.DisplayName), null, CookbookMenuCommand.EditCurrent, false, false, true);
        }
        ContextMenuExtensions.AddMenuItem(CookbooksMenu, Strings.ManageCookbooks, null, CookbookMenuCommand.ManageCookbooks, false, false, true);
    }

    private async void CookbooksMenu_ItemClick(object? sender, Telerik.Windows.RadRoutedEventArgs e)
    {
        // The clicked item's Tag decides the action: a Cookbook selects it, and a
        // CookbookMenuCommand runs that command.
        if (e.OriginalSource is Telerik.Windows.Controls.RadMenuItem item)
        {
            if (item.Tag is Cookbook cookbook)
            {
                SelectCookbook(cookbook);
            }
            else if (item.Tag is CookbookMenuCommand option)
            {
                if (option == CookbookMenuCommand.EditCurrent)
                {
                    // With access, the sharing dialog is awaited modally. Without it, a purchase
                    // window is shown non-modally.
                    if (PurchaseAccess.HasAccess(SearchResultKind.Other))
                    {
                        ShareRecipesDialog window = new(CookbookHost.Cookbook)
                        {
                            Owner = Window.GetWindow(this)
                        };
                        _ = await window.ShowDialogAsync();
                    }
                    else
                    {
                        PurchaseWindow window = new(Stage.Second, false, SearchResultKind.Other, null, false)
                        {
                            Owner = Window.GetWindow(this)
                        };
                        window.Show();
                    }
                }
                else if (option == CookbookMenuCommand.ManageCookbooks)
                {
                    CookbookDialog window = new()
                    {
                        Owner = Window.GetWindow(this)
                    };
                    _ = await window.ShowDialogAsync();
                    // Once the dialog closes, the button is refreshed from the host's current
                    // cookbook.
                    UpdateCookbooksButtonContent();
                }
            }
        }
    }

    private void SelectCookbook(Cookbook cookbook)
    {
        // Do nothing if selecting the same cookbook that is already active
        if (cookbook.Uid == CookbookHost.Cookbook?.Uid)
        {
            return;
        }
        // The new Uid is stored before the message is published, so subscribers see the setting
        // already updated.
        AppSettings2.SelectedCookbook2 = cookbook.Uid;
        MessageBus.Instance.Publish(new CookbookHolder(cookbook));
        UpdateCookbooksButtonContent();
    }

    private void SortCategoriesMenu_Opened(object? sender, System.Windows.RoutedEventArgs e)
    {
        NameSortKind currentSortOrder = (NameSortKind)AppSettings2.CategorySortOrder2;
        foreach (Telerik.Windows.Controls.RadMenuItem item in CookbookMenuGroup.Items)
        {
            // Every item in the group must carry a NameSortKind tag, or this cast throws. Exactly
            // the matching item ends up checked.
            NameSortKind itemSortOrder = (NameSortKind)item.Tag;
            item.IsChecked = (currentSortOrder == itemSortOrder);
        }
    }

    private void SortCategoriesMenuItem_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        Telerik.Windows.Controls.RadMenuItem item = (Telerik.Windows.Controls.RadMenuItem)sender;
        CookbookHost.SetSortMode((NameSortKind)item.Tag);
    }

    private void UpdateCookbooksButtonContent()
    {
        CookbooksButton.Content = CookbookHost.Cookbook.DisplayName;
    }

    /// <summary>
    /// These values are used as menu item tags, so they can be told apart from Cookbook tags in the
    /// click handler.
    /// </summary>
    private enum CookbookMenuCommand
    {
        EditCurrent = 0,
        ManageCookbooks = 1,
    }
}
