/*
 * Keeps the duplex combo in step with the selected printer. The current choice is saved into
 * settings, the combo is reset to the modes built from a null capability, and the printer's real
 * duplexing capability is then read on a worker thread. The result is applied only if the dialog
 * is still open and the same printer is still selected, so a slow lookup for an earlier printer
 * cannot overwrite a later one.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Printing;

namespace Recipes
{
	public partial class PrintDialog : DialogWindow
	{
		/// <summary>
		/// Loads the two-sided printing options of the selected printer in the background.
		/// </summary>
		private async void LoadDuplexOptions()
		{
			// Save the current choice before the reset below replaces duplexOptions and the combo
			// items.
			StoreDuplexSelection();
			int selectedIndex = printerCombo.SelectedIndex;
			// Combo index 0 is the PDF entry, so printer names sit one position lower in
			// printerNames.
			string? printerName = selectedIndex > 0 ? printerNames[selectedIndex - 1] : null;
			ApplyDuplexOptions(DuplexMapper.BuildPrintModes(null));
			if (printerName == null)
			{
				return;
			}

			var options = await Task.Run(() => GetDuplexOptions(printerName));
			if (!isClosed && printerCombo.SelectedIndex == selectedIndex)
			{
				ApplyDuplexOptions(options);
			}
		}

		private static List<CookState> GetDuplexOptions(string printerName)
		{
			try
			{
				using (var printServer = new LocalPrintServer())
				{
					// If no queue matches, the chain yields null, which gives the same fallback
					// modes as the catch block.
					return DuplexMapper.BuildPrintModes(printServer
						.GetPrintQueues(new[] { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections })
						.FirstOrDefault(queue => queue.FullName == printerName)?
						.GetPrintCapabilities().DuplexingCapability);
				}
			}
			catch (Exception ex)
			{
				TraceLog.LogError(ResourceStrings.Lookup(96143) + printerName + ResourceStrings.Lookup(95837), ex);
				return DuplexMapper.BuildPrintModes(null);
			}
		}

		private void ApplyDuplexOptions(List<CookState> options)
		{
			duplexOptions = options;
			int index = options.IndexOf(settings.Format);
			duplexCombo.ItemsSource = options.Select(option => ImageFormatExtensions.GetTitle(option)).ToList();
			// IndexOf returns -1 when the saved format is not offered, so the first mode is
			// selected.
			duplexCombo.SelectedIndex = Math.Max(index, 0);
			// With a single mode there is nothing to choose, and the combo stays disabled.
			duplexCombo.IsEnabled = options.Count > 1;
		}

		private void StoreDuplexSelection()
		{
			if (duplexCombo.IsEnabled && duplexCombo.SelectedIndex >= 0)
			{
				settings.Format = duplexOptions[duplexCombo.SelectedIndex];
			}
		}
	}
}
