/*
 * Hosts the application's section panes and drives them from a tree of three groups: fixed views,
 * pinned recipes and timers. On initialization the groups are built, Grid becomes the pane host,
 * the Recipes pane is shown, the tree highlight is synced, and a message-bus subscription lets
 * other code request navigation. PreviewSelected intercepts clicks on entries that are not
 * sections and acts on them (opening a recipe or a timer dialog), while Selected switches panes
 * for section entries. SyncNavigation re-highlights the entry for SelectedSection after pane
 * changes made in code, and the split view's state is restored on load and saved on window close.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Paprika.Shared;
using Paprika.Shared.Models;
using Paprika.Windows.Browser;
using Paprika.Windows.Groceries;
using Paprika.Windows.Meals;
using Paprika.Windows.Menus;
using Paprika.Windows.Pantry;
using Paprika.Windows.Recipes;
using Paprika.Windows.Timers;
using Telerik.Windows;
using Telerik.Windows.Controls;
using ComponentModelCancelEventArgs = System.ComponentModel.CancelEventArgs;

namespace Paprika.Windows.Navigation
{
    public partial class NavigationView : SectionHostView<Section>, IPrintable
    {
        /// <summary>
        /// Holds the groups in a fixed order; SyncNavigation relies on the views group being first.
        /// </summary>
        private readonly ObservableCollection<NavigationGroup> _items =
            new ObservableCollection<NavigationGroup>();

        public NavigationView()
        {
            InitializeComponent();
        }

        protected override void ControlInitialized(object sender, EventArgs e)
        {
            base.ControlInitialized(sender, e);
            // The tree must be populated before SyncNavigation runs, because SyncNavigation reads
            // TreeView.Items[0].
            AddSections();
            PaneHost = Grid;
            ShowPane(Section.Recipes);
            SyncNavigation();
            // Any NavigationRequest published on the bus from elsewhere in the app is routed to
            // Navigate.
            global::Recipes.MessageBus.Instance.Subscribe<NavigationRequest>(Navigate);
        }

        protected override void ControlLoaded(object sender, RoutedEventArgs e)
        {
            base.ControlLoaded(sender, e);
            // Reads back the state stored under the same key in WindowClosing.
            RuntimeState.Instance.RestoreProperty(RuntimeState.Key.NavSplitViewState, SplitView);
        }

        protected override void WindowClosing(object sender, ComponentModelCancelEventArgs e)
        {
            base.WindowClosing(sender, e);
            // Stores the state that ControlLoaded restores on the next load.
            RuntimeState.Instance.SaveProperty(RuntimeState.Key.NavSplitViewState, SplitView);
        }

        private void AddSections()
        {
            NavigationGroup section = new NavigationGroup
            {
                Name = Properties.Resources.Views.ToUpper(),
                Items = new ObservableCollection<object>
                {
                    new NavigationSection
                    {
                        // Starts selected, matching the Recipes pane shown first in
                        // ControlInitialized.
                        Name = Properties.Resources.Recipes,
                        Section = Section.Recipes,
                        IsSelected = true,
                        Icon = Icons.Code[Icons.Member.Books]
                    },
                    new NavigationSection
                    {
                        Name = Properties.Resources.Browser,
                        Section = Section.Browser,
                        Icon = Icons.Code[Icons.Member.Browser]
                    },
                    new NavigationSection
                    {
                        Name = Properties.Resources.Groceries,
                        Section = Section.Groceries,
                        Icon = Icons.Code[Icons.Member.Cart]
                    },
                    new NavigationSection
                    {
                        Name = Properties.Resources.Pantry,
                        Section = Section.Pantry,
                        Icon = Icons.Code[Icons.Member.Cabinet]
                    },
                    new NavigationSection
                    {
                        Name = Properties.Resources.Meals,
                        Section = Section.Meals,
                        Icon = Icons.Code[Icons.Member.Meals]
                    },
                    new NavigationSection
                    {
                        Name = Properties.Resources.Menus,
                        Section = Section.Menus,
                        Icon = Icons.Code[Icons.Member.RecipeBook]
                    }
                }
            };
            // Added first, so it sits at index 0, where SyncNavigation looks.
            _items.Add(section);
            NavigationGroup section1 = new NavigationGroup
            {
                Name = Properties.Resources.Pinned.ToUpper(),
                Items = StateManager.Instance.Items
            };
            // Items is StateManager's own collection instance, so pins and unpins made there
            // appear in this group directly.
            _items.Add(section1);
            NavigationGroup timers = new NavigationGroup
            {
                Name = Properties.Resources.Timers.ToUpper(),
                Items = new TimerViewSource()
            };
            // TimerViewSource supplies the timer entries; PreviewSelected handles its
            // TimerViewModel and AddTimerButton items.
            _items.Add(timers);
            // Binding the tree here makes the three groups its top-level items.
            TreeView.ItemsSource = _items;
        }

        private void Selected(object sender, SelectionChangedEventArgs e)
        {
            // Only section entries switch panes; pinned recipes and timers are handled in
            // PreviewSelected and yield null here.
            NavigationSection section = TreeView.SelectedItem as NavigationSection;

            if (section != null)
            {
                ShowPane(section.Section);
            }
        }

        private void Navigate(NavigationRequest request)
        {
            // Showing the pane and then syncing keeps the tree highlight on the section reached by
            // a request made in code.
            ShowPane(request.Section);
            SyncNavigation();

            // Only the Browser and Recipes sections get extra handling; for the Recipes section a
            // clipper request also refreshes the Recipes pane.
            if (request.Section == Section.Browser)
            {
                // CreateControl wraps BrowserView in a PaneWindow, which is why this cast holds
                // for the Browser section.
                BrowserView browserView = ((PaneWindow) GetPane(Section.Browser)).View as BrowserView;
                string url = request.Url;

                // A URL takes precedence over Create; with neither set, the browser is only shown.
                if (url != null)
                {
                    browserView.Navigate(url);
                }
                else if (request.Create)
                {
                    browserView.Create();
                }
            }
            else if (request.Section == Section.Recipes && request.IsClipper)
            {
                ((PaneWindow) GetPane(Section.Recipes)).Refresh(null, false);
            }
        }

        public bool CanPrint
        {
            get
            {
                // Delegates to the active child pane; yields false when there is no child or it is
                // not IPrintable.
                return (Child as IPrintable)?.CanPrint ?? false;
            }
        }

        public void Print()
        {
            (Child as IPrintable)?.Print();
        }

        private void SyncNavigation()
        {
            // Only the views group is searched, so pinned recipes and timers are never highlighted
            // here.
            NavigationGroup group = TreeView.Items[0] as NavigationGroup;

            foreach (object item in group.Items)
            {
                NavigationSection section = item as NavigationSection;

                if (section == null)
                {
                    continue;
                }

                // With no SelectedSection, the first entry (Recipes) is chosen; for example, if
                // SelectedSection is Meals, the loop passes Recipes, Browser, Groceries and Pantry
                // and selects Meals.
                if (section.Section == SelectedSection || !SelectedSection.HasValue)
                {
                    TreeView.SelectedItem = section;
                    return;
                }
            }
        }

        /// <summary>
        /// Groceries and Pantry are returned without a PaneWindow wrapper, and any other section
        /// value yields null, so callers cast to PaneWindow only for the wrapped sections.
        /// </summary>
        protected override UIElement CreateControl(Section section)
        {
            switch (section)
            {
                case Section.Recipes:
                    return new PaneWindow(new RecipesSplitView());
                case Section.Browser:
                    return new PaneWindow(new BrowserView());
                case Section.Groceries:
                    return new GroceriesSplitView();
                case Section.Pantry:
                    return new PantryView();
                case Section.Meals:
                    return new PaneWindow(new MealsView());
                case Section.Menus:
                    return new PaneWindow(new MenusSplitView());
            }
            return null;
        }

        private void PreviewSelected(object sender, SelectionChangedEventArgs e)
        {
            // An empty AddedItems list, as in a pure deselection, needs no action.
            if (e.AddedItems.Count <= 0)
            {
                return;
            }

            object added = e.AddedItems[0];

            // Entries that are not sections are marked handled, so the tree selection stays on the
            // current section.
            if (!(added is NavigationSection))
            {
                e.Handled = true;
            }

            // A pinned recipe opens in the Recipes pane; SyncNavigation is queued on the
            // dispatcher so that it runs after this selection event completes and re-highlights
            // the Recipes entry.
            if (added is Recipe selectedRecipe)
            {
                ShowPane(Section.Recipes);
                (GetPane(Section.Recipes) as PaneWindow).OpenRecipe(selectedRecipe);
                e.Handled = true;
                Dispatcher.BeginInvoke(new System.Action(SyncNavigation));
                return;
            }

            if (added is TimerViewModel timerViewModel)
            {
                // An existing timer opens in a modal dialog owned by the containing window.
                new TimerDialog
                {
                    Timer = timerViewModel.Timer,
                    Owner = Window.GetWindow(this)
                }.ShowDialog();
            }
            else if (added is AddTimerButton)
            {
                // The add-timer entry opens the same dialog in create mode, with no timer set.
                new TimerDialog
                {
                    Create = true,
                    Owner = Window.GetWindow(this)
                }.ShowDialog();
            }
        }

        private void TreeContextMenuOpening(object sender, RadRoutedEventArgs e)
        {
            // Recipes show only Unpin and timers show only Delete; for any other item the event is
            // marked handled.
            RadTreeViewItem treeItem = ContextMenu.GetClickedElement<RadTreeViewItem>();

            object dataItem = treeItem?.Item;

            if (dataItem is Recipe)
            {
                global::Recipes.UIElementExtensions.SetVisible(UnpinContextMenuItem, true);
                global::Recipes.UIElementExtensions.SetVisible(DeleteContextMenuItem, false);
            }
            else if (dataItem is TimerViewModel)
            {
                global::Recipes.UIElementExtensions.SetVisible(UnpinContextMenuItem, false);
                global::Recipes.UIElementExtensions.SetVisible(DeleteContextMenuItem, true);
            }
            else
            {
                e.Handled = true;
            }
        }

        private void UnpinCommand(object sender, RadRoutedEventArgs e)
        {
            RadTreeViewItem treeItem = ContextMenu.GetClickedElement<RadTreeViewItem>();

            object dataItem = treeItem?.Item;

            if (!(dataItem is Recipe recipe))
            {
                return;
            }

            // A scaled recipe is replaced by a copy loaded fresh by Uid, so StateManager receives
            // that reloaded copy rather than the scaled one.
            if (recipe.IsScaled)
            {
                recipe = Database.Recipes.LoadFresh(recipe.Uid, null);
            }

            StateManager.Instance.Unpin(recipe);
        }

        private void DeleteCommand(object sender, RadRoutedEventArgs e)
        {
            RadTreeViewItem treeItem = ContextMenu.GetClickedElement<RadTreeViewItem>();
            object source = treeItem?.Item;

            // Only timer entries can be deleted; the clicked item of any other type is ignored.
            if (!(source is TimerViewModel timerViewModel))
            {
                return;
            }

            TimerManager.Instance.Remove(timerViewModel.Timer, true);
        }
    }
}
