/*
 * Dialog for choosing a cookbook and a scope, where the scope is a preset filter or whatever
 * scopePanel reports as selected. Scope follows the panel's ItemSelected event, and after the
 * panel's categories change the matching tree item is selected again. The cookbook can be changed
 * from a menu rebuilt on each opening, and OK or Cancel closes with DialogResult true or false.
 */
using System;
using System.Linq;
using System.Windows;
using Paprika.Shared.Models;
using Telerik.Windows;
using Telerik.Windows.Controls;

namespace Recipes
{
    public partial class CookbookPickerWindow : DialogWindow
    {
        private Cookbook cookbook;
        private object scope;

        public Cookbook Cookbook
        {
            get
            {
                return cookbook;
            }
            private set
            {
                cookbook = value;
            }
        }

        public object Scope
        {
            get
            {
                return scope;
            }
            private set
            {
                scope = value;
            }
        }

        public CookbookPickerWindow(Cookbook cookbook, object scope)
        {
            Configure(Strings.Categories, 360, 520);
            ResizeMode = ResizeMode.CanResizeWithGrip;
            // Named controls exist only after InitializeComponent, so automation ids and panel
            // setup come after it.
            InitializeComponent();
            AutomationExtensions.SetAutomationId(cancelButton, ResourceStrings.Lookup(94869));
            AutomationExtensions.SetAutomationId(okButton, ResourceStrings.Lookup(167227));
            AutomationExtensions.SetAutomationId(scopePanel, ResourceStrings.Lookup(167374));
            AutomationExtensions.SetAutomationId(CookbooksButton, ResourceStrings.Lookup(176043));
            Cookbook = cookbook;
            Scope = scope;
            scopePanel.ScopeCookbook = cookbook;
            scopePanel.Presets = new System.Collections.Generic.List<RecipeFilter2>()
            {
                RecipeFilter2.All,
                RecipeFilter2.Easy,
                RecipeFilter2.Medium,
                RecipeFilter2.Hard,
                RecipeFilter2.Quick
            };
            scopePanel.ItemSelected += OnScopeItemSelected;
            scopePanel.CategoriesChanged += OnCategoriesChanged;
            
            // contentGrid and scopeBorder are shown only when the store has more than one
            // cookbook.
            var many = Stores.Cookbooks.FetchCookbooks().Count() > 1;
            UIElementExtensions.SetVisible(contentGrid, many);
            UIElementExtensions.SetVisible(scopeBorder, many);
            CookbooksButton.Content = cookbook.DisplayName;
        }

        private void OnScopeItemSelected(object sender, object item)
        {
            Scope = item;
        }

        private void OnCategoriesChanged(object sender, EventArgs e)
        {
            // Returns when the current Scope has no item in the changed tree, leaving the
            // selection as it is.
            CategoryItem item = scopePanel.FindCategoryFor(Scope);
            if (item == null)
                return;
            scopePanel.categoryTree.SelectedItem = item;
        }

        private void OnOkClick(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void OnCookbooksMenuOpened(object sender, RoutedEventArgs e)
        {
            var h = CookbooksMenu;
            ContextMenuExtensions.ClearItems(h);
            // Rebuilt from the store on each opening; each item is tagged with its cookbook and
            // gets a flag for whether its Uid matches the current cookbook.
            foreach (var cookbook in Stores.Cookbooks.FetchCookbooks())
                ContextMenuExtensions.AddMenuItem(h, cookbook.DisplayName, null, cookbook, true, cookbook.Uid == Cookbook.Uid, true);
        }

        private void OnCookbookMenuItemClick(object sender, RadRoutedEventArgs e)
        {
            var t = (e.OriginalSource as RadMenuItem)?.Tag as Cookbook;
            // Clicks without a cookbook tag, or on the current cookbook, do nothing.
            if (t == null || t.Uid == Cookbook.Uid) return;
            SwitchCookbook(t);
        }

        private void SwitchCookbook(Cookbook cookbook)
        {
            Cookbook = cookbook;
            // A preset scope carries over to the new cookbook; any other scope is reset to All
            // before the panel is rescoped.
            if (!(Scope is RecipeFilter2))
                Scope = RecipeFilter2.All;
            CookbooksButton.Content = cookbook.DisplayName;
            scopePanel.ScopeToCookbook(cookbook);
        }
    }
}
