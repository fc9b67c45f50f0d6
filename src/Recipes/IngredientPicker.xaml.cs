/*
 * Runs a dialog where the user types a query and picks one food from the suggestions. Every text
 * change starts a search that cancels the one before it through the shared searchCancellation. The
 * search waits briefly, asks NutritionEngine for suggestions off the UI thread, and hands them to
 * Show. Show rebuilds the result list as buttons. Clicking a button stores the food in
 * SelectedIngredient and closes with a true result, and Cancel closes with false.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Telerik.Windows.Controls;

namespace Recipes;

public partial class IngredientPicker : DialogWindow
{
    /// <summary>
    /// Compared with each result's Id so the matching food gets a check mark.
    /// </summary>
    private readonly string currentId;
    /// <summary>
    /// Replaced on every search, so only the newest search is allowed to display results.
    /// </summary>
    private CancellationTokenSource? searchCancellation;

    /// <summary>
    /// Set only by a result button's click, so it stays null when the dialog is cancelled.
    /// </summary>
    public Food? SelectedIngredient { get; private set; }

    public IngredientPicker(string query, string currentId)
    {
        InitializeComponent();
        AutomationExtensions.SetAutomationId(CancelButton, ResourceStrings.Lookup(80186));
        AutomationExtensions.SetAutomationId(ResultsPanel, ResourceStrings.Lookup(80331));
        AutomationExtensions.SetAutomationId(SearchBox, ResourceStrings.Lookup(80380));
        AutomationExtensions.SetAutomationId(StatusText, ResourceStrings.Lookup(80361));
        Configure(Strings.MealTypeText, 440, 520);
        ResizeMode = ResizeMode.CanResize;
        this.currentId = currentId;
        SearchBox.Text = query ?? "";
    }

    protected override void WindowLoaded(object sender, RoutedEventArgs e)
    {
        base.WindowLoaded(sender, e);
        // Focusing and selecting the prefilled query lets the first keystroke replace it.
        SearchBox.Focus();
        SearchBox.SelectAll();
    }

    /// <summary>
    /// Not awaited; SearchAsync swallows its own cancellation, so a superseded search ends quietly.
    /// </summary>
    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) =>
        _ = SearchAsync(SearchBox.Text?.Trim() ?? "");

    private async Task SearchAsync(string query)
    {
        // Cancelling first makes an older search fail in its delay or drop its results at the
        // IsCancellationRequested check.
        searchCancellation?.Cancel();
        var cts = new CancellationTokenSource();
        searchCancellation = cts;
        // An empty query clears the list at once, with no delay and no engine call.
        if (query.Length == 0)
        {
            Show(new List<Food>(), Strings.OccasionText);
            return;
        }
        StatusText.Text = Strings.TechniqueText;
        UIElementExtensions.SetVisible(StatusText, true);
        try
        {
            // Debounce: typing "egg" quickly cancels the searches for "e" and "eg" during this 250
            // ms wait, so only "egg" reaches the engine.
            await Task.Delay(250, cts.Token);
            // The token only stops the task from starting; a SuggestIngredients call already
            // running still finishes, which is why the next check exists. At most 25 suggestions
            // are requested.
            var matches = await Task.Run(() => NutritionEngine.Instance.SuggestIngredients(query, 25), cts.Token);
            // A newer search started while the engine ran, so these results are stale.
            if (cts.IsCancellationRequested)
                return;
            Show(matches, matches.Count == 0 ? Strings.EquipmentText : null);
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// A null status hides the status text; otherwise it is shown. The whole list is replaced each
    /// time.
    /// </summary>
    private void Show(IReadOnlyList<Food> items, string? status)
    {
        StatusText.Text = status ?? "";
        UIElementExtensions.SetVisible(StatusText, status != null);
        ResultsPanel.Children.Clear();
        foreach (var item in items)
            ResultsPanel.Children.Add(CreateItemButton(item));
    }

    private UIElement CreateItemButton(Food item)
    {
        var textPanel = new StackPanel();
        textPanel.Children.Add(new TextBlock { Text = item.Name, TextWrapping = TextWrapping.Wrap });
        if (!string.IsNullOrEmpty(item.Category))
            textPanel.Children.Add(new TextBlock { Text = item.Category, FontSize = 11, Opacity = 0.7 });
        var dockPanel = new DockPanel();
        // Only the food whose Id equals currentId gets the check glyph, docked to the right.
        if (item.Id == currentId)
        {
            var checkMark = new TextBlock
            {
                Text = ResourceStrings.Lookup(80276),
                FontFamily = new FontFamily(ResourceStrings.Lookup(80272)),
                FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)FindResource(ResourceStrings.Lookup(80298)),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0)
            };
            DockPanel.SetDock(checkMark, Dock.Right);
            dockPanel.Children.Add(checkMark);
        }
        // Added after the check mark so the text, as DockPanel's last child, fills the remaining
        // width.
        dockPanel.Children.Add(textPanel);
        var button = new RadButton
        {
            Content = dockPanel,
            IsBackgroundVisible = false,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(6, 5, 6, 5),
        };
        AutomationProperties.SetName(button, item.Name);
        // Every result button gets the same automation id; the automation name set above tells
        // them apart.
        AutomationExtensions.SetAutomationId(button, ResourceStrings.Lookup(79962));
        button.Click += (_, _) =>
        {
            SelectedIngredient = item;
            DialogResult = true;
            Close();
        };
        return button;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    protected override void WindowUnloaded(object sender, RoutedEventArgs e)
    {
        // Cancels a pending search when the window unloads.
        searchCancellation?.Cancel();
        base.WindowUnloaded(sender, e);
    }
}
