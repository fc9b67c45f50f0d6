using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace Recipes;

/// <summary>
/// Starts a timer from a time in a recipe: the recipe's name and the clicked time are shown and
/// can be changed before the timer starts.
/// </summary>
public class StoreDialog : DialogWindow
{
    private readonly TextBox nameBox = new TextBox();
    private readonly TextBox minutesBox = new TextBox();

    public string RecipeName { get; set; }

    /// <summary>
    /// Length of the timer in seconds.
    /// </summary>
    public double Duration { get; set; }

    public StoreDialog()
    {
        var startButton = new Button { Content = Strings.TimerStartText, IsDefault = true, Margin = new Thickness(4) };
        var cancelButton = new Button { Content = Strings.CancelText, IsCancel = true, Margin = new Thickness(4) };
        startButton.Click += StartClicked;
        cancelButton.Click += (sender, e) => Close();

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        buttons.Children.Add(startButton);
        buttons.Children.Add(cancelButton);

        var panel = new StackPanel { Margin = new Thickness(12) };
        panel.Children.Add(new TextBlock { Text = Strings.Name });
        panel.Children.Add(nameBox);
        panel.Children.Add(new TextBlock { Text = Strings.MinutesText });
        panel.Children.Add(minutesBox);
        panel.Children.Add(buttons);
        Content = panel;
        Configure(Strings.TimerStartText, 300, 0);
    }

    protected override void WindowLoaded(object sender, RoutedEventArgs e)
    {
        base.WindowLoaded(sender, e);
        nameBox.Text = RecipeName;
        minutesBox.Text = (Duration / 60).ToString(CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Minutes that are not a positive number leave the dialog open.
    /// </summary>
    private void StartClicked(object sender, RoutedEventArgs e)
    {
        if (!double.TryParse(minutesBox.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var minutes) || TimerManager.Instance.AddTimer(nameBox.Text, minutes * 60) == null)
        {
            return;
        }

        DialogResult = true;
        Close();
    }
}
