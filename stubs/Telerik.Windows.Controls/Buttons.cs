// Stands in for Telerik UI for WPF: buttons, drop-down button and the small content controls.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Telerik.Windows.Controls
{
	public class RadButton : Button
	{
		public static readonly DependencyProperty IsBackgroundVisibleProperty = DependencyProperty.Register(nameof(IsBackgroundVisible), typeof(bool), typeof(RadButton),
			new PropertyMetadata(true, (d, e) =>
			{
				var button = (RadButton)d;
				if ((bool)e.NewValue) { button.ClearValue(BackgroundProperty); button.ClearValue(BorderBrushProperty); }
				else { button.Background = System.Windows.Media.Brushes.Transparent; button.BorderBrush = System.Windows.Media.Brushes.Transparent; }
			}));
		/// <summary>False shows only the content, without the button's background and border.</summary>
		public bool IsBackgroundVisible { get => (bool)GetValue(IsBackgroundVisibleProperty); set => SetValue(IsBackgroundVisibleProperty, value); }
	}

	public class RadToggleButton : ToggleButton { }

	public class RadRadioButton : RadioButton { }

	public class Label : System.Windows.Controls.Label { }

	public class GroupBox : System.Windows.Controls.GroupBox { }

	public class RadBusyIndicator : ContentControl
	{
		public static readonly DependencyProperty IsBusyProperty = DependencyProperty.Register(nameof(IsBusy), typeof(bool), typeof(RadBusyIndicator),
			new PropertyMetadata(false, (d, e) => ((RadBusyIndicator)d).Cursor = (bool)e.NewValue ? System.Windows.Input.Cursors.Wait : null));
		public bool IsBusy { get => (bool)GetValue(IsBusyProperty); set => SetValue(IsBusyProperty, value); }
	}

	/// <summary>A button that opens its DropDownContent in a popup below itself.</summary>
	public class RadDropDownButton : Button
	{
		public static readonly DependencyProperty DropDownContentProperty = DependencyProperty.Register(nameof(DropDownContent), typeof(object), typeof(RadDropDownButton));
		public static readonly DependencyProperty DropDownIndicatorVisibilityProperty = DependencyProperty.Register(nameof(DropDownIndicatorVisibility), typeof(Visibility), typeof(RadDropDownButton),
			new PropertyMetadata(Visibility.Visible, (d, e) => ((RadDropDownButton)d).ShowIndicator()));
		public static readonly DependencyProperty IsOpenProperty = DependencyProperty.Register(nameof(IsOpen), typeof(bool), typeof(RadDropDownButton),
			new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((RadDropDownButton)d).OnIsOpenChanged((bool)e.NewValue)));
		public static readonly RoutedEvent DropDownOpeningEvent = EventManager.RegisterRoutedEvent(nameof(DropDownOpening), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(RadDropDownButton));

		private Popup popup;

		public object DropDownContent { get => GetValue(DropDownContentProperty); set => SetValue(DropDownContentProperty, value); }
		/// <summary>Whether the arrow after the content shows.</summary>
		public Visibility DropDownIndicatorVisibility { get => (Visibility)GetValue(DropDownIndicatorVisibilityProperty); set => SetValue(DropDownIndicatorVisibilityProperty, value); }

		public RadDropDownButton()
		{
			ShowIndicator();
		}

		private void ShowIndicator()
		{
			var panel = new FrameworkElementFactory(typeof(StackPanel));
			panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
			var content = new FrameworkElementFactory(typeof(ContentPresenter));
			content.SetBinding(ContentPresenter.ContentProperty, new System.Windows.Data.Binding());
			panel.AppendChild(content);
			if (DropDownIndicatorVisibility == Visibility.Visible)
			{
				var arrow = new FrameworkElementFactory(typeof(TextBlock));
				arrow.SetValue(TextBlock.TextProperty, " \u25BE");
				panel.AppendChild(arrow);
			}
			ContentTemplate = new DataTemplate { VisualTree = panel };
		}
		public bool IsOpen { get => (bool)GetValue(IsOpenProperty); set => SetValue(IsOpenProperty, value); }
		public event RoutedEventHandler DropDownOpening { add => AddHandler(DropDownOpeningEvent, value); remove => RemoveHandler(DropDownOpeningEvent, value); }

		protected override void OnClick()
		{
			base.OnClick();
			if (DropDownContent != null)
				IsOpen = !IsOpen;
		}

		private void OnIsOpenChanged(bool open)
		{
			if (open)
			{
				RaiseEvent(new RoutedEventArgs(DropDownOpeningEvent, this));
				if (popup == null)
				{
					popup = new Popup { PlacementTarget = this, Placement = PlacementMode.Bottom, StaysOpen = false };
					popup.Closed += (s, e) => IsOpen = false;
				}
				popup.Child = new Border { Child = new ContentPresenter { Content = DropDownContent }, Background = System.Windows.SystemColors.WindowBrush, BorderBrush = System.Windows.SystemColors.ActiveBorderBrush, BorderThickness = new Thickness(1) };
				popup.IsOpen = true;
			}
			else if (popup != null)
			{
				popup.IsOpen = false;
				popup.Child = null;
			}
		}
	}
}
