// Stands in for Telerik UI for WPF: RadWindow (content hosted in a WPF window when shown) and its dialogs.
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace Telerik.Windows.Controls
{
	public class WindowClosedEventArgs : EventArgs
	{
		public bool? DialogResult { get; set; }
		public string PromptResult { get; set; }
	}

	public class WindowPreviewClosedEventArgs : RadRoutedEventArgs
	{
		public bool? Cancel { get; set; }
		public bool? DialogResult { get; set; }
	}

	public class HostWindowCreatedEventArgs : EventArgs
	{
		public HostWindowCreatedEventArgs(Window hostWindow) { HostWindow = hostWindow; }
		public Window HostWindow { get; }
	}

	/// <summary>Content shown in its own WPF window (the host), created when it is shown.</summary>
	public abstract class WindowBase : HeaderedContentControl
	{
		public static readonly DependencyProperty WindowStateProperty = DependencyProperty.Register(nameof(WindowState), typeof(WindowState), typeof(WindowBase),
			new PropertyMetadata(WindowState.Normal, (d, e) => { if (((WindowBase)d).host is Window w) w.WindowState = (WindowState)e.NewValue; }));
		public static readonly DependencyProperty WindowStartupLocationProperty = DependencyProperty.Register(nameof(WindowStartupLocation), typeof(WindowStartupLocation), typeof(WindowBase), new PropertyMetadata(WindowStartupLocation.Manual));
		public static readonly DependencyProperty ResizeModeProperty = DependencyProperty.Register(nameof(ResizeMode), typeof(ResizeMode), typeof(WindowBase), new PropertyMetadata(ResizeMode.CanResize));
		public static readonly DependencyProperty SizeToContentProperty = DependencyProperty.Register(nameof(SizeToContent), typeof(bool), typeof(WindowBase));
		public static readonly DependencyProperty LeftProperty = DependencyProperty.Register(nameof(Left), typeof(double), typeof(WindowBase), new PropertyMetadata(double.NaN));
		public static readonly DependencyProperty TopProperty = DependencyProperty.Register(nameof(Top), typeof(double), typeof(WindowBase), new PropertyMetadata(double.NaN));

		private Window host;

		public WindowState WindowState { get => (WindowState)GetValue(WindowStateProperty); set => SetValue(WindowStateProperty, value); }
		public WindowStartupLocation WindowStartupLocation { get => (WindowStartupLocation)GetValue(WindowStartupLocationProperty); set => SetValue(WindowStartupLocationProperty, value); }
		public ResizeMode ResizeMode { get => (ResizeMode)GetValue(ResizeModeProperty); set => SetValue(ResizeModeProperty, value); }
		public bool SizeToContent { get => (bool)GetValue(SizeToContentProperty); set => SetValue(SizeToContentProperty, value); }
		public double Left { get => (double)GetValue(LeftProperty); set => SetValue(LeftProperty, value); }
		public double Top { get => (double)GetValue(TopProperty); set => SetValue(TopProperty, value); }

		/// <summary>The window (or control inside one) this window stays above.</summary>
		public ContentControl Owner { get; set; }
		public bool? DialogResult { get; set; }
		public bool HideMinimizeButton { get; set; }
		public bool HideMaximizeButton { get; set; }
		public bool IsOpen => host != null;

		public event EventHandler<WindowClosedEventArgs> Closed;
		public event EventHandler<WindowPreviewClosedEventArgs> PreviewClosed;
		public event EventHandler<HostWindowCreatedEventArgs> HostCreated;
		public event EventHandler Activated;

		public void Show() => Open(false);

		/// <summary>Shows the window modally and returns its DialogResult when it closes.</summary>
		public bool? ShowDialog()
		{
			Open(true);
			return DialogResult;
		}

		public void Close()
		{
			host?.Close();
		}

		private void Open(bool modal)
		{
			if (host != null)
			{
				host.Activate();
				return;
			}
			DialogResult = null;
			var window = new Window
			{
				Title = Header?.ToString() ?? "",
				WindowStartupLocation = WindowStartupLocation,
				ResizeMode = ResizeMode,
				SizeToContent = SizeToContent ? System.Windows.SizeToContent.WidthAndHeight : System.Windows.SizeToContent.Manual,
			};
			if (!double.IsNaN(Width)) window.Width = Width;
			if (!double.IsNaN(Height)) window.Height = Height;
			window.MinWidth = MinWidth;
			window.MinHeight = MinHeight;
			if (!double.IsNaN(Left)) window.Left = Left;
			if (!double.IsNaN(Top)) window.Top = Top;
			if (Owner != null && (Owner as Window ?? Window.GetWindow(Owner)) is Window owner && owner != window && owner.IsLoaded)
				window.Owner = owner;
			else if (WindowStartupLocation == WindowStartupLocation.CenterOwner)
				window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
			host = window;
			HostCreated?.Invoke(this, new HostWindowCreatedEventArgs(window));
			// While shown, the size belongs to the host, so the content fills its client area.
			SetCurrentValue(WidthProperty, double.NaN);
			SetCurrentValue(HeightProperty, double.NaN);
			window.Content = this;
			window.WindowState = WindowState;
			window.Activated += (s, e) => Activated?.Invoke(this, EventArgs.Empty);
			window.StateChanged += (s, e) => WindowState = window.WindowState;
			window.Closing += OnHostClosing;
			window.Closed += OnHostClosed;
			if (modal)
				window.ShowDialog();
			else
				window.Show();
		}

		/// <summary>
		/// While shown, Width, Height, Left and Top set on this window go to the host; the content's own size goes back to
		/// filling the host once the setter's caller has run, so a value read right after it is set is still there.
		/// </summary>
		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			if (host == null || e.NewValue is not double value || double.IsNaN(value))
				return;
			if (e.Property == LeftProperty) host.Left = value;
			else if (e.Property == TopProperty) host.Top = value;
			else if (e.Property == WidthProperty || e.Property == HeightProperty)
			{
				host.SetValue(e.Property, value);
				Dispatcher.BeginInvoke(new Action(() => { if (host != null) SetCurrentValue(e.Property, double.NaN); }));
			}
		}

		/// <summary>Width, Height, Left and Top take the host's (restored) bounds before PreviewClosed, so handlers can save them.</summary>
		private void OnHostClosing(object sender, CancelEventArgs e)
		{
			var window = (Window)sender;
			var bounds = window.WindowState == WindowState.Normal ? new Rect(window.Left, window.Top, window.ActualWidth, window.ActualHeight) : window.RestoreBounds;
			if (!bounds.IsEmpty)
			{
				SetCurrentValue(LeftProperty, bounds.Left);
				SetCurrentValue(TopProperty, bounds.Top);
				SetCurrentValue(WidthProperty, bounds.Width);
				SetCurrentValue(HeightProperty, bounds.Height);
			}
			var args = new WindowPreviewClosedEventArgs { DialogResult = DialogResult };
			PreviewClosed?.Invoke(this, args);
			if (args.Cancel == true)
			{
				e.Cancel = true;
				SetCurrentValue(WidthProperty, double.NaN);
				SetCurrentValue(HeightProperty, double.NaN);
			}
		}

		private void OnHostClosed(object sender, EventArgs e)
		{
			var window = (Window)sender;
			window.Content = null;
			host = null;
			OnClosed(new WindowClosedEventArgs { DialogResult = DialogResult });
		}

		protected virtual void OnClosed(WindowClosedEventArgs args) => Closed?.Invoke(this, args);
	}

	public class RadWindow : WindowBase
	{
		public static void Alert(object content) => Alert(new DialogParameters { Content = content });
		public static void Alert(DialogParameters parameters) => ShowPredefined(parameters, false);
		public static void Confirm(DialogParameters parameters) => ShowPredefined(parameters, true);

		/// <summary>A message with OK (and Cancel for a confirmation); Closed reports true for OK.</summary>
		private static void ShowPredefined(DialogParameters parameters, bool withCancel)
		{
			var window = new RadWindow
			{
				Header = parameters.Header,
				Owner = parameters.Owner,
				WindowStartupLocation = parameters.DialogStartupLocation,
				ResizeMode = ResizeMode.NoResize,
				SizeToContent = true,
			};
			var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
			var ok = new RadButton { Content = parameters.OkButtonContent ?? LocalizationManager.GetString("Ok"), IsDefault = true, MinWidth = 80, Margin = new Thickness(4, 0, 0, 0) };
			ok.Click += (s, e) => { window.DialogResult = true; window.Close(); };
			buttons.Children.Add(ok);
			if (withCancel)
			{
				var cancel = new RadButton { Content = parameters.CancelButtonContent ?? LocalizationManager.GetString("Cancel"), IsCancel = true, MinWidth = 80, Margin = new Thickness(4, 0, 0, 0) };
				cancel.Click += (s, e) => { window.DialogResult = false; window.Close(); };
				buttons.Children.Add(cancel);
			}
			var panel = new DockPanel { Margin = new Thickness(12) };
			DockPanel.SetDock(buttons, Dock.Bottom);
			panel.Children.Add(buttons);
			panel.Children.Add(parameters.Content as UIElement ?? new TextBlock { Text = parameters.Content?.ToString(), TextWrapping = TextWrapping.Wrap });
			window.Content = panel;
			if (parameters.Closed != null)
				window.Closed += parameters.Closed;
			window.ShowDialog();
		}
	}

	public class DialogParameters
	{
		public object Content { get; set; }
		public object Header { get; set; }
		public ContentControl Owner { get; set; }
		public object OkButtonContent { get; set; }
		public object CancelButtonContent { get; set; }
		public WindowStartupLocation DialogStartupLocation { get; set; } = WindowStartupLocation.CenterOwner;
		public EventHandler<WindowClosedEventArgs> Closed { get; set; }
	}
}
