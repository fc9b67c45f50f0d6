/*
 * Runs an export on a worker thread while showing a status line, a progress bar and one button
 * that first cancels and later closes. Loading the window calls RunExportAsync, which creates the
 * cancellation source that ExportItems hands to the exporter, along with this window as the
 * progress receiver. The exporter reports through ExportProgress, which moves each update onto the
 * dispatcher. The isExporting flag, set for the whole run, decides whether the button or closing
 * the window cancels the token, and whether the dialog result is false or true.
 */
namespace Recipes;

using Microsoft.Win32;
using Newtonsoft.Json;
using Paprika.Shared.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;

/// <summary>Runs an export in the background and shows its progress.</summary>
public partial class ExportProgressWindow : DialogWindow, ExportTaskBase.IExportProgress
{
    #region Properties

    /// <summary>Scope of the export.</summary>
    public ItemFlag Mode { get; set; }

    /// <summary>Recipes to export.</summary>
    public List<Recipe4> CategoryItems { get; set; } = null!;

    /// <summary>Categories to export together with the cookbook.</summary>
    public object Categories { get; set; } = null!;

    /// <summary>Cookbook to export with the categories.</summary>
    public Cookbook Cookbook { get; set; } = null!;

    /// <summary>Settings passed to the exporter.</summary>
    public DensityMode Settings { get; set; }

    /// <summary>True to include images.</summary>
    public bool IncludeImages { get; set; } = true;

    /// <summary>Path of the export file.</summary>
    public string OutputPath { get; set; } = null!;
    #endregion

    /// <summary>
    /// A new source is created on each RunExportAsync run, and it is assigned before any cancel
    /// path can read it.
    /// </summary>
    private CancellationTokenSource cancellation;

    private bool isExporting;

    #region Constructor

    public ExportProgressWindow()
    {
        InitializeComponent();
        AutomationExtensions.SetAutomationId(CancelButton, ResourceStrings.Lookup(173294));
        Configure(Strings.NetworkErrorText, 300, 0);
        Closed += OnClosed;
    }
    #endregion

    protected override void WindowLoaded(object sender, RoutedEventArgs e)
    {
        StatusText.Text = Strings.FormatNoteCount(0);
        CancelButton.Content = Strings.PrivacyText;
        RunExportAsync();
    }

    private void OnClosed(object sender, WindowClosedEventArgs e)
    {
        if (isExporting)
        {
            cancellation.Cancel();
        }
    }

    /// <summary>
    /// While the export runs, the button cancels the token and returns false. Once the export has
    /// finished or failed, the same button only closes the window and returns true.
    /// </summary>
    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        if (isExporting)
        {
            cancellation.Cancel();
            DialogResult = false;
        }
        else
        {
            DialogResult = true;
        }
        Close();
    }

    public async void RunExportAsync()
    {
        isExporting = true;
        try
        {
            cancellation = new CancellationTokenSource();
            // The token given to Task.Run only stops the work from starting. Once the export is
            // running, cancellation reaches it through the token that ExportItems assigns to the
            // exporter.
            var exported = await Task.Run(ExportItems, cancellation.Token);
            Header = Strings.DeleteMessageText;
            StatusText.Text = Strings.FormatNamedCount(exported, Path.GetFileName(OutputPath));
            CancelButton.Content = Strings.PostalCodeText;
        }
        catch (OperationCanceledException)
        {
            // User cancelled - keep going to leave exporting = false.
        }
        catch (Exception ex)
        {
            TraceLog.LogError(ResourceStrings.Lookup(94143), ex);
            Header = Strings.SaveMessageText;
            StatusText.Text = ex.Message;
            ExportProgressBar.Visibility = Visibility.Collapsed;
            CancelButton.Content = Strings.PostalCodeText;
        }
        // The flag is cleared on every path, so a later close or click no longer cancels.
        isExporting = false;
    }

    // Receives progress from the exporter. Called on a background
    // thread, so the update goes through the dispatcher.
    public void ExportProgress(int count, int total)
    {
        // BeginInvoke queues the update without blocking the export thread. For example, a count
        // of 3 and a total of 10 set the bar to 3 with a maximum of 10.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            StatusText.Text = Strings.FormatCategoryCount(count, total);
            ExportProgressBar.Value = count;
            ExportProgressBar.Maximum = total;
        }));
    }

    private int ExportItems()
    {
        var exporter = new ExportService();
        exporter.Progress = this;
        exporter.CancellationToken = cancellation.Token;

        // The default Mode exports the Categories together with the Cookbook. Any other value
        // exports the CategoryItems list.
        if (Mode == default(ItemFlag))
        {
            return exporter.Export(Categories, Settings, OutputPath, IncludeImages, Cookbook);
        }
        return exporter.Export(CategoryItems, Settings, OutputPath, IncludeImages);
    }
}
