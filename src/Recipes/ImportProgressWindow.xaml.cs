/*
 * Runs an import on a worker thread as soon as the window loads, using the path, format, cookbook,
 * options and mode the caller set beforehand. The window also receives progress: ImportProgress is
 * called on the worker thread and posts UpdateProgress to the UI thread. _isImporting is shared by
 * the cancel button, the close handler and UpdateProgress, which decides whether closing cancels
 * the work and whether progress still updates. Cancelling during the import closes with false, and
 * closing after it ends returns true.
 */
using Paprika.Shared.Models;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using Telerik.Windows.Controls;

namespace Recipes;

public partial class ImportProgressWindow : DialogWindow, RecipeImporter.IImportProgress
{
	/// <summary>
	/// Chooses the worker in RunImport: None reads a file with RecipeReader, and Import runs
	/// CookbookImporter.
	/// </summary>
	public enum ImportMode
	{
		None = 0,
		Import = 1
	}

	private string _path;
	private RecipeReader.RecipeSource _format;
	private Cookbook _cookbook;
	private bool _isCookbookSelected;
	private SharedItem _options;
	private List<UidNamePair> _importedRecipes;
	private ImportMode _mode;
	/// <summary>
	/// Created in each StartImport call; its token is handed to the reader or importer.
	/// </summary>
	private CancellationTokenSource _cancelToken;
	private bool _isImporting;
	/// <summary>
	/// Written by ImportProgress on the worker thread.
	/// </summary>
	private volatile int _completed;

	public string ImportPath
	{
		get => _path;
		set => _path = value;
	}

	public RecipeReader.RecipeSource Format
	{
		get => _format;
		set => _format = value;
	}

	public Cookbook Cookbook
	{
		get => _cookbook;
		set => _cookbook = value;
	}

	public bool IsCookbookSelected
	{
		get => _isCookbookSelected;
		set => _isCookbookSelected = value;
	}

	public SharedItem Options
	{
		get => _options;
		set => _options = value;
	}

	public List<UidNamePair> ImportedRecipes
	{
		get => _importedRecipes;
		set => _importedRecipes = value;
	}

	public ImportMode Mode
	{
		get => _mode;
		set => _mode = value;
	}

	public ImportProgressWindow()
	{
		InitializeComponent();
		AutomationExtensions.SetAutomationId(CancelButton, ResourceStrings.Lookup(92716));
		Configure(Strings.SyncInstructionsText, 300, 0);
		Closed += OnWindowClosed;
	}

	protected override void WindowLoaded(object sender, RoutedEventArgs e)
	{
		StatusText.Text = Strings.FormatServingCount(0);

		CancelButton.Content = Strings.PrivacyText;

		// The import starts on load, so every property must be set before the window is shown.
		StartImport();
	}

	private void OnWindowClosed(object sender, WindowClosedEventArgs e)
	{
		// Closing the window by any means still stops a running worker.
		if (_isImporting)
		{
			_cancelToken.Cancel();
		}
	}

	private void CancelButton_OnClick(object sender, RoutedEventArgs e)
	{
		// During an import the button cancels and returns false; after it ends, the same button
		// closes with true.
		if (_isImporting)
		{
			_cancelToken.Cancel();
			DialogResult = false;
		}
		else
		{
			DialogResult = true;
		}

		Close();
	}

	/// <summary>
	/// Runs the import on a worker thread, then shows the counts, the error, or the purchase window
	/// when the free plan's daily quota stops it.
	/// </summary>
	private async void StartImport()
	{
		_isImporting = true;
		try
		{
			_cancelToken = new CancellationTokenSource();
			// The Task.Run token only prevents a start that is already cancelled; stopping a
			// running import relies on the reader or importer checking the token.
			var (imported, failed) = await System.Threading.Tasks.Task.Run(RunImport, _cancelToken.Token);
			StatusText.Text = RecipeImporter.FormatTimeSpan(imported, failed);
			ProgressBar.IsIndeterminate = false;
			ProgressBar.Maximum = 1.0;
			ProgressBar.Value = 1.0;
			CancelButton.Content = Strings.PostalCodeText;
		}
		catch (OperationCanceledException)
		{
		}
		catch (ImportCanceledException)
		{
			// Cleared before Close so OnWindowClosed does not cancel work that has already
			// stopped.
			_isImporting = false;
			new PurchaseWindow(Stage.Third, false, null, null, false) { Owner = Owner }.Show();
			DialogResult = false;
			Close();
		}
		catch (Exception ex)
		{
			TraceLog.LogError("Import failed", ex);
			StatusText.Text = ex.Message;
			ProgressBar.Visibility = Visibility.Collapsed;
			CancelButton.Content = Strings.PostalCodeText;
		}
		_isImporting = false;
	}

	private (int, int) RunImport()
	{
		// StrictMode is on when an existing cookbook was chosen.
		if (Mode == ImportMode.None)
		{
			var reader = new RecipeReader()
			{
				Options = this,
				Cancellation = _cancelToken.Token,
				Cookbook = Cookbook,
				StrictMode = IsCookbookSelected
			};

			return reader.ReadRecipe(ImportPath, Format);
		}
		else if (Mode == ImportMode.Import)
		{
			var importer = new CookbookImporter();
			importer.ProgressReporter = this;
			importer.CancelToken = _cancelToken.Token;
			importer.Import(Options, ImportedRecipes);

			return new ValueTuple<int, int>(importer.ImportedCount, importer.FailedCount);
		}

		// Any other mode value reports zero imported and zero failed.
		return new ValueTuple<int, int>(0, 0);
	}

	public void ImportProgress(int completed, int? total)
	{
		_completed = completed;

		// BeginInvoke posts the update without making the worker wait for the UI thread.
		Dispatcher.BeginInvoke(new Action(() => UpdateProgress(completed, total)), Array.Empty<object>());
	}

	private void UpdateProgress(int completed, int? total)
	{
		// Posts that arrive after the import ends are dropped, so they cannot overwrite the final
		// text.
		if (!_isImporting)
			return;

		StatusText.Text = RecipeImporter.FormatTime(completed, total);

		if (total.HasValue)
		{
			// The range is set once, when a total is first known: a total of 40 gives Maximum 40,
			// and a later completed value of 10 fills a quarter of the bar.
			if (ProgressBar.IsIndeterminate)
			{
				// Update progress bar
				ProgressBar.IsIndeterminate = false;
				ProgressBar.Minimum = 0;
				ProgressBar.Maximum = (double)total.Value;
			}

			// Update progress bar
			ProgressBar.Value = completed;
		}
	}
}
