/*
 * Dialog window that prints recipes through a WebView2 host or writes them to a PDF file.
 * WindowLoaded loads the stored settings into the controls, fills the printer list and creates the
 * host. Btn_Ok reads the controls back, saves them, renders html on a worker thread, loads it into
 * the host and then prints or writes a PDF with settings built from the paper options.
 * WindowUnloaded disposes the host, so every step after an await checks isClosed and webViewHost
 * again. Printer combo index 0 is the PDF entry.
 */
using System;
using System.Text;
using System.Printing;
using System.Windows;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Telerik.Windows.Controls;

namespace Recipes
{
	/// <summary>
	/// Print and PDF export dialog for recipes
	/// </summary>
	public partial class PrintDialog : DialogWindow
	{
		/// <summary>
		/// The recipes to print
		/// </summary>
		public List<Recipe4> Documents { get; set; }

		public ImportMode? SelectedKind { get; set; }

		/// <summary>
		/// Shared by the partial files: the controls are loaded from it, read back into it, and it
		/// is passed to the renderer.
		/// </summary>
		private AppSettings settings = new AppSettings();
		/// <summary>
		/// Sorted queue names; printerCombo shows them after the PDF entry, so combo index i maps
		/// to printerNames[i - 1].
		/// </summary>
		private List<string> printerNames = new List<string>();
		/// <summary>
		/// Parallel to the items of duplexCombo, so a combo index selects the matching mode here.
		/// </summary>
		private List<CookState> duplexOptions = DuplexMapper.BuildPrintModes(null);

		/// <summary>
		/// Whether the generated html is also written to a file, for debugging
		/// </summary>
		private bool dumpHtml;

		/// <summary>
		/// Whether the window has been unloaded
		/// </summary>
		private bool isClosed;

		/// <summary>
		/// Null before WindowLoaded runs and after WindowUnloaded.
		/// </summary>
		private WebViewHost webViewHost;

		public PrintDialog()
		{
			InitializeComponent();
			Configure(Strings.TimerResetText, 0, 0);
			// Each control gets an automation id looked up from the resource strings.
			AutomationExtensions.SetAutomationId(cancelButton, ResourceStrings.Lookup(66456));
			AutomationExtensions.SetAutomationId(printerCombo, ResourceStrings.Lookup(82218));
			AutomationExtensions.SetAutomationId(copiesUpDown, ResourceStrings.Lookup(82378));
			AutomationExtensions.SetAutomationId(duplexCombo, ResourceStrings.Lookup(82158));
			AutomationExtensions.SetAutomationId(paperSizeCombo, ResourceStrings.Lookup(82079));
			AutomationExtensions.SetAutomationId(paperFormatCombo, ResourceStrings.Lookup(82059));
			AutomationExtensions.SetAutomationId(orientationCombo, ResourceStrings.Lookup(82100));
			AutomationExtensions.SetAutomationId(scalingCombo, ResourceStrings.Lookup(89950));
			AutomationExtensions.SetAutomationId(marginUpDown, ResourceStrings.Lookup(89930));
			AutomationExtensions.SetAutomationId(pageSizeCombo, ResourceStrings.Lookup(89974));
			AutomationExtensions.SetAutomationId(scaleUpDown, ResourceStrings.Lookup(89954));
			AutomationExtensions.SetAutomationId(rangeCombo, ResourceStrings.Lookup(89870));
			AutomationExtensions.SetAutomationId(pageLayoutCombo, ResourceStrings.Lookup(89893));
			AutomationExtensions.SetAutomationId(cardStyleCombo, ResourceStrings.Lookup(90063));
			AutomationExtensions.SetAutomationId(thumbnailSizeCombo, ResourceStrings.Lookup(92756));
			AutomationExtensions.SetAutomationId(thumbnailPositionCombo, ResourceStrings.Lookup(96700));
			AutomationExtensions.SetAutomationId(thumbnailLabelCombo, ResourceStrings.Lookup(96379));
			AutomationExtensions.SetAutomationId(backgroundCheck, ResourceStrings.Lookup(96356));
			AutomationExtensions.SetAutomationId(showNotesCheck, ResourceStrings.Lookup(96024));
			AutomationExtensions.SetAutomationId(headerFooterCheck, ResourceStrings.Lookup(96004));
		}

		protected override void WindowLoaded(object sender, RoutedEventArgs e)
		{
			base.WindowLoaded(sender, e);

			// The stored settings are loaded first so the controls below show them; the two values
			// after it are overwritten on every load.
			settings.LoadFromStore();
			settings.Alignment = ShareMethod.Link;
			settings.Score = SelectedKind;

			// Fill out the combo boxes
			this.paperSizeCombo.ItemsSource = MeasureSystemExtensions.All.Select(op => MeasureSystemExtensions.GetTitle(op));
			// A stored value that is not in the list gives -1, which leaves the combo with no
			// selection.
			this.paperSizeCombo.SelectedIndex = MeasureSystemExtensions.All.IndexOf(settings.Measure);

			this.paperFormatCombo.ItemsSource = MeasureExtensions.AllValues.Select(op => MeasureExtensions.GetTitle(op));
			this.paperFormatCombo.SelectedIndex = MeasureExtensions.AllValues.IndexOf(settings.Orientation);

			this.orientationCombo.ItemsSource = NutritionLabelExtensions.All.Select(op => NutritionLabelExtensions.GetTitle(op));
			this.orientationCombo.SelectedIndex = NutritionLabelExtensions.All.IndexOf(settings.LabelStyle);

			this.pageSizeCombo.ItemsSource = PortionSizeExtensions.All.Select(op => PortionSizeExtensions.GetTitle(op));
			this.pageSizeCombo.SelectedIndex = PortionSizeExtensions.All.IndexOf(settings.Portion);

			this.scalingCombo.ItemsSource = FontFamilyExtensions.All.Select(op => FontFamilyExtensions.GetTitle(op));
			this.scalingCombo.SelectedIndex = FontFamilyExtensions.All.IndexOf(settings.Font);

			this.rangeCombo.ItemsSource = StatusExtensions.AllValues.Select(op => StatusExtensions.GetTitle(op));
			this.rangeCombo.SelectedIndex = StatusExtensions.AllValues.IndexOf(settings.Colors);

			this.pageLayoutCombo.ItemsSource = ImageSizeExtensions.AllValues.Select(op => ImageSizeExtensions.GetTitle(op));
			this.pageLayoutCombo.SelectedIndex = ImageSizeExtensions.AllValues.IndexOf(settings.Display);

			this.cardStyleCombo.ItemsSource = ThumbnailModeExtensions.All.Select(op => ThumbnailModeExtensions.GetTitle(op));
			this.cardStyleCombo.SelectedIndex = ThumbnailModeExtensions.All.IndexOf(settings.Thumbnails);

			this.thumbnailSizeCombo.ItemsSource = ThumbnailSizeExtensions.All.Select(op => ThumbnailSizeExtensions.GetTitle(op));
			this.thumbnailSizeCombo.SelectedIndex = ThumbnailSizeExtensions.All.IndexOf(settings.ThumbnailSize);

			this.thumbnailPositionCombo.ItemsSource = ThumbnailExtensions.AllValues.Select(op => ThumbnailExtensions.GetTitle(op));
			this.thumbnailPositionCombo.SelectedIndex = ThumbnailExtensions.AllValues.IndexOf(settings.ThumbnailPosition);

			this.thumbnailLabelCombo.ItemsSource = ThumbnailLayoutExtensions.All.Select(op => ThumbnailLayoutExtensions.GetTitle(op));
			this.thumbnailLabelCombo.SelectedIndex = ThumbnailLayoutExtensions.All.IndexOf(settings.Layout);

			// Map the decimal to a double, and display it
			this.scaleUpDown.Value = Convert.ToDouble(settings.Padding);
			this.marginUpDown.Value = Convert.ToDouble(settings.Spacing);

			// Map the check boxes to the settings
			this.backgroundCheck.IsChecked = settings.ShowImages;
			this.showNotesCheck.IsChecked = settings.ShowNotes;
			this.headerFooterCheck.IsChecked = settings.ShowHeader;

			// The handlers are attached only after every combo is filled, so setting the
			// selections above does not run ComboBoxhelper early; it runs once directly below.
			paperSizeCombo.SelectionChanged += PaperSizeCombo_SelectionChanged;
			cardStyleCombo.SelectionChanged += CardStyleCombo_SelectionChanged;

			ComboBoxhelper();
			// Filling the printers also starts the duplex lookup, through UpdatePrinterState.
			LoadPrinters();
			// Copies always start at 1 and are not kept in settings.
			copiesUpDown.Value = 1;

			// Create the webView that we will use to generate our pages
			webViewHost = new WebViewHost();
		}

		/// <summary>
		/// Saves the options, renders the recipes and prints them or saves them as PDF, then closes the dialog.
		/// </summary>
		private async void Btn_Ok(object? sender, RoutedEventArgs e)
		{
			// The options are saved before rendering, so they persist even if a later step fails.
			ReadOptions();
			settings.SaveToStore();

			try
			{
				var html = await GenerateHtml();

				// Optional for debugging, dump out the html that we created to a file
				if (dumpHtml)
				{
					File.WriteAllText(Path.Combine(AppPaths.DataDirectory, ResourceStrings.Lookup(72494)), html, Encoding.UTF8);
				}

				// The window may have closed while the html was being rendered.
				if (isClosed || webViewHost == null)
				{
					return;
				}

				// Index 0 is the PDF entry, not a printer.
				var outputToFile = printerCombo.SelectedIndex == 0;
				string? reportFile = outputToFile ? PromptForPdfFile() : null;
				if (outputToFile && reportFile == null)
				{
					// A cancelled file prompt returns without closing the dialog, so the user can
					// change options and try again.
					return;
				}

				// Loading the html only after the file prompt means that cancelling skips that
				// work.
				await NavigateAsync(html);
				if (isClosed || webViewHost == null)
				{
					return;
				}

				var printSettings = CreatePrintSettings();

				if (outputToFile)
				{
					// Printing to a PDF file
					var result = await webViewHost.CoreWebView.PrintToPdfAsync(reportFile, printSettings);
					if (!result)
					{
						// PrintToPdfAsync reports failure with false, not an exception.
						TraceLog.LogError(ResourceStrings.Lookup(72482) + reportFile + ResourceStrings.Lookup(72643));
					}
				}
				else
				{
					// Printing to a printer
					printSettings.PrinterName = printerNames[printerCombo.SelectedIndex - 1];
					// A null value counts as 1, and Convert.ToInt32 rounds to the nearest whole
					// number; for example 2.6 gives 3, and 0 is raised to 1.
					printSettings.Copies = Math.Max(1, Convert.ToInt32(copiesUpDown.Value ?? 1.0));
					// Duplex is set only when the printer offered more than one mode; otherwise
					// the printer default applies.
					if (duplexCombo.IsEnabled)
					{
						printSettings.Duplex = DuplexMapper.ToWebView2Duplex(settings.Format);
					}

					var coreStatus = await webViewHost.CoreWebView.PrintAsync(printSettings);
					if (coreStatus != CoreWebView2PrintStatus.Succeeded)
					{
						TraceLog.LogError(ResourceStrings.Lookup(72641) + coreStatus);
					}
				}
			}
			catch (Exception ex)
			{
				// Failures are only logged, and the dialog still closes below with DialogResult
				// true.
				TraceLog.LogError(ResourceStrings.Lookup(72687), ex);
			}

			DialogResult = true;
			Close();
		}

		/// <summary>
		/// Loads the html into the web view and waits until it has been rendered.
		/// </summary>
		private Task NavigateAsync(string html)
		{
			// Passes whether Measure is nonzero, the same test GenerateHtml uses to choose the
			// renderer, and allows 20 seconds.
			return webViewHost.NavigateAndAwait(html, ResourceStrings.Lookup(96043), settings.Measure != 0, TimeSpan.FromSeconds(20));
		}

		/// <summary>
		/// Fills the printer list. The first entry stands for saving to a PDF file.
		/// </summary>
		private void LoadPrinters()
		{
			// Reset first so that, on failure, the list is empty and matches a combo that holds
			// only the PDF entry.
			printerNames = new List<string>();
			try
			{
				using (var printServer = new LocalPrintServer())
				{
					// Sorted by name, so the combo order matches the list order.
					printerNames = printServer.GetPrintQueues(new[] { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections })
						.Select(queue => queue.FullName)
						.OrderBy(name => name)
						.ToList();

					string? defaultPrinter = null;
					// A failing default-printer lookup is ignored so that the printer list is
					// still shown.
					try
					{
						defaultPrinter = printServer.DefaultPrintQueue?.FullName;
					}
					catch (Exception)
					{
					}

					printerCombo.ItemsSource = new[] { Strings.LanguageText }.Concat(printerNames).ToList();
					// For example, if the default is printerNames[2], the combo selects index 3;
					// with no default, or a default that is not listed, it selects 0, the PDF
					// entry.
					int index = defaultPrinter == null ? -1 : printerNames.IndexOf(defaultPrinter);
					printerCombo.SelectedIndex = index >= 0 ? index + 1 : 0;
				}
			}
			catch (Exception ex)
			{
				TraceLog.LogError(ResourceStrings.Lookup(96216), ex);
				// Fallback when the queues cannot be read at all: only the PDF entry is offered.
				printerCombo.ItemsSource = new List<string> { Strings.LanguageText };
				printerCombo.SelectedIndex = 0;
			}

			// The handler is attached after the initial selection, and UpdatePrinterState is
			// called directly once instead.
			printerCombo.SelectionChanged += PrinterCombo_SelectionChanged;
			UpdatePrinterState();
		}

		private void PrinterCombo_SelectionChanged(object? sender, System.Windows.Controls.SelectionChangedEventArgs e)
		{
			UpdatePrinterState();
		}

		private void UpdatePrinterState()
		{
			// The number of copies does not apply to the PDF entry.
			copiesUpDown.IsEnabled = printerCombo.SelectedIndex != 0;
			// Starts the duplex lookup without waiting for it; the method discards stale results
			// itself.
			LoadDuplexOptions();
		}

		/// <summary>
		/// Asks for the PDF file to write, or returns null when the user cancels.
		/// </summary>
		private string? PromptForPdfFile()
		{
			// A single recipe names the file after its own title; several recipes share one
			// generic name.
			string fileName = Documents.Count == 1 ? Documents[0].FileTitle : Strings.OtherText;
			var dialog = new RadSaveFileDialog
			{
				FileName = fileName + ResourceStrings.Lookup(94872),
				DefaultExt = ResourceStrings.Lookup(94872),
				Filter = ResourceStrings.Lookup(94890),
				RestoreDirectory = true,
				Owner = this
			};
			dialog.ShowDialog();
			// Closing or cancelling the save dialog returns null, which Btn_Ok treats as "do not
			// print".
			if (dialog.DialogResult != true)
			{
				return null;
			}
			return dialog.FileName;
		}

		/// <summary>
		/// Form closing
		/// </summary>
		protected override void WindowUnloaded(object sender, RoutedEventArgs e)
		{
			base.WindowUnloaded(sender, e);

			// Set before disposal so that pending continuations in Btn_Ok and the preview stop at
			// their next check.
			isClosed = true;
			webViewHost?.Dispose();
			webViewHost = null;
		}

		/// <summary>
		/// Create print settings by using the paper size and orientation from the drop-downs
		/// and accepting defaults for everything else.
		/// </summary>
		private CoreWebView2PrintSettings CreatePrintSettings()
		{
			var pageSize = GetPageSize();
			// Needs a live webViewHost; the callers check it just before this runs.
			var printSettings = webViewHost.CoreWebView.Environment.CreatePrintSettings();
			printSettings.MediaSize = CoreWebView2PrintMediaSize.Custom; // Use Custom since we are providing a paper size
			printSettings.PageWidth = pageSize.size.Width;
			printSettings.PageHeight = pageSize.size.Height;
			printSettings.Orientation = pageSize.orientation;

			// Zero margins leave all spacing to the rendered html.
			printSettings.MarginTop = 0;
			printSettings.MarginBottom = 0;
			printSettings.MarginLeft = 0;
			printSettings.MarginRight = 0;

			printSettings.ShouldPrintBackgrounds = true;
			printSettings.ShouldPrintHeaderAndFooter = false;
			return printSettings;
		}

		/// <summary>
		/// Page size in inches and orientation for the selected options.
		/// </summary>
		private (Size size, CoreWebView2PrintOrientation orientation) GetPageSize()
		{
			Size size;

			// Reads the combos directly rather than settings, so the controls must be filled.
			if (MeasureSystemExtensions.All[paperSizeCombo.SelectedIndex] == ImportSource.Url)
			{
				// Index cards
				(double width, double height) = PortionSizeExtensions.GetRange(PortionSizeExtensions.All[pageSizeCombo.SelectedIndex]);
				// Card sizes come from GetRange and are always landscape; the orientation combo is
				// ignored here.
				return (new Size(width, height), CoreWebView2PrintOrientation.Landscape);
			}

			// Sizes are in inches; any value not listed falls through to the default size.
			switch (MeasureExtensions.AllValues[paperFormatCombo.SelectedIndex])
			{
				case TimerState.Running:
					// 8.5x14 inches
					size = new Size(8.5, 14);
					break;
				case TimerState.Paused:
					// 210x297 mm
					size = new Size(8.27, 11.69);
					break;
				case TimerState.Finished:
					// 148x210 mm
					size = new Size(5.83, 8.27);
					break;
				case TimerState.Cancelled:
					// 105x148 mm
					size = new Size(4.13, 5.83);
					break;
				default:
					// 8.5x11 inches
					size = new Size(8.5, 11);
					break;
			}

			// Only that one value gives landscape; every other choice prints portrait.
			var isLandscape = NutritionLabelExtensions.All[orientationCombo.SelectedIndex] == SearchScope.Favorites;
			return (size, isLandscape ? CoreWebView2PrintOrientation.Landscape : CoreWebView2PrintOrientation.Portrait);
		}

		private void PaperSizeCombo_SelectionChanged(object? sender, System.Windows.Controls.SelectionChangedEventArgs e)
		{
			ComboBoxhelper();
		}
		private void CardStyleCombo_SelectionChanged(object? sender, System.Windows.Controls.SelectionChangedEventArgs e)
		{
			ComboBoxhelper();
		}

		/// <summary>
		/// Enables the options that make sense for the selected output.
		/// </summary>
		private void ComboBoxhelper()
		{
			// A combo without a selection gives -1, which cannot index the lists below.
			if (paperSizeCombo.SelectedIndex < 0 || cardStyleCombo.SelectedIndex < 0)
			{
				return;
			}
			var outputFormat = MeasureSystemExtensions.All[paperSizeCombo.SelectedIndex];
			var cardStyle = ThumbnailModeExtensions.All[cardStyleCombo.SelectedIndex];

			// The same value that GetPageSize treats as index cards disables the paper format,
			// orientation and margin controls.
			paperFormatCombo.IsEnabled = (outputFormat != ImportSource.Url);
			orientationCombo.IsEnabled = (outputFormat != ImportSource.Url);
			marginUpDown.IsEnabled = (outputFormat != ImportSource.Url);
			// Measure 0 is also the value that makes GenerateHtml choose RenderRecipeList.
			pageSizeCombo.IsEnabled = (outputFormat != 0);
			scaleUpDown.IsEnabled = (outputFormat != 0);
			// The range choice only matters when more than one recipe is printed.
			rangeCombo.IsEnabled = Documents.Count > 1;
			pageLayoutCombo.IsEnabled = (outputFormat == ImportSource.File);
			cardStyleCombo.IsEnabled = (outputFormat == ImportSource.File);
			// The thumbnail controls need both Measure 0 and a card style other than
			// ImageSize.None.
			thumbnailSizeCombo.IsEnabled = (outputFormat == 0) && (cardStyle != ImageSize.None);
			thumbnailLabelCombo.IsEnabled = (outputFormat == 0) && (cardStyle != ImageSize.None);
			thumbnailPositionCombo.IsEnabled = (outputFormat == 0) && (cardStyle != ImageSize.None);

			// Show the instructions for index cards
			UIElementExtensions.SetVisible(IndexCardInstructions, outputFormat == ImportSource.Url);
		}
	}
}
