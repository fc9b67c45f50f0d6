using System;
using System.Windows;

namespace Recipes
{
	public partial class PrintDialog : DialogWindow
	{
		/// <summary>
		/// Renders the recipes with the current options and shows the browser's print preview.
		/// </summary>
		private async void PreviewLink_Click(object? sender, RoutedEventArgs e)
		{
			ReadOptions();

			try
			{
				var html = await GenerateHtml();
				// The window may close during background work, so the host is checked after each
				// await.
				if (isClosed || webViewHost == null)
				{
					return;
				}

				await NavigateAsync(html);
				if (isClosed || webViewHost == null)
				{
					return;
				}

				// Shows the browser's own print dialog for the page that was just rendered.
				webViewHost.ShowPrintDialog();
			}
			catch (Exception ex)
			{
				TraceLog.LogError(ResourceStrings.Lookup(72466), ex);
			}
		}
	}
}
