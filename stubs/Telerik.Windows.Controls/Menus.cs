// Stands in for Telerik UI for WPF: menu, menu items and the context menu attached to any element.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace Telerik.Windows.Controls
{
	public class RadMenu : Menu
	{
		public static readonly DependencyProperty OrientationProperty = DependencyProperty.Register(nameof(Orientation), typeof(Orientation), typeof(RadMenu),
			new PropertyMetadata(Orientation.Horizontal, (d, e) => ((RadMenu)d).ApplyOrientation()));
		public Orientation Orientation { get => (Orientation)GetValue(OrientationProperty); set => SetValue(OrientationProperty, value); }

		private void ApplyOrientation()
		{
			var panel = new FrameworkElementFactory(typeof(StackPanel));
			panel.SetValue(StackPanel.OrientationProperty, Orientation);
			ItemsPanel = new ItemsPanelTemplate(panel);
		}

		protected override DependencyObject GetContainerForItemOverride() => new RadMenuItem();
		protected override bool IsItemItsOwnContainerOverride(object item) => item is MenuItem || item is Separator;
	}

	/// <summary>A menu item whose Click carries RadRoutedEventArgs; IsSeparator shows it as a separator line.</summary>
	public class RadMenuItem : MenuItem
	{
		public static readonly new RoutedEvent ClickEvent = EventManager.RegisterRoutedEvent("Click", RoutingStrategy.Bubble, typeof(RadRoutedEventHandler), typeof(RadMenuItem));
		public static readonly DependencyProperty IsSeparatorProperty = DependencyProperty.Register(nameof(IsSeparator), typeof(bool), typeof(RadMenuItem),
			new PropertyMetadata(false, (d, e) => ((RadMenuItem)d).ApplySeparator()));

		public new event RadRoutedEventHandler Click { add => AddHandler(ClickEvent, value); remove => RemoveHandler(ClickEvent, value); }
		public bool IsSeparator { get => (bool)GetValue(IsSeparatorProperty); set => SetValue(IsSeparatorProperty, value); }

		private void ApplySeparator()
		{
			if (IsSeparator)
			{
				Template = new ControlTemplate(typeof(RadMenuItem)) { VisualTree = new FrameworkElementFactory(typeof(Separator)) };
				Focusable = false;
				IsHitTestVisible = false;
			}
			else
			{
				ClearValue(TemplateProperty);
				ClearValue(FocusableProperty);
				ClearValue(IsHitTestVisibleProperty);
			}
		}

		protected override void OnClick()
		{
			RaiseEvent(new RadRoutedEventArgs(ClickEvent, this));
			base.OnClick();
		}

		protected override DependencyObject GetContainerForItemOverride() => new RadMenuItem();
		protected override bool IsItemItsOwnContainerOverride(object item) => item is MenuItem || item is Separator;
	}

	/// <summary>Groups items; here it is shown as a sub-menu.</summary>
	public class RadMenuGroupItem : RadMenuItem { }

	public class RadMenuSeparatorItem : RadMenuItem
	{
		public RadMenuSeparatorItem() { IsSeparator = true; }
	}

	/// <summary>
	/// Context menu attached to an element with RadContextMenu.ContextMenu. EventName "Click" opens it on a left click
	/// (or a button's Click); otherwise it opens on a right click. ItemClick reports the clicked RadMenuItem as OriginalSource.
	/// </summary>
	public class RadContextMenu : ContextMenu
	{
		public static readonly new DependencyProperty ContextMenuProperty = DependencyProperty.RegisterAttached("ContextMenu", typeof(RadContextMenu), typeof(RadContextMenu),
			new PropertyMetadata(null, OnContextMenuChanged));
		public static readonly DependencyProperty EventNameProperty = DependencyProperty.Register(nameof(EventName), typeof(string), typeof(RadContextMenu), new PropertyMetadata("MouseRightButtonUp"));
		public static readonly RoutedEvent ItemClickEvent = EventManager.RegisterRoutedEvent(nameof(ItemClick), RoutingStrategy.Bubble, typeof(RadRoutedEventHandler), typeof(RadContextMenu));
		public static readonly RoutedEvent OpeningEvent = EventManager.RegisterRoutedEvent(nameof(Opening), RoutingStrategy.Bubble, typeof(RadRoutedEventHandler), typeof(RadContextMenu));

		public RadContextMenu()
		{
			AddHandler(RadMenuItem.ClickEvent, new RadRoutedEventHandler((s, e) => RaiseEvent(new RadRoutedEventArgs(ItemClickEvent, e.OriginalSource))));
		}

		public static RadContextMenu GetContextMenu(DependencyObject element) => (RadContextMenu)element.GetValue(ContextMenuProperty);
		public static void SetContextMenu(DependencyObject element, RadContextMenu value) => element.SetValue(ContextMenuProperty, value);

		public string EventName { get => (string)GetValue(EventNameProperty); set => SetValue(EventNameProperty, value); }
		public event RadRoutedEventHandler ItemClick { add => AddHandler(ItemClickEvent, value); remove => RemoveHandler(ItemClickEvent, value); }
		public event RadRoutedEventHandler Opening { add => AddHandler(OpeningEvent, value); remove => RemoveHandler(OpeningEvent, value); }

		/// <summary>The element the menu is attached to (the target of the last opening).</summary>
		public UIElement UIElement { get; private set; }
		/// <summary>The element under the mouse when the menu was opened.</summary>
		public UIElement ClickedElement { get; private set; }
		public Point MousePosition { get; private set; }

		public T GetClickedElement<T>() where T : DependencyObject
		{
			DependencyObject current = ClickedElement;
			while (current != null && current is not T)
				current = current is Visual || current is System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current);
			return (T)current;
		}

		private bool IsLeftClickMenu => EventName == "Click" || EventName == "MouseLeftButtonUp" || EventName == "MouseLeftButtonDown";

		private static void OnContextMenuChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			if (d is not UIElement element)
				return;
			element.RemoveHandler(UIElement.PreviewMouseRightButtonUpEvent, new MouseButtonEventHandler(OnOwnerMouseUp));
			element.RemoveHandler(UIElement.PreviewMouseLeftButtonUpEvent, new MouseButtonEventHandler(OnOwnerMouseUp));
			element.RemoveHandler(ButtonBase.ClickEvent, new RoutedEventHandler(OnOwnerClick));
			if (e.NewValue is RadContextMenu menu)
			{
				// The menu is not in the element's tree, so it takes the element's data context.
				if (menu.ReadLocalValue(DataContextProperty) == DependencyProperty.UnsetValue && System.Windows.Data.BindingOperations.GetBinding(menu, DataContextProperty) == null)
					menu.SetBinding(DataContextProperty, new System.Windows.Data.Binding(nameof(DataContext)) { Source = element });
				if (menu.IsLeftClickMenu && element is ButtonBase)
					element.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(OnOwnerClick), true);
				else if (menu.IsLeftClickMenu)
					element.AddHandler(UIElement.PreviewMouseLeftButtonUpEvent, new MouseButtonEventHandler(OnOwnerMouseUp), true);
				else
					element.AddHandler(UIElement.PreviewMouseRightButtonUpEvent, new MouseButtonEventHandler(OnOwnerMouseUp), true);
			}
		}

		private static void OnOwnerMouseUp(object sender, MouseButtonEventArgs e)
		{
			var element = (UIElement)sender;
			var menu = GetContextMenu(element);
			if (menu == null)
				return;
			menu.Open(element, e.OriginalSource as UIElement, e.GetPosition(element));
			e.Handled = true;
		}

		private static void OnOwnerClick(object sender, RoutedEventArgs e)
		{
			var element = (UIElement)sender;
			GetContextMenu(element)?.Open(element, element, new Point());
		}

		private void Open(UIElement target, UIElement clicked, Point position)
		{
			UIElement = target;
			ClickedElement = clicked;
			MousePosition = position;
			var opening = new RadRoutedEventArgs(OpeningEvent, this);
			RaiseEvent(opening);
			if (opening.Handled)
				return;
			PlacementTarget = target;
			IsOpen = true;
		}

		protected override DependencyObject GetContainerForItemOverride() => new RadMenuItem();
		protected override bool IsItemItsOwnContainerOverride(object item) => item is MenuItem || item is Separator;
	}
}
