/*
 * Shows every stored cookbook with a check box. Before the dialog opens, the caller can fill
 * SelectedCookbooks to pre-check rows by Uid. OK replaces SelectedCookbooks with the checked rows'
 * cookbooks. The select-all box shows checked when no row is checked.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Paprika.Shared.Models;

namespace Recipes;

public partial class CookbookSelectionWindow : DialogWindow
{
    public class Row
    {
        public Cookbook Cookbook { get; set; }

        private string _name;

        public string Name
        {
            get => _name;
            set => _name = value;
        }
        public bool IsChecked { get; set; }
    }

    private List<Row> Rows { get; set; } = new();
    public List<Cookbook> SelectedCookbooks { get; set; } = new();

    public CookbookSelectionWindow()
    {
        InitializeComponent();
        AutomationExtensions.SetAutomationId(CancelButton, ResourceStrings.Lookup(90892));
        AutomationExtensions.SetAutomationId(CookbooksList, ResourceStrings.Lookup(90916));
        Configure(Strings.Cookbooks, 340, 0);
    }

    protected override void WindowLoaded(object sender, RoutedEventArgs e)
    {
        base.WindowLoaded(sender, e);
        // The rows are matched by Uid, not by reference, so cookbook instances from elsewhere
        // still pre-check their rows.
        HashSet<string> checked_ = SelectedCookbooks.Select(c => c.Uid).ToHashSet();
        Rows = Stores.Cookbooks.FetchCookbooks().Select(c => new Row
        {
            Cookbook = c,
            Name = c.DisplayName,
            IsChecked = checked_.Contains(c.Uid)
        }).ToList();
        CookbooksList.ItemsSource = Rows;
        UpdateSelectAllState();
    }

    private void CookbookClicked(object sender, RoutedEventArgs e)
    {
        UpdateSelectAllState();
    }

    /// <summary>
    /// Unchecks every row. ItemsSource is reset because Row raises no change notifications, so the
    /// list would not redraw otherwise.
    /// </summary>
    private void SelectAllClicked(object sender, RoutedEventArgs e)
    {
        foreach (Row row in Rows)
            row.IsChecked = false;

        CookbooksList.ItemsSource = null;
        CookbooksList.ItemsSource = Rows;
        SelectAllCheckBox.IsChecked = true;
    }

    private void UpdateSelectAllState()
    {
        // True means "none selected", which is the state that SelectAllClicked produces.
        SelectAllCheckBox.IsChecked = !(Rows.Any(c => c.IsChecked));
    }

    void OK_Click(object sender, RoutedEventArgs e)
    {
        // Builds the result from the row flags only when OK is pressed; Cancel leaves
        // SelectedCookbooks as it was given.
        SelectedCookbooks = Rows.Where(c => c.IsChecked).Select(c => c.Cookbook).ToList();
        DialogResult = true;
        Close();
    }

    void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
