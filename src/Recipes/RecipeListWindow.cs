/*
 * Finds groups of matching recipes across the chosen cookbooks and lets the user send the extra
 * copies to the trash. The user ticks which fields count for a match and picks cookbooks; the
 * reload button runs ProductGrouping.GroupCookbooks on a background task and turns each group into
 * rows. The first row of a group is marked as its primary and the rest start checked. Any change
 * of fields or cookbooks clears the results, and a generation counter makes an older query that
 * finishes late drop its result. Deleting trashes the checked recipes and rebuilds the groups in
 * memory without a new query.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Paprika.Shared.Models;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using Telerik.Windows.Data;

namespace Recipes;

public partial class RecipeListWindow : DialogWindow
{
    /// <summary>
    /// The rows bound to the grid; this field is always replaced with a new list rather than
    /// changed in place, and the counts and check state are read from it.
    /// </summary>
    private List<RecipeRow> currentRows = new();

    /// <summary>
    /// Custom sorts keyed by the grid column's UniqueName; RecipeGrid_Sorting reuses these
    /// instances and sets their SortDirection each time one is applied.
    /// </summary>
    private readonly Dictionary<string, SortDescriptorBase> sortDescriptors = new()
    {
        [ResourceStrings.Lookup(93372)] = new Telerik.Windows.Data.SortDescriptor<RecipeRow, string>
        {
            SortingExpression = static r => r.Name
        },
        [ResourceStrings.Lookup(92355)] = new Telerik.Windows.Data.SortDescriptor<RecipeRow, RecipeGridPage.SortKey>
        {
            SortingExpression = static r => RecipeGridPage.MakeSortKey(r.Recipe.PrepTime)
        },
        [ResourceStrings.Lookup(92412)] = new Telerik.Windows.Data.SortDescriptor<RecipeRow, RecipeGridPage.SortKey>
        {
            SortingExpression = static r => RecipeGridPage.MakeSortKey(r.Recipe.CookTime)
        },
        [ResourceStrings.Lookup(174653)] = new Telerik.Windows.Data.SortDescriptor<RecipeRow, RecipeGridPage.SortKey>
        {
            SortingExpression = static r => RecipeGridPage.MakeSortKey(r.Recipe.TotalTime)
        },
        [ResourceStrings.Lookup(179645)] = new Telerik.Windows.Data.SortDescriptor<RecipeRow, RecipeGridPage.SortKey>
        {
            SortingExpression = static r => RecipeGridPage.MakeServingsSortKey(r.Recipe)
        },
        [ResourceStrings.Lookup(179164)] = new Telerik.Windows.Data.SortDescriptor<RecipeRow, uint>
        {
            SortingExpression = static r => RecipeGridPage.GetDifficultyUint(r.Recipe)
        },
        [ResourceStrings.Lookup(179155)] = new Telerik.Windows.Data.SortDescriptor<RecipeRow, double>
        {
            SortingExpression = static r => r.Rating
        },
        [ResourceStrings.Lookup(179146)] = new Telerik.Windows.Data.SortDescriptor<RecipeRow, string>
        {
            SortingExpression = static r => r.Source
        },
        [ResourceStrings.Lookup(179141)] = new Telerik.Windows.Data.SortDescriptor<RecipeRow, string>
        {
            SortingExpression = static r => r.Categories
        },
        [ResourceStrings.Lookup(179192)] = new Telerik.Windows.Data.SortDescriptor<RecipeRow, string>
        {
            SortingExpression = static r => r.Cookbook
        },
        [ResourceStrings.Lookup(179185)] = new Telerik.Windows.Data.SortDescriptor<RecipeRow, DateTime?>
        {
            SortingExpression = static r => r.Recipe.Created
        }
    };

    /// <summary>
    /// Tells the empty-state text apart: false means no query has finished since the last reset,
    /// and true means one finished with no rows.
    /// </summary>
    private bool hasLoaded;
    /// <summary>
    /// Filled in WindowLoaded with one checkbox per field; until then GetCheckedFields is empty, so
    /// reloading stays off.
    /// </summary>
    private readonly Dictionary<ExportColumn, CheckBox> fieldCheckBoxes = new();
    /// <summary>
    /// Starts as the current cookbook; OnCookbookChanged only follows cookbook changes while this
    /// list is non-empty.
    /// </summary>
    private System.Collections.Generic.List<Paprika.Shared.Models.Cookbook> selectedCookbooks =
        new() { CookbookManager.Instance.GetCurrentCookbook() };
    // 新しい取得の世代。遅れて終わった旧クエリが画面を上書きするのを防ぐ
    private int loadGeneration;
    /// <summary>
    /// Set while SetCheckedWhere changes many rows, so that Row_PropertyChanged skips its per-row
    /// refresh and the state is recomputed once at the end.
    /// </summary>
    private bool suppressCheckUpdates;
    private RecipeRow contextRow; // ContextMenuOpening で特定した行

    /// <summary>
    /// The grid groups rows by Location; every row in a group has the same Location, so the first
    /// element's value serves as the key that orders groups ascending.
    /// </summary>
    public RecipeListWindow()
    {
        InitializeComponent();

        AutomationExtensions.SetAutomationId(SelectAllCheckBox, ResourceStrings.Lookup(179172));
        AutomationExtensions.SetAutomationId(CookbooksButton, ResourceStrings.Lookup(182447));
        AutomationExtensions.SetAutomationId(CookbooksText, ResourceStrings.Lookup(182108));
        AutomationExtensions.SetAutomationId(DeleteButton, ResourceStrings.Lookup(182095));
        AutomationExtensions.SetAutomationId(EmptyText, ResourceStrings.Lookup(182140));
        AutomationExtensions.SetAutomationId(RecipeGrid, ResourceStrings.Lookup(182129));
        AutomationExtensions.SetAutomationId(ReloadButton, ResourceStrings.Lookup(182119));
        AutomationExtensions.SetAutomationId(CountText, ResourceStrings.Lookup(182041));
        Configure(Strings.CookbookOptionsText, 1220, 620);
        ResizeMode = ResizeMode.CanResize;
        MinWidth = 640;
        MinHeight = 400;
        RecipeGrid.GroupDescriptors.Add(new GroupDescriptor<RecipeRow, string, string>
        {
            GroupingExpression = static r => r.Location,
            GroupSortingExpression = static g => g.ElementAt(0).Location,
            SortDirection = System.ComponentModel.ListSortDirection.Ascending
        });
    }

    /// <summary>
    /// Sorting clicks cycle None, Ascending, Descending and back to None; the built-in sort is
    /// cancelled and only one of the custom descriptors is active at a time. Columns without an
    /// entry fall through to the grid's own sorting.
    /// </summary>
    private void RecipeGrid_Sorting(object sender, GridViewSortingEventArgs e)
    {
        var uniqueName = e.Column.UniqueName;
        if (uniqueName == null || !sortDescriptors.TryGetValue(uniqueName, out var descriptor))
        {
            return;
        }
        e.Cancel = true;
        if (e.OldSortingState == SortingState.None)
        {
            e.NewSortingState = SortingState.Ascending;
        }
        else if (e.OldSortingState == SortingState.Ascending)
        {
            e.NewSortingState = SortingState.Descending;
        }
        else
        {
            e.NewSortingState = SortingState.None;
        }
        // DeferRefresh makes the clear and the add a single refresh, so the grid does not briefly
        // show an unsorted view.
        using (RecipeGrid.DeferRefresh())
        {
            RecipeGrid.SortDescriptors.Clear();
            if (e.NewSortingState != SortingState.None)
            {
                descriptor.SortDirection = e.NewSortingState == SortingState.Ascending
                    ? ListSortDirection.Ascending
                    : ListSortDirection.Descending;
                RecipeGrid.SortDescriptors.Add(descriptor);
            }
        }
    }

    protected override void WindowLoaded(object sender, RoutedEventArgs e)
    {
        base.WindowLoaded(sender, e);
        var expanded = ProductGrouping.SelectedFields();
        foreach (var route in ProductFieldExtensions.AllFields)
        {
            // IsChecked is set in the initializer before the handlers are attached, so restoring
            // the saved selection does not save it again or reset the results.
            var check = new CheckBox
            {
                Content = ProductFieldExtensions.GetTitle(route),
                IsChecked = expanded.Contains(route),
                Margin = new Thickness(0, 0, 14, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            check.Checked += FieldCheckBox_Changed;
            check.Unchecked += FieldCheckBox_Changed;
            fieldCheckBoxes[route] = check;
            CookbookPanel.Children.Add(check);
        }
        // The subscription is removed in WindowUnloaded, so cookbook messages stop reaching this
        // window once it unloads.
        MessageBus.Instance.Subscribe<CookbookHolder>(OnCookbookChanged);
        UpdateCookbooksText();
        UpdateReloadButton();
        UpdateResultsView();
    }

    protected override void WindowUnloaded(object sender, RoutedEventArgs e)
    {
        base.WindowUnloaded(sender, e);
        MessageBus.Instance.Unsubscribe<CookbookHolder>(OnCookbookChanged);
    }

    private ISet<ExportColumn> GetCheckedFields() => fieldCheckBoxes.Where(static v => v.Value.IsChecked == true).Select(static v => v.Key).ToHashSet();

    /// <summary>
    /// Saves the field choice and throws away the current results, since they were grouped by the
    /// old set of fields.
    /// </summary>
    private void FieldCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        ProductGrouping.SaveSelectedFields(GetCheckedFields());
        ResetResults();
    }

    private async void CookbooksButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new CookbookSelectionWindow { SelectedCookbooks = selectedCookbooks, Owner = this };
        // The selection only changes when the dialog returns true; a cancelled dialog keeps the
        // current cookbooks.
        if (await dialog.ShowDialogAsync() == true)
        {
            SetCookbooks(dialog.SelectedCookbooks);
        }
    }

    private void OnCookbookChanged(CookbookHolder message)
    {
        // An empty selection is kept as it is; otherwise the selection becomes just the cookbook
        // in the message.
        if (selectedCookbooks.Count <= 0)
        {
            return;
        }
        SetCookbooks([message.Cookbook]);
    }

    private void SetCookbooks(List<Cookbook> cookbooks)
    {
        // The cookbooks are compared by Uid as sets, so order and repeats do not matter: [A, B]
        // against [B, A] counts as the same, and the label is refreshed but the results are kept.
        bool sameCookbooks = cookbooks.Select(static a => a.Uid).ToHashSet().SetEquals(selectedCookbooks.Select(static a => a.Uid));
        selectedCookbooks = cookbooks;
        UpdateCookbooksText();

        if (sameCookbooks)
        {
            return;
        }
        // クックブックが別になったので明細もやり直す
        ResetResults();
    }

    private void UpdateCookbooksText() => CookbooksText.Text = RecipeFilter3.GetCookbookLabel(selectedCookbooks);

    private void ResetResults()
    {
        // Raising the generation makes any reload still in flight fail its gen check and discard
        // its groups.
        loadGeneration++;
        LoadingProgressBar.Visibility = Visibility.Collapsed;
        currentRows = new();
        hasLoaded = false;
        RecipeGrid.ItemsSource = null;
        UpdateReloadButton();
        UpdateResultsView();
    }

    private void UpdateReloadButton() => ReloadButton.IsEnabled = GetCheckedFields().Count > 0;

    private async void ReloadButton_Click(object sender, RoutedEventArgs e)
    {
        // The fields and the cookbook list are captured before the await, so changes made during
        // the query do not mix into this run; those changes also raise the generation and cancel
        // it.
        var fields = GetCheckedFields();
        var cookbooks = selectedCookbooks;
        if (fields.Count == 0)
        {
            return;
        }

        currentRows = new();
        RecipeGrid.ItemsSource = null;
        RecipeGrid.Visibility = Visibility.Collapsed;
        EmptyText.Visibility = Visibility.Collapsed;
        ResultsBorder.Visibility = Visibility.Collapsed;
        LoadingProgressBar.Visibility = Visibility.Visible;
        ReloadButton.IsEnabled = false;

        int gen = ++loadGeneration;

        var groups = await Task.Run(() => ProductGrouping.GroupCookbooks(fields, cookbooks));
        // A reset or a newer reload happened while the task ran; that later call has already set
        // up the view, so nothing is touched here.
        if (gen != loadGeneration)
        {
            return;
        }

        var cookbookNames = new Dictionary<string, string>();
        foreach (var cookbook in Stores.Cookbooks.FetchCookbooks())
        {
            cookbookNames[cookbook.Uid] = cookbook.DisplayName;
        }
        var defaultName = CookbookManager.Instance.GetOrCreateDefaultCookbook().DisplayName;
        var rows = new List<RecipeRow>();
        var seen = new Dictionary<string, int>();
        foreach (var group in groups)
        {
            var name = group[0].DisplayName;
            // Repeated group names get a numbered suffix built from two resource strings around
            // the count: three groups named Soup become Soup, then Soup with 2, then Soup with 3,
            // so each one forms its own grid group.
            if (seen.TryGetValue(name, out var count))
            {
                seen[name] = count + 1;
                name += ResourceStrings.Lookup(93117) + (count + 1) + ResourceStrings.Lookup(93094);
            }
            else
            {
                seen[name] = 1;
            }
            for (var variation = 0; variation < group.Count; variation++)
            {
                // Variation 0 is the primary that is kept and starts unchecked, and every other
                // copy starts checked for deletion. A null CookbookUid shows the default
                // cookbook's name, and an unknown Uid shows an empty string.
                var row = new RecipeRow
                {
                    Recipe = group[variation],
                    Location = name,
                    IsMarked = variation == 0,
                    IsChecked = variation != 0,
                    Cookbook = group[variation].CookbookUid == null ? defaultName : cookbookNames.TryGetValue(group[variation].CookbookUid, out var cookbookName) ? cookbookName : ""
                };
                row.PropertyChanged += Row_PropertyChanged;
                rows.Add(row);
            }
        }
        currentRows = rows;
        hasLoaded = true;
        RecipeGrid.ItemsSource = currentRows;

        LoadingProgressBar.Visibility = Visibility.Collapsed;
        UpdateReloadButton();
        UpdateCheckState();
        UpdateResultsView();
    }

    private void UpdateResultsView()
    {
        var hasRows = currentRows.Count > 0;
        RecipeGrid.Visibility = hasRows ? Visibility.Visible : Visibility.Collapsed;
        ResultsBorder.Visibility = hasRows ? Visibility.Visible : Visibility.Collapsed;
        EmptyText.Visibility = hasRows ? Visibility.Collapsed : Visibility.Visible;
        if (!hasRows)
        {
            EmptyText.Text = hasLoaded ? Strings.CookbookToolsText : Strings.CookbookMenuText;
        }
        if (hasRows)
        {
            // Each group has exactly one marked row, so this counts groups rather than rows.
            var primaryCount = currentRows.Count(static r => r.IsMarked);
            CountText.Text = Strings.FormatRecipeCount(primaryCount);
        }
    }

    /// <summary>
    /// Checks every non-primary row and unchecks every primary.
    /// </summary>
    private void SelectDuplicatesButton_Click(object sender, RoutedEventArgs e) => SetCheckedWhere(static g => !g.IsMarked);

    private void SelectAllCheckBox_Click(object sender, RoutedEventArgs e)
    {
        var isChecked = SelectAllCheckBox.IsChecked == true;
        SetCheckedWhere(row => isChecked);
    }

    /// <summary>
    /// The predicate is applied to every row and decides the new checked value.
    /// </summary>
    private void SetCheckedWhere(Func<RecipeRow, bool> predicate)
    {
        suppressCheckUpdates = true;
        foreach (var g in currentRows)
        {
            g.IsChecked = predicate(g);
        }
        suppressCheckUpdates = false;
        UpdateCheckState();
    }

    private void Row_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (!suppressCheckUpdates)
        {
            UpdateCheckState();
        }
    }

    private void UpdateCheckState()
    {
        // The select-all box shows checked when at least one row is checked, not only when all
        // are, and Delete follows the same rule.
        var any = currentRows.Any(static g => g.IsChecked == true);
        SelectAllCheckBox.IsChecked = any;
        DeleteButton.IsEnabled = any;
    }

    private List<RecipeRow> CheckedRows() => currentRows.Where(static r => r.IsChecked == true).ToList();

    private async void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        var checkedRows = CheckedRows();
        if (checkedRows.Count == 0)
        {
            return;
        }
        // The confirmation text is chosen by whether one row or several rows are checked.
        var message = checkedRows.Count == 1 ? Strings.DressingText : Strings.StockBaseText;
        if (!await UIElementExtensions.ConfirmAsync(this, message, Strings.MarinadeText, null, null))
        {
            return;
        }
        foreach (var g in checkedRows)
        {
            var recipe = g.Recipe;
            // Recipes are moved to the trash by setting InTrash and saving, not removed from the
            // store.
            recipe.InTrash = true;
            Stores.MealGroupService.Save(recipe);
            MessageBus.Instance.Publish(new ItemAssignment(recipe, ListKind.Custom, true), typeof(Recipe4));
        }

        var removed = new HashSet<RecipeRow>(checkedRows);
        // The remaining rows are regrouped by Location. Groups left with fewer than two rows are
        // dropped because they no longer hold a duplicate, and the first row left in each group
        // becomes the primary. For example, if the primary of a three-row group was deleted, the
        // next row becomes primary; if one row of a two-row group was deleted, the whole group
        // disappears.
        currentRows = currentRows.Where(g => !removed.Contains(g)).GroupBy(static g => g.Location).Where(static g => g.Count() >= 2).SelectMany(static g =>
        {
            var groupRows = g.ToList();
            for (var index = 0; index < groupRows.Count; index++)
            {
                groupRows[index].IsMarked = index == 0;
            }
            return groupRows;
        }).ToList();
        // Setting the source to null first makes the grid drop the old binding before it binds the
        // rebuilt list.
        RecipeGrid.ItemsSource = null;
        RecipeGrid.ItemsSource = currentRows;
        // After regrouping, the default selection is applied again: every non-primary row is
        // checked.
        SetCheckedWhere(static g => !g.IsMarked);
        UpdateResultsView();
    }

    private void RecipeGrid_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        // Marking the event handled when no row is under the pointer keeps the menu from opening
        // over empty space or headers, and it leaves contextRow null for EditMenuItem_Click.
        contextRow = (RowAt(e.OriginalSource) as RadRowItem)?.Item as RecipeRow;
        if (contextRow == null)
        {
            e.Handled = true;
        }
    }

    private void RecipeGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        var cell = (e.OriginalSource as GridViewCell) ?? (e.OriginalSource as FrameworkElement)?.ParentOfType<GridViewCell>();
        // A double-click in the selection column is meant for the checkbox, so it does not open
        // the recipe.
        if (cell?.Column == SelectionColumn)
        {
            return;
        }
        OpenRecipe((RowAt(e.OriginalSource) as RadRowItem)?.Item as RecipeRow);
    }

    private void EditMenuItem_Click(object sender, RoutedEventArgs e) => OpenRecipe(contextRow);

    /// <summary>
    /// Accepts either the row itself or any element inside it by walking up to the enclosing
    /// GridViewRow.
    /// </summary>
    private static GridViewRow RowAt(object source) => (source as GridViewRow) ?? (source as FrameworkElement)?.ParentOfType<GridViewRow>();

    private void OpenRecipe(RecipeRow row)
    {
        var recipe = row?.Recipe;
        if (recipe == null || recipe.InTrash)
        {
            return; // 除外済み行の編集を開かない
        }
        // Opening is done by publishing a DownloadItem with the recipe as its Handler, rather than
        // by showing an editor here.
        MessageBus.Instance.Publish(new DownloadItem(ImageQuality.Low, null, false, false, false, null) { Handler = recipe });
    }
}
