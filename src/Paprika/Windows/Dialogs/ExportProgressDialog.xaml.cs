/*
 * Runs an export on a background task as soon as the window loads, shows its progress, and lets
 * the user stop it with the button or by closing the window. The caller sets the public properties
 * before showing the dialog. ExportFile passes this dialog to an ExportService as its progress
 * sink, together with the shared cancellation token. m_isTaskRunning decides whether the button
 * cancels the export or just closes the dialog.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Paprika.Shared.Models;
using Paprika.Windows.Base;
using Recipes;
using Recipe = Recipes.Recipe4;
using strings = Paprika.Localization.Strings;

namespace Paprika.Windows.Dialogs
{
	public partial class ExportProgressDialog : ExportTaskBase.IExportProgress
	{
		public ItemFlag CookWare { get; set; }
		public List<Recipe> Recipes { get; set; }
		public object Categories { get; set; }
		public DensityMode Format { get; set; }
		public bool ExportImages { get; set; } = true;
		public string ExportFilePath { get; set; }

		private CancellationTokenSource      m_cancelTask;
		private bool                         m_isTaskRunning;

		//---------------------------------------------------------------------

		public ExportProgressDialog()
		{
			InitializeComponent();
		}

		//---------------------------------------------------------------------

		protected override void WindowLoaded(object sender, RoutedEventArgs e)
		{
			MessageText.Text = string.Format(strings.XMessageExportProgress, 0);
			OkCancelButton.Content = strings.Cancel;
			ExportTask();
		}

		private void WindowClosing(object sender, CancelEventArgs e)
		{
			if (m_isTaskRunning)
				m_cancelTask.Cancel();
		}

		private void HandleOkCancelButtonClick(object sender, RoutedEventArgs e)
		{
			// While the export runs, the button cancels it and closes the dialog with false. After
			// it finishes or fails, the button closes the dialog with true.
			if (m_isTaskRunning)
				m_cancelTask.Cancel();

			DialogResult = m_isTaskRunning ? false : true;
		}

		//---------------------------------------------------------------------

		public async void ExportTask()
		{
			m_isTaskRunning = true;

			try
			{
				m_cancelTask = new CancellationTokenSource();
				// The token given to Task.Run only stops a task that has not started yet. Stopping
				// a running export depends on the exporter watching the same token, which
				// ExportFile hands to it.
				int exported = await Task.Run(() => ExportFile(), m_cancelTask.Token);
				Title = strings.XMessageExportExportComplete;
				MessageText.Text = string.Format(strings.XMessageExportFileExported, exported, Path.GetFileName(ExportFilePath));
				OkCancelButton.Content = strings.Close;
			}
			catch (OperationCanceledException)
			{
			}
			catch (Exception ex)
			{
				global::Recipes.TraceLog.LogError(nameof(Dialogs), ex);
				Title = strings.XMessageExportExportError;
				MessageText.Text = ex.Message;
				ProgressBar.Visibility = Visibility.Hidden;
				OkCancelButton.Content = strings.Close;
			}

			// This is reached after success and after errors alike, so the next button click
			// closes the dialog instead of cancelling.
			m_isTaskRunning = false;
		}

		//---------------------------------------------------------------------

		public void ExportProgress(int processedRecipes, int totalRecipes)
		{
			// The exporter calls this from the worker thread. BeginInvoke queues the update on the
			// UI thread without blocking the export.
			Dispatcher.BeginInvoke((global::System.Action)(() =>
			{
				MessageText.Text = string.Format(strings.XMessageExportExportProgress, processedRecipes, totalRecipes);
				ProgressBar.Value = processedRecipes;
				ProgressBar.Maximum = totalRecipes;
			}));
		}

		//---------------------------------------------------------------------

		private int ExportFile()
		{
			var exporter = new ExportService();
			exporter.Progress = this;
			exporter.CancellationToken = m_cancelTask.Token;

			// When CookWare is Off, the Categories object is exported. Otherwise each listed
			// recipe is fetched again by its Uid from the meal group service before it is
			// exported.
			if (CookWare == ItemFlag.Off)
				return exporter.Export(Categories, Format, ExportFilePath, ExportImages);
			else
				return exporter.Export(Recipes.Select(recipe => Stores.MealGroupService.GetRecipeByUid(recipe.Uid)), Format, ExportFilePath, ExportImages);
		}
	}
}
