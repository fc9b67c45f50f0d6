/*
 * Hosts three meal-plan views keyed by FilterMode (All, Selected and Excluded), which
 * CreateControl builds as DayMealsWindow, MealListView and TimelineView and which Show2 switches
 * between. The chosen key is stored in AppSettings2.MealPlannerView2 and restored on load.
 * Navigation, the date picker, the ingredient menu, printing and email all work through the
 * current control's IMealPlanView interface. Each view receives this page so it can call
 * RefreshIfCurrent to update the header and the Refresh...Views methods to move the other two
 * views to the same date.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Telerik.Windows.Controls;

namespace Recipes;

/// <summary>
/// 餐食日历页：三种视图切换、日期导航、添加条目、配料清单、打印与邮件发送。
/// </summary>
public partial class MealCalendarPage : KeyedPanelSwitcher<FilterMode>, IPrintable
{
    /// <summary>
    /// True while DateButtonClick sets the calendar's selection in code, so
    /// DateCalendarSelectionChanged ignores those changes instead of navigating and closing the
    /// picker.
    /// </summary>
    private bool _suppressLocalSelectedDateSync;

    /// <summary>
    /// Initializes a new instance of the <see cref="MealCalendarPage"/> class.
    /// </summary>
    public MealCalendarPage()
    {
        InitializeComponent();
        AutomationExtensions.SetAutomationId(actionMenuButton, ResourceStrings.Lookup(88745));
        AutomationExtensions.SetAutomationId(exportMenuItem, ResourceStrings.Lookup(93709));
        AutomationExtensions.SetAutomationId(shareMenuButton, ResourceStrings.Lookup(93746));
        AutomationExtensions.SetAutomationId(datePickerButton, ResourceStrings.Lookup(93730));
        AutomationExtensions.SetAutomationId(calendar, ResourceStrings.Lookup(93905));
        AutomationExtensions.SetAutomationId(todayButton, ResourceStrings.Lookup(93946));
        AutomationExtensions.SetAutomationId(viewRadioOne, ResourceStrings.Lookup(93923));
        AutomationExtensions.SetAutomationId(HeaderText, ResourceStrings.Lookup(93846));
        AutomationExtensions.SetAutomationId(viewRadioThree, ResourceStrings.Lookup(93834));
        AutomationExtensions.SetAutomationId(nextButton, ResourceStrings.Lookup(93887));
        AutomationExtensions.SetAutomationId(previousButton, ResourceStrings.Lookup(93867));
        AutomationExtensions.SetAutomationId(viewRadioTwo, ResourceStrings.Lookup(93523));
        AutomationExtensions.SetAutomationId(statusBar, ResourceStrings.Lookup(93511));
    }

    /// <summary>
    /// 页面加载完成后恢复上次的视图并选中对应的单选按钮。
    /// </summary>
    protected override void ControlLoaded(object? sender, System.Windows.RoutedEventArgs e)
    {
        base.ControlLoaded(sender, e);
        ContentPanel = contentGrid;
        // The stored integer is cast to FilterMode and also used as an index into the radio
        // buttons, so their order in viewSwitchPanel must follow the enum values; a value past the
        // last button throws.
        var vt = (FilterMode)AppSettings2.MealPlannerView2;
        Show2(vt);
        viewSwitchPanel.ChildrenOfType<RadRadioButton>().ToList()[(int)vt].IsChecked = true;
    }

    private void AddRecipe_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        ShowEntryDialog(MealPlanEntry.EntryKind.Recipe);
    }

    private void AddAlternate_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        ShowEntryDialog(MealPlanEntry.EntryKind.Alternate);
    }

    private void AddNote_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        ShowEntryDialog(MealPlanEntry.EntryKind.Note);
    }

    private void AddExtra_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        ShowEntryDialog(MealPlanEntry.EntryKind.Extra);
    }

    /// <summary>
    /// 转到上一个日期内容
    /// </summary>
    private void Previous_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        (CurrentControl as IMealPlanView)?.ShowPrevious();
    }

    /// <summary>
    /// 转到下一个日期内容
    /// </summary>
    private void Next_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        (CurrentControl as IMealPlanView)?.ShowNext();
    }

    /// <summary>
    /// 切换视图并保存所选视图
    /// </summary>
    private void Radio_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Each radio button's Tag holds the FilterMode it selects; UpdateHeader runs after Show2
        // so it reads the newly current view.
        var vt = (FilterMode)((RadRadioButton)sender).Tag;
        Show2(vt);
        UpdateHeader();
        AppSettings2.MealPlannerView2 = (int)vt;
    }

    private void ActionMenu_Opened(object sender, System.Windows.RoutedEventArgs e)
    {
        // If the current view has not loaded yet, the menu keeps its previous items rather than
        // querying the view.
        if (CurrentControl is FrameworkElement element && !element.IsLoaded)
        {
            return;
        }
        string header = "";
        mealsMenuItem.Items.Clear();
        // The first item's text depends on the active view; an unmatched key leaves it empty.
        switch (SelectedKey)
        {
            case FilterMode.All:
                header = Strings.IngredientGroupText;
                break;
            case FilterMode.Selected:
                header = Strings.IngredientSubstituteText;
                break;
            case FilterMode.Excluded:
                header = Strings.IngredientOptionalText;
                break;
        }
        ContextMenuExtensions.AddMenuItem(mealsMenuItem, header, MealsMenuItem_Click, true, false, false, true);
        ContextMenuExtensions.AddSeparator(mealsMenuItem);
        List<MealPlanEntry> selected = GetSelectedMeals();
        // The header embeds the number of selected meals between two looked-up strings.
        header = $"{Strings.StepNumberText}{ResourceStrings.Lookup(93560)}{selected.Count}{ResourceStrings.Lookup(91584)}";
        ContextMenuExtensions.AddMenuItem(mealsMenuItem, header, MealsMenuItem_Click, false, false, false, selected.Count > 0);
    }

    private async void MealsMenuItem_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The clicked item's Tag is read as a bool: true picks every meal of the current view,
        // false only its selected meals.
        List<MealPlanEntry> meals = (bool)((RadMenuItem)sender).Tag ? GetAllMeals() : GetSelectedMeals();
        await new IngredientPickerWindow { Meals = meals, Owner = Window.GetWindow(this) }.ShowDialogAsync();
    }

    private void Print_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        Print();
    }

    private void Email_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        List<MealPlanEntry> meals = GetAllMeals();
        // The subject wraps the date range of the listed meals; the body is the same HTML
        // rendering that Print uses.
        string subject = Strings.BatterText + ResourceStrings.Lookup(91542) + MealPlanEntry.FormatDateRange(meals) + ResourceStrings.Lookup(91531);
        string body = RecipeExporter.RenderMealPlan(meals, false);
        MailSender.Send(subject, body, null);
    }

    /// <summary>
    /// Printing is always offered, whichever view is shown.
    /// </summary>
    public bool CanPrint => true;

    public void Print()
    {
        string html = RecipeExporter.RenderMealPlan(GetAllMeals(), false);
        PrintService.Instance.ShowHtmlAsync(html);
    }

    public void RefreshIfCurrent(object view)
    {
        // Only the visible view may change the header, so calls for hidden views are ignored.
        if (ReferenceEquals(view, CurrentControl))
        {
            UpdateHeader();
        }
    }

    private void UpdateHeader()
    {
        var view = CurrentControl as IMealPlanView;
        HeaderText.Text = view?.Title;
        // The title style switches between two resource keys depending on TitleIsToday, and a null
        // view takes the non-today style.
        HeaderText.SetResourceReference(FrameworkElement.StyleProperty, view != null && view.TitleIsToday ? ResourceStrings.Lookup(91221) : ResourceStrings.Lookup(91579));
        // The date picker button is hidden only while the Excluded view is selected.
        datePickerButton.Visibility = SelectedKey.GetValueOrDefault() == FilterMode.Excluded ? Visibility.Collapsed : Visibility.Visible;
    }

    private void DateButtonClick(object sender, System.Windows.RoutedEventArgs e)
    {
        // Nothing happens without a loaded IMealPlanView, so the calendar keeps its last state.
        if (CurrentControl is not IMealPlanView view || (CurrentControl is FrameworkElement element && !element.IsLoaded))
        {
            return;
        }
        DateTime current = view.CurrentDate;
        _suppressLocalSelectedDateSync = true;
        try
        {
            calendar.FirstDayOfWeek = DateHelper.FirstDayOfWeek;
            calendar.DisplayDate = current;
            // In the Selected view the calendar highlights the whole week that GetWeekDays returns
            // for the current date, using extended selection; the other views select just the
            // current day.
            if (SelectedKey.GetValueOrDefault() == FilterMode.Selected)
            {
                calendar.SelectionMode = System.Windows.Controls.SelectionMode.Extended;
                calendar.SelectedDates.Clear();
                foreach (DateTime day in DateTimeExtensions.GetWeekDays(current))
                {
                    calendar.SelectedDates.Add(day);
                }
                // This early return still passes through finally, so the suppress flag is cleared
                // either way.
                return;
            }
            calendar.SelectionMode = System.Windows.Controls.SelectionMode.Single;
            calendar.SelectedDate = current;
        }
        finally
        {
            _suppressLocalSelectedDateSync = false;
        }
    }

    private void DateCalendarSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_suppressLocalSelectedDateSync)
        {
            return;
        }
        // When a change only removes dates, AddedItems has no DateTime and FirstOrDefault yields
        // default(DateTime), which is ignored.
        DateTime target = e.AddedItems.OfType<DateTime>().FirstOrDefault();
        if (target == default(DateTime))
        {
            return;
        }
        NavigateToDate(target);
    }

    private void OnTodayClick(object sender, System.Windows.RoutedEventArgs e)
    {
        NavigateToDate(DateTime.Today);
    }

    /// <summary>
    /// 导航到指定日期 — 关闭日期下拉框，通知当前视图跳转
    /// </summary>
    private void NavigateToDate(DateTime target)
    {
        // The drop-down is closed first, and the view receives the date with its time part
        // removed.
        datePickerButton.IsOpen = false;
        (CurrentControl as IMealPlanView)?.ShowDate(DateTimeExtensions.TruncateToDate(target));
    }

    /// <summary>
    /// Moves the Selected and Excluded views to the given date; the casts require CreateControl to
    /// keep producing MealListView and TimelineView for those keys.
    /// </summary>
    public void RefreshSecondAndThirdViews(DateTime date)
    {
        ((MealListView)GetOrCreateControl(FilterMode.Selected)).SetDate(date);
        ((TimelineView)GetOrCreateControl(FilterMode.Excluded)).SetDate(date);
    }

    /// <summary>
    /// Same for the All and Excluded views, leaving the Selected view alone.
    /// </summary>
    public void RefreshFirstAndThirdViews(DateTime date)
    {
        ((DayMealsWindow)GetOrCreateControl(FilterMode.All)).SetDate(date);
        ((TimelineView)GetOrCreateControl(FilterMode.Excluded)).SetDate(date);
    }

    /// <summary>
    /// Same for the All and Selected views, leaving the Excluded view alone.
    /// </summary>
    public void RefreshFirstAndSecondViews(DateTime date)
    {
        ((DayMealsWindow)GetOrCreateControl(FilterMode.All)).SetDate(date);
        ((MealListView)GetOrCreateControl(FilterMode.Selected)).SetDate(date);
    }

    private async void ShowEntryDialog(MealPlanEntry.EntryKind kind)
    {
        await new MealEntryDialog(kind) { Owner = Window.GetWindow(this) }.ShowDialogAsync();
    }

    protected override UIElement CreateControl(FilterMode key)
    {
        // Each view gets this page for its callbacks; an unknown key yields null.
        switch (key)
        {
            case FilterMode.All:
                return new DayMealsWindow(this);
            case FilterMode.Selected:
                return new MealListView(this);
            case FilterMode.Excluded:
                return new TimelineView(this);
            default:
                return null;
        }
    }

    private List<MealPlanEntry> GetAllMeals()
    {
        // Requires the current control to implement IMealPlanView; otherwise the as-cast gives
        // null and the call throws NullReferenceException.
        return (CurrentControl as IMealPlanView).GetAllMeals();
    }

    private List<MealPlanEntry> GetSelectedMeals()
    {
        return (CurrentControl as IMealPlanView).GetSelectedMeals();
    }
}
