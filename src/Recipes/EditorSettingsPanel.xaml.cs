/*
 * Binds a panel of combo boxes to AppSettings2. ControlLoaded fills each combo and selects the
 * stored value. Each selection handler maps the chosen item back to a stored value and writes it
 * only when it differs. It then publishes a MessageBus notice keyed by that setting, applies a
 * theme or shows a warning. Several lookups work by index, so each combo's items must stay in the
 * same order as the list its handler indexes into.
 */
using Paprika.Shared.Billing;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace Recipes;

public partial class EditorSettingsPanel : ViewBase, ISettingsStore
{
	public EditorSettingsPanel()
	{
		// The named combo fields are assigned by InitializeComponent, so automation ids can only
		// be set after it.
		InitializeComponent();
		AutomationExtensions.SetAutomationId(SpellcheckCombo, ResourceStrings.Lookup(130958));
		AutomationExtensions.SetAutomationId(GroceryStyleCombo, ResourceStrings.Lookup(130686));
		AutomationExtensions.SetAutomationId(FormattingBarCombo, ResourceStrings.Lookup(130664));
		AutomationExtensions.SetAutomationId(ImagePlaceholderCombo, ResourceStrings.Lookup(130570));
		AutomationExtensions.SetAutomationId(TitleCombo, ResourceStrings.Lookup(130603));
		AutomationExtensions.SetAutomationId(PurchaseToggleCombo, ResourceStrings.Lookup(130755));
		AutomationExtensions.SetAutomationId(SecondTitleCombo, ResourceStrings.Lookup(130784));
	}

	protected override void ControlLoaded(object s, RoutedEventArgs e)
	{
		base.ControlLoaded(s, e);
		// Boolean settings are shown by whether the first item is selected, and the handlers read
		// them back with IsFirstItemSelected.
		ComboBoxExtensions.SetFirstItemSelected(SpellcheckCombo, AppSettings2.EnableSpellcheck2);
		ComboBoxExtensions.SetFirstItemSelected(ImagePlaceholderCombo, AppSettings2.ShowImagePlaceholder2);
		ComboBoxExtensions.SetFirstItemSelected(FormattingBarCombo, AppSettings2.ShowFormattingBar2);
		var fontSizes = FontFamilyExtensions.FromName(AppSettings2.FontSize2);
		FontSizeCombo.ItemsSource = FontFamilyExtensions.All.Select(f => FontFamilyExtensions.GetTitle(f));
		// If the stored name is not in All, the index is -1, which clears the selection, and
		// CbFontsSelected returns early on a negative index.
		FontSizeCombo.SelectedIndex = FontFamilyExtensions.All.IndexOf(fontSizes);

		var recipeOption = ExportFormatExtensions.ParseExportFormat(AppSettings2.RecipeRowOptions2);
		// CbLayoutClick calls mk again and indexes into that list, so both calls must yield items
		// in the same order.
		var recipeRowOptions = GroceryStyleSource.mk<TimerAction>().ToList();
		GroceryStyleCombo.ItemsSource = recipeRowOptions.Select(f => ExportFormatExtensions.GetTitle(f));
		GroceryStyleCombo.SelectedIndex = recipeRowOptions.IndexOf(recipeOption);

		// The stored name's position among Enum.GetNames(RenderMode) becomes the index, so the
		// combo's items must follow that order.
		RenderModeCombo.SelectedIndex = Array.IndexOf(Enum.GetNames(typeof(RenderMode)), AppSettings2.RenderMode2);

		TitleCombo.ItemsSource = RecordTitles.Titles;
		TitleCombo.SelectedIndex = RecordTitles.AllKinds.IndexOf(AppSettings2.StartupScreen2);
		SecondTitleCombo.ItemsSource = AccountTitles.Titles;
		// The theme is stored as a name and parsed to an account kind before the lookup;
		// CbUnitSystemClick converts it back with GetName.
		SecondTitleCombo.SelectedIndex = AccountTitles.AllAccounts.IndexOf(AccountTitles.ParseAccountKind(AppSettings2.Theme2));
		ComboBoxExtensions.SetFirstItemSelected(PurchaseToggleCombo, AppSettings2.SuggestNewCategories2);
	}

	private void CbFormattingBarClick(object s, SelectionChangedEventArgs e)
	{
		var value = ComboBoxExtensions.IsFirstItemSelected(FormattingBarCombo);
		// Comparing first skips the write and publish when the selection already matches the
		// setting, as it does once ControlLoaded has selected the stored value.
		if (value != AppSettings2.ShowFormattingBar2)
		{
			AppSettings2.ShowFormattingBar2 = value;
			// The setting is written before publishing, so subscribers to this key read the new
			// value.
			MessageBus.Instance.Publish(new KeyHolder(AppSettings2.Key.ShowFormattingBar), AppSettings2.Key.ShowFormattingBar);
		}
	}

	private void CbShowImagePlaceholderClick(object s, SelectionChangedEventArgs e)
	{
		var value = ComboBoxExtensions.IsFirstItemSelected(ImagePlaceholderCombo);
		if (value != AppSettings2.ShowImagePlaceholder2)
		{
			AppSettings2.ShowImagePlaceholder2 = value;
			MessageBus.Instance.Publish(new KeyHolder(AppSettings2.Key.ShowImagePlaceholder), AppSettings2.Key.ShowImagePlaceholder);
		}
	}

	private void CbFontsSelected(object s, SelectionChangedEventArgs e)
	{
		var index = FontSizeCombo.SelectedIndex;
		if (index < 0)
		{
			return;
		}
		var name = FontFamilyExtensions.GetName(FontFamilyExtensions.All[index]);
		if (name != AppSettings2.FontSize2)
		{
			AppSettings2.FontSize2 = name;
			MessageBus.Instance.Publish(new KeyHolder(AppSettings2.Key.FontSize), AppSettings2.Key.FontSize);
		}
	}

	private void CbEquivalentsClick(object s, SelectionChangedEventArgs e)
	{
		var index = TitleCombo.SelectedIndex;
		if (index < 0)
		{
			return;
		}
		var newCurrency = RecordTitles.AllKinds[index];
		// No need to apply if nothing changed
		if (newCurrency != AppSettings2.StartupScreen2)
		{
			AppSettings2.StartupScreen2 = newCurrency;
		}
	}

	private void CbUnitSystemClick(object s, SelectionChangedEventArgs e)
	{
		var levelsIndex = SecondTitleCombo.SelectedIndex;
		if (levelsIndex < 0)
		{
			return;
		}
		var newSystem = AccountTitles.AllAccounts[levelsIndex];
		// No need to apply if nothing changed
		if (AccountTitles.GetName(newSystem) == AppSettings2.Theme2)
		{
			return;
		}
		AppSettings2.Theme2 = AccountTitles.GetName(newSystem);
		// The theme takes effect right away, after its name is stored.
		ThemeManager.ApplyTheme(newSystem);
	}

	private void CbLoggingClick(object s, SelectionChangedEventArgs e)
	{
		// The selected index picks the RenderMode name at the same position, and that name is
		// stored as a string.
		var logLevel = Enum.GetNames(typeof(RenderMode))[RenderModeCombo.SelectedIndex];
		if (logLevel != AppSettings2.RenderMode2)
		{
			AppSettings2.RenderMode2 = logLevel;
			// A render mode change is not published on the bus; a warning is shown instead.
			UIElementExtensions.ShowWarning(this, Strings.EmailDateText, Strings.SkipText, null);
		}
	}

	private void CbLayoutClick(object s, SelectionChangedEventArgs e)
	{
		var index = GroceryStyleCombo.SelectedIndex;
		if (index < 0)
		{
			return;
		}
		var layout = ExportFormatExtensions.GetName(GroceryStyleSource.mk<TimerAction>().ToList()[index]);
		if (layout != AppSettings2.RecipeRowOptions2)
		{
			AppSettings2.RecipeRowOptions2 = layout;
			MessageBus.Instance.Publish(new KeyHolder(AppSettings2.Key.RecipeRowOptions), AppSettings2.Key.RecipeRowOptions);
		}
	}

	private void CbSpellCheckClick(object s, SelectionChangedEventArgs e)
	{
		var value = ComboBoxExtensions.IsFirstItemSelected(SpellcheckCombo);
		if (value != AppSettings2.EnableSpellcheck2)
		{
			AppSettings2.EnableSpellcheck2 = value;
			MessageBus.Instance.Publish(new KeyHolder(AppSettings2.Key.EnableSpellcheck), AppSettings2.Key.EnableSpellcheck);
		}
	}

	/// <summary>
	/// Left empty: each handler writes its setting to AppSettings2 as the selection changes.
	/// </summary>
	public void SaveSettings()
	{
	}

	/// <summary>
	/// Returns false when the premium gate passes for the requested value. Otherwise it opens a
	/// non-modal purchase window owned by this panel's window and returns true.
	/// </summary>
	private bool CheckShowVisual(bool s)
	{
		if (SubscriptionStatus.PassesPremiumGate(s, SubscriptionManager.Instance.CurrentMode))
		{
			return false;
		}
		PurchaseWindow w = new(Stage.Second, false, SearchResultKind.Time, default(PurchaseMode?), false) { Owner = Window.GetWindow(this) };
		w.Show();
		return true;
	}

	private void CbShowVisualClick(object s, SelectionChangedEventArgs e)
	{
		var newVisual = ComboBoxExtensions.IsFirstItemSelected(PurchaseToggleCombo);
		if (newVisual == AppSettings2.SuggestNewCategories2)
		{
			return;
		}
		if (CheckShowVisual(newVisual))
		{
			// Restoring the stored value fires this handler again, but newVisual then equals the
			// setting, so it returns at the first check.
			ComboBoxExtensions.SetFirstItemSelected(PurchaseToggleCombo, AppSettings2.SuggestNewCategories2);
			return;
		}
		AppSettings2.SuggestNewCategories2 = newVisual;
	}
}
