namespace Recipes;

using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Threading;
using Telerik.Windows.Controls;
using System.Text.Json;

/// <summary>Downloads a new installer, shows progress, checks the
///         file hash, starts the installer and shuts the application
///         down. Window Loaded starts the download, Window Unloaded
///         cancels it. On failure a message is shown and the window
///         closes.</summary>
public partial class DownloadWindow : DialogWindow
{
    #region Properties

    /// <summary>Download URL of the new installer</summary>
    public string DownloadUrl { get; set; } = null!;

    /// <summary>Expected hash of the installer</summary>
    public string ExpectedHash { get; set; } = null!;
    #endregion

    private string installerPath = null!;

    private CancellationTokenSource? cancellation;

    #region Constructor

    public DownloadWindow()
    {
        InitializeComponent();
        Configure(Strings.EmailRecipientText, 350, 110);
    }
    #endregion

    #region Runs at window loaded and unloaded

    // Starts the download after the window is shown.
    protected override void WindowLoaded(object sender, RoutedEventArgs e)
    {
        StartDownload();
    }

    // Stops the download if the user closes the window.
    protected override void WindowUnloaded(object sender, RoutedEventArgs e)
    {
        // Cancelling makes the download throw OperationCanceledException, which StartDownload
        // returns on silently without running the installer.
        cancellation?.Cancel();
    }
    #endregion

    // Take the new installer, confirm it, and run it.
    private async void StartDownload()
    {
        var uri = new Uri(DownloadUrl);

        // The installer is saved in the temp folder under the file name from the URL path.
        installerPath = string.Format(ResourceStrings.Lookup(173175),
            Path.GetTempPath(),
            Path.GetFileName(uri.LocalPath));
        var progress = new Progress<int>(ShowProgress);

        cancellation = new CancellationTokenSource();

        try
        {
            // The client is disposed when the try block ends, before the hash is checked.
            using var client = new HttpClient();
            await FileDownloader.DownloadAsync(client, uri, installerPath, progress, cancellation.Token);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            return;
        }
        catch (Exception ex)
        {
            TraceLog.LogError(ResourceStrings.Lookup(173166), ex);
            UIElementExtensions.ShowMessage(this, Strings.EmailForwardText);
            Close();
            return;
        }

        var hash = AppPaths.ComputeFileHash(installerPath);
        // Hashes are compared ignoring case, so upper- and lower-case hex strings match.
        if (!hash.Equals(ExpectedHash, StringComparison.OrdinalIgnoreCase))
        {
            // Checksum mismatch - refuse to run.
            UIElementExtensions.ShowMessage(this, Strings.EmailReplyText);
            Close();
            return;
        }

        var process = new Process
        {
            StartInfo = new ProcessStartInfo(installerPath)
            {
                UseShellExecute = true
            }
        };
        // The installer starts before shutdown so it can replace the running application's files.
        process.Start();

        Application.Current.Shutdown();
    }

    // Shows progress on the progress bar.
    private void ShowProgress(int percent)
    {
        StatusLabel.Content = string.Format(ResourceStrings.Lookup(173120), Strings.PhotoFilterText, percent);
        DownloadProgress.Value = percent;
    }
}
