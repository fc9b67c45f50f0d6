/*
 * Runs a dialog where the user picks a file, an import format and either an existing cookbook or a
 * new one, and returns those choices to the caller. The file explorer, the format combo and the
 * cookbook controls drive each other: a file with a known extension selects its format, a chosen
 * format sets the explorer filter, and each format change refreshes the cookbook controls. Picking
 * a cookbook whose item has IsVisible set opens the cookbooks destination and puts back the last
 * accepted choice. The import button checks the file and format, stores the folder for next time
 * and closes with a true result.
 */
using Paprika.Shared.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Telerik.Windows.Controls.FileDialogs;

namespace Recipes;

public partial class CookbookImportDialog : DialogWindow
{
	/// <summary>
	/// Null means no format is chosen; FormatChanged sets it from the format combo index.
	/// </summary>
	private RecipeReader.RecipeSource? _selectedFormat;
	private List<Cookbook> _cookbooks;
	/// <summary>
	/// Index of the last accepted cookbook choice, restored when an item with IsVisible set is
	/// picked.
	/// </summary>
	private int _lastCookbookIndex;
	/// <summary>
	/// Set while code itself changes the cookbook combo, so CookbookChanged ignores those changes.
	/// </summary>
	private bool _suppressCookbookChange;

	/// <summary>
	/// Watches SelectedFileName on the explorer; it is hooked in WindowLoaded and unhooked in
	/// WindowUnloaded.
	/// </summary>
	private DependencyPropertyDescriptor _selectedFileNameDescriptor = DependencyPropertyDescriptor.FromProperty(ExplorerControl.SelectedFileNameProperty, typeof(ExplorerControl));
	/// <summary>
	/// Cleared while SelectedFileNameChanged picks a format, so FormatChanged leaves the explorer
	/// filter the user already has.
	/// </summary>
	private bool _syncFilterIndex = true;

	public string FileName => FileExplorer.SelectedFileName;

	public RecipeReader.RecipeSource? SelectedFormat
	{
		get => _selectedFormat;
		set => _selectedFormat = value;
	}

	/// <summary>
	/// Null while the new-cookbook box is checked, which means a new cookbook is wanted; otherwise
	/// the cookbook wrapped by the selected item.
	/// </summary>
	public Cookbook Cookbook
	{
		get
		{
			if (NewCookbookCheckBox.IsChecked != true)
			{
				return (CookbookComboBox.SelectedItem as SelectableItem)?.Item as Cookbook;
			}

			return null;
		}
	}

	/// <summary>
	/// True only when a new cookbook is being made from the Paprika format.
	/// </summary>
	public bool ImportsSingleFormat
	{
		get
		{
			if (NewCookbookCheckBox.IsChecked == true)
			{
				return SelectedFormat == RecipeReader.RecipeSource.Paprika;
			}

			return false;
		}
	}

	public CookbookImportDialog()
	{
		InitializeComponent();
		AutomationExtensions.SetAutomationId(CancelButton, ResourceStrings.Lookup(91342));
		AutomationExtensions.SetAutomationId(CookbookComboBox, ResourceStrings.Lookup(91385));
		AutomationExtensions.SetAutomationId(NewCookbookCheckBox, ResourceStrings.Lookup(91364));
		AutomationExtensions.SetAutomationId(FileNameBox, ResourceStrings.Lookup(91270));

		// The text box shows the explorer's selection one way through the converter, so typing in
		// it does not change the selected file.
		FileNameBox.SetBinding(TextBox.TextProperty, new Binding(ResourceStrings.Lookup(91324))
		{
			Source = FileExplorer,
			Converter = new FileNameConverter(),
			Mode = BindingMode.OneWay
		});

		Configure(Strings.StopText, 800, 600);
	}

	private void NewCookbookCheckBox_Changed(object sender, RoutedEventArgs e)
	{
		UpdateCookbookControls();
	}

	private void UpdateCookbookControls()
	{
		// Guards calls made before the named controls are connected, such as events raised while
		// InitializeComponent is still running.
		if (NewCookbookCheckBox == null)
			return;

		bool canCreateCookbook = SelectedFormat == RecipeReader.RecipeSource.Paprika && PurchaseAccess.HasAccess(SearchResultKind.Cookbooks);

		UIElementExtensions.SetVisible(NewCookbookCheckBox, canCreateCookbook);

		// Unchecking the hidden box keeps Cookbook from returning null when no new cookbook can be
		// made.
		if (!canCreateCookbook)
		{
			NewCookbookCheckBox.IsChecked = false;
		}

		UIElementExtensions.SetVisible(CookbookComboBox, NewCookbookCheckBox.IsChecked != true);
	}

	private void CookbookChanged(object sender, SelectionChangedEventArgs e)
	{
		if (_suppressCookbookChange || !(CookbookComboBox.SelectedItem is SelectableItem item))
			return;

		// Items without IsVisible are accepted as they are, and their index is remembered.
		if (!item.IsVisible)
		{
			_lastCookbookIndex = CookbookComboBox.SelectedIndex;
			return;
		}

		NavigationHelper.ShowDestination(this, SearchResultKind.Cookbooks);

		// The revert runs under suppression so that setting the index does not call this handler
		// again.
		_suppressCookbookChange = true;
		CookbookComboBox.SelectedIndex = _lastCookbookIndex;
		_suppressCookbookChange = false;
	}

	protected override void WindowLoaded(object sender, RoutedEventArgs e)
	{
		base.WindowLoaded(sender, e);

		FileExplorer.Filter = SourceExtensions.Summary;
		// AllSources.Count is the same index FormatChanged uses when no format is chosen, so the
		// explorer starts out matching the empty format combo.
		FileExplorer.FilterIndex = SourceExtensions.AllSources.Count;

		// Removing before adding keeps a reloaded window from subscribing twice.
		_selectedFileNameDescriptor.RemoveValueChanged(FileExplorer, SelectedFileNameChanged);
		_selectedFileNameDescriptor.AddValueChanged(FileExplorer, SelectedFileNameChanged);

		string lastPath = AppSettings2.LastImportPath2;

		if (!string.IsNullOrEmpty(lastPath) && Directory.Exists(lastPath))
		{
			FileExplorer.CurrentDirectoryPath = lastPath;
		}
		else
		{
			FileExplorer.CurrentDirectoryPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
		}

		// The combo lists formats in AllSources order, so a combo index is also an AllSources
		// index.
		FormatComboBox.ItemsSource = SourceExtensions.AllSources.Select(source => SourceExtensions.GetTitle(source));

		_cookbooks = Stores.Cookbooks.FetchCookbooks().ToList();

		// Suppressed so that filling the combo and setting its index does not trigger navigation.
		_suppressCookbookChange = true;

		CookbookComboBox.ItemsSource = _cookbooks.Select(cookbook => new SelectableItem(cookbook, cookbook.DisplayName, !PurchaseAccess.CanUseCookbook(cookbook.Uid, null))).ToList();

		Cookbook defaultCookbook = CookbookManager.Instance.GetCurrentCookbook();

		if (!PurchaseAccess.CanUseCookbook(defaultCookbook.Uid, null))
		{
			defaultCookbook = CookbookManager.Instance.GetOrCreateDefaultCookbook();
		}

		// FindIndex gives -1 when the cookbook is not listed, and Math.Max turns that into the
		// first item.
		CookbookComboBox.SelectedIndex = Math.Max(0, _cookbooks.FindIndex(cookbook => cookbook.Uid == defaultCookbook.Uid));
		_lastCookbookIndex = CookbookComboBox.SelectedIndex;

		_suppressCookbookChange = false;

		UpdateCookbookControls();

		FormatComboBox.EmptyText = Strings.RssText + ResourceStrings.Lookup(91309);
	}

	protected override void WindowUnloaded(object sender, RoutedEventArgs e)
	{
		base.WindowUnloaded(sender, e);

		_selectedFileNameDescriptor.RemoveValueChanged(FileExplorer, SelectedFileNameChanged);
	}

	private void ButtonImport(object sender, RoutedEventArgs e)
	{
		if (FileName == null)
		{
			UIElementExtensions.ShowMessage(this, Strings.ImportInstructions, null);
			return;
		}

		if (!SelectedFormat.HasValue)
		{
			// With no format, the message depends on whether any source knows the extension: an
			// extension that matches nothing gives one message, and all others give the second.
			if (SourceExtensions.GetSourcesWithName(Path.GetExtension(FileName).ToLower().TrimStart('.')).Count == 0)
			{
				UIElementExtensions.ShowMessage(this, Strings.PinterestText, null);
				return;
			}

			UIElementExtensions.ShowMessage(this, Strings.ContactText, null);
			return;
		}

		// Stored so the next WindowLoaded opens in this folder.
		AppSettings2.LastImportPath2 = Path.GetDirectoryName(FileName);

		DialogResult = true;
		Close();
	}

	private void ButtonCancel(object sender, RoutedEventArgs e)
	{
		DialogResult = false;
		Close();
	}

	private void FormatChanged(object sender, SelectionChangedEventArgs e)
	{
		if (FormatComboBox.SelectedIndex >= 0)
		{
			SelectedFormat = SourceExtensions.AllSources[FormatComboBox.SelectedIndex];

			if (_syncFilterIndex)
			{
				FileExplorer.FilterIndex = FormatComboBox.SelectedIndex;
			}
		}
		else
		{
			// With the combo cleared, the filter goes back to the same index WindowLoaded starts
			// with.
			SelectedFormat = null;
			FileExplorer.FilterIndex = SourceExtensions.AllSources.Count;
		}

		UpdateCookbookControls();
	}

	private void SelectedFileNameChanged(object sender, EventArgs e)
	{
		if (string.IsNullOrEmpty(FileName))
			return;

		// For example, a file named Book.ZIP gives "zip".
		string extension = Path.GetExtension(FileName).ToLower().TrimStart('.');

		if (string.IsNullOrEmpty(extension))
			return;

		List<RecipeReader.RecipeSource> sources = SourceExtensions.GetSourcesWithName(extension);

		// With exactly one match, that format is selected and the explorer filter is left alone.
		if (sources.Count == 1)
		{
			_syncFilterIndex = false;
			FormatComboBox.SelectedIndex = SourceExtensions.AllSources.IndexOf(sources[0]);
			_syncFilterIndex = true;
			return;
		}

		// With no match or several matches, a chosen format whose domains lack the extension is
		// cleared, and FormatChanged then resets the filter.
		if (SelectedFormat.HasValue && !SourceExtensions.GetDomains(SelectedFormat.Value).Contains(extension))
		{
			FormatComboBox.SelectedIndex = -1;
		}
	}
}
