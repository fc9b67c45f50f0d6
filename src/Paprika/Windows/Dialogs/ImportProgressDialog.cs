/*
 * Imports one recipe file on a background task and shows its progress and outcome. WindowLoaded
 * starts Import at once, so Filename and Format must be set before the dialog is shown. Import
 * runs RecipeReader with this dialog as its progress sink and a shared cancellation token.
 * ImportProgress, called from the worker, queues its updates onto the UI thread. _Importing tells
 * the button and the closing handler whether to cancel a running import or just close, and
 * busy-status begin and end messages surround the work.
 */
using Paprika.Messages;
using Paprika.Shared.Database;
using Paprika.Windows.Base;
using Paprika.Windows.Billing;
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Recipes;
using Format = Recipes.RecipeReader.RecipeSource;
using Strings = Paprika.Localization.Strings;

namespace Paprika.Windows.Dialogs
{
  /// <summary>
  /// Interaction logic for ImportProgressDialog.xaml
  /// </summary>
  public partial class ImportProgressDialog : BaseWindow, RecipeImporter.IImportProgress
  {
    public string Filename
    {
      get => _Filename;
      set => _Filename = value;
    }

    public Format Format
    {
      get => _Format;
      set => _Format = value;
    }

    private string _Filename;
    private Format _Format;
    private CancellationTokenSource _CancellationTokenSource;

    private bool _Importing = false;

    public ImportProgressDialog()
    {
      InitializeComponent();
    }

    protected override void WindowLoaded(object sender, RoutedEventArgs e)
    {
      MessageText.Text = string.Format(Strings.ImportProgressDialogMessageProcessing, 0);
      OkCancelButton.Content = Strings.Cancel;
      Import();
    }

    private void WindowClosing(object sender, CancelEventArgs e)
    {
      // Closing the window during an import cancels the token.
      if (_Importing)
      {
        _CancellationTokenSource.Cancel();
      }
    }

    private void OkCancel_Click(object sender, RoutedEventArgs e)
    {
      // During an import the button cancels and returns false. Afterwards it reads Close and
      // returns true.
      if (_Importing)
      {
        _CancellationTokenSource.Cancel();
        this.DialogResult = false;
      }
      else
      {
        this.DialogResult = true;
      }
    }

    public async void Import()
    {
      try
      {
        _Importing = true;

        global::Recipes.MessageBus.Instance.Publish(new BeginBusyStatusChangedMessage());
        _CancellationTokenSource = new CancellationTokenSource();

        // The token also goes to Task.Run, so a cancel before the task starts ends in
        // OperationCanceledException.
        var (TotalRecipes, FailedRecipes) = await Task.Run(() =>
        {
          var importer = new RecipeReader
          {
            Options = this,
            Cancellation = _CancellationTokenSource.Token
          };
          return importer.ReadRecipe(Filename, Format);
        },
        _CancellationTokenSource.Token);

        // For example, Total 10 and Failed 3 shows a line for 7 imported and then one for 3
        // failed. A total of 0 is reported as an unknown format.
        if (TotalRecipes > 0)
        {
          var message = "";
          var RecipesImported = TotalRecipes - FailedRecipes;
          if (RecipesImported > 0)
          {
            message = message + string.Format(Strings.ImportProgressDialogMessageImported, RecipesImported) + Environment.NewLine;
          }
          if (FailedRecipes > 0)
          {
            message = message + string.Format(Strings.ImportProgressDialogMessageFailed, FailedRecipes);
          }

          Title = Strings.ImportProgressDialogTitleSucceeded;
          MessageText.Text = message;
        }
        else
        {
          Title = Strings.ImportProgressDialogTitleFailed;
          MessageText.Text = string.Format(Strings.Error_UnknownImportFormat, SourceExtensions.GetTitle(Format));
          ProgressBar.Visibility = Visibility.Collapsed;
        }

        ProgressBar.IsIndeterminate = false;
        ProgressBar.Maximum = 1.0;
        ProgressBar.Value = 1.0;
        OkCancelButton.Content = Strings.Close;

      }
      catch (OperationCanceledException)
      {
        Title = Strings.ImportProgressDialogTitleCanceled;
        MessageText.Text = Strings.ImportProgressDialogTitleCanceled;
      }
      catch (ImportCanceledException)
      {
        // An ImportCanceledException closes this dialog and opens the purchase dialog instead.
        var window = new PurchaseDialog(false, true)
        {
          Owner = Owner
        };
        this.DialogResult = false;
        window.Show();
      }
      catch (Exception ex)
      {
        global::Recipes.TraceLog.LogError("Failed to import recipes!", ex);
        Title = Strings.ImportProgressDialogTitleFailed;
        MessageText.Text = ex.Message;
        ProgressBar.Visibility = Visibility.Collapsed;
        OkCancelButton.Content = Strings.Close;
      }
      finally
      {
        // Runs on success and on every caught exception, so the busy state is always ended.
        global::Recipes.MessageBus.Instance.Publish(new EndBusyStatusChangedMessage());
      }

      // Reached after any caught exception, so late progress callbacks are then ignored.
      _Importing = false;
    }

    public void ImportProgress(int processedRecipes, int? totalRecipes)
    {
      // BeginInvoke queues the update without blocking the worker. The _Importing check drops
      // updates that arrive after the import has ended.
      this.Dispatcher.BeginInvoke(new Action(() =>
      {
        if (_Importing == false)
        {
          return;
        }

        if (totalRecipes.HasValue)
        {
          MessageText.Text = string.Format(Strings.ImportProgressDialogMessageProcessingOf, processedRecipes, totalRecipes.Value);

          // The first known total switches the bar from indeterminate to the range 0 to total.
          // Later totals do not change the maximum.
          if (ProgressBar.IsIndeterminate)
          {
            ProgressBar.IsIndeterminate = false;
            ProgressBar.Minimum = 0.0;
            ProgressBar.Maximum = totalRecipes.Value;
          }

          ProgressBar.Value = processedRecipes;
        }
        else
        {
          // A null total shows only the running count.
          MessageText.Text = string.Format(Strings.ImportProgressDialogMessageProcessing, processedRecipes);
        }
      }));
    }
  }
}
