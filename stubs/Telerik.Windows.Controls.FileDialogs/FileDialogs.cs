// Stands in for Telerik UI for WPF (file dialogs): a folder/file browser control and a save dialog over the system one.
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using Telerik.Windows.Controls.FileDialogs;

[assembly: XmlnsDefinition("http://schemas.telerik.com/2008/xaml/presentation", "Telerik.Windows.Controls")]
[assembly: XmlnsDefinition("http://schemas.telerik.com/2008/xaml/presentation", "Telerik.Windows.Controls.FileDialogs")]

namespace Telerik.Windows.Controls.FileDialogs
{
	/// <summary>
	/// Lists the folders and (unless IsFolderBrowser) the files of CurrentDirectoryPath that match the chosen Filter entry;
	/// double-clicking a folder opens it, selecting an entry sets SelectedFileName.
	/// </summary>
	public class ExplorerControl : Control
	{
		public static readonly DependencyProperty SelectedFileNameProperty = DependencyProperty.Register(nameof(SelectedFileName), typeof(string), typeof(ExplorerControl));
		public static readonly DependencyProperty CurrentDirectoryPathProperty = DependencyProperty.Register(nameof(CurrentDirectoryPath), typeof(string), typeof(ExplorerControl),
			new PropertyMetadata(null, (d, e) => ((ExplorerControl)d).Fill()));
		public static readonly DependencyProperty FilterProperty = DependencyProperty.Register(nameof(Filter), typeof(string), typeof(ExplorerControl),
			new PropertyMetadata(null, (d, e) => ((ExplorerControl)d).Fill()));
		public static readonly DependencyProperty FilterIndexProperty = DependencyProperty.Register(nameof(FilterIndex), typeof(int), typeof(ExplorerControl),
			new PropertyMetadata(0, (d, e) => ((ExplorerControl)d).Fill()));
		public static readonly DependencyProperty IsFolderBrowserProperty = DependencyProperty.Register(nameof(IsFolderBrowser), typeof(bool), typeof(ExplorerControl),
			new PropertyMetadata(false, (d, e) => ((ExplorerControl)d).Fill()));
		public static readonly DependencyProperty ExpandToCurrentDirectoryProperty = DependencyProperty.Register(nameof(ExpandToCurrentDirectory), typeof(bool), typeof(ExplorerControl));

		private readonly ListBox list = new ListBox();
		private readonly TextBlock location = new TextBlock { Margin = new Thickness(2) };

		public ExplorerControl()
		{
			Template = new ControlTemplate(typeof(ExplorerControl)) { VisualTree = new FrameworkElementFactory(typeof(ContentPresenter), "Host") };
			list.SelectionChanged += (s, e) =>
			{
				if (list.SelectedItem is ListBoxItem item && item.Tag is string path && (IsFolderBrowser || File.Exists(path)))
					SelectedFileName = path;
			};
			list.MouseDoubleClick += (s, e) =>
			{
				if (list.SelectedItem is ListBoxItem item && item.Tag is string path && Directory.Exists(path))
					CurrentDirectoryPath = path;
			};
		}

		public string SelectedFileName { get => (string)GetValue(SelectedFileNameProperty); set => SetValue(SelectedFileNameProperty, value); }
		public string CurrentDirectoryPath { get => (string)GetValue(CurrentDirectoryPathProperty); set => SetValue(CurrentDirectoryPathProperty, value); }
		public string Filter { get => (string)GetValue(FilterProperty); set => SetValue(FilterProperty, value); }
		public int FilterIndex { get => (int)GetValue(FilterIndexProperty); set => SetValue(FilterIndexProperty, value); }
		public bool IsFolderBrowser { get => (bool)GetValue(IsFolderBrowserProperty); set => SetValue(IsFolderBrowserProperty, value); }
		public bool ExpandToCurrentDirectory { get => (bool)GetValue(ExpandToCurrentDirectoryProperty); set => SetValue(ExpandToCurrentDirectoryProperty, value); }

		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
			if (GetTemplateChild("Host") is ContentPresenter host)
			{
				var panel = new DockPanel();
				DockPanel.SetDock(location, Dock.Top);
				panel.Children.Add(location);
				panel.Children.Add(list);
				host.Content = panel;
			}
			Fill();
		}

		/// <summary>The patterns of the FilterIndex-th (0-based) "name|patterns" pair of Filter.</summary>
		private string[] Patterns()
		{
			var parts = (Filter ?? "").Split('|');
			int pair = Math.Max(0, FilterIndex);
			if (parts.Length < 2 || pair * 2 + 1 >= parts.Length)
				return new[] { "*" };
			return parts[pair * 2 + 1].Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
		}

		private void Fill()
		{
			list.Items.Clear();
			var dir = CurrentDirectoryPath;
			location.Text = dir;
			if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
				return;
			var parent = Directory.GetParent(dir);
			if (parent != null)
				list.Items.Add(new ListBoxItem { Content = "..", Tag = parent.FullName });
			try
			{
				foreach (var d in Directory.GetDirectories(dir).OrderBy(p => p, StringComparer.CurrentCultureIgnoreCase))
					list.Items.Add(new ListBoxItem { Content = "\U0001F4C1 " + System.IO.Path.GetFileName(d), Tag = d });
				if (!IsFolderBrowser)
					foreach (var f in Patterns().SelectMany(p => Directory.GetFiles(dir, p)).Distinct().OrderBy(p => p, StringComparer.CurrentCultureIgnoreCase))
						list.Items.Add(new ListBoxItem { Content = System.IO.Path.GetFileName(f), Tag = f });
			}
			catch (UnauthorizedAccessException) { }
			catch (IOException) { }
		}
	}
}

namespace Telerik.Windows.Controls
{
	/// <summary>Asks for a file to save to, through the system save dialog.</summary>
	public class RadSaveFileDialog
	{
		public string FileName { get; set; }
		public string DefaultExt { get; set; }
		public string Filter { get; set; }
		public int FilterIndex { get; set; } = 1;
		public string InitialDirectory { get; set; }
		public bool RestoreDirectory { get; set; }
		public ContentControl Owner { get; set; }
		public bool? DialogResult { get; private set; }

		public bool? ShowDialog()
		{
			var dialog = new Microsoft.Win32.SaveFileDialog { FileName = FileName, DefaultExt = DefaultExt, Filter = Filter, FilterIndex = FilterIndex, InitialDirectory = InitialDirectory, RestoreDirectory = RestoreDirectory };
			var owner = Owner as Window ?? (Owner != null ? Window.GetWindow(Owner) : null);
			DialogResult = owner != null ? dialog.ShowDialog(owner) : dialog.ShowDialog();
			if (DialogResult == true)
				FileName = dialog.FileName;
			return DialogResult;
		}
	}
}
