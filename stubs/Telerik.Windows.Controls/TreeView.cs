// Stands in for Telerik UI for WPF: tree view and panel bar.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Telerik.Windows.Controls
{
	public class RadTreeViewItemPreparedEventArgs : RadRoutedEventArgs
	{
		public RadTreeViewItemPreparedEventArgs(RoutedEvent routedEvent, object source, RadTreeViewItem preparedItem) : base(routedEvent, source) { PreparedItem = preparedItem; }
		public RadTreeViewItem PreparedItem { get; }
	}

	public class RadTreeViewItemEditedEventArgs : RadRoutedEventArgs
	{
		public RadTreeViewItemEditedEventArgs(RoutedEvent routedEvent, object source, object oldValue, object newValue) : base(routedEvent, source)
		{
			OldValue = oldValue;
			NewValue = newValue;
		}
		public object OldValue { get; }
		public object NewValue { get; }
	}

	/// <summary>
	/// Tree view with SelectionChanged/PreviewSelectionChanged (a handled preview keeps the old selection), ItemClick,
	/// ItemPrepared, check boxes (IsOptionElementsEnabled) and in-place editing of headers (F2 when IsEditable).
	/// </summary>
	public class RadTreeView : TreeView
	{
		public static readonly DependencyProperty IsDragDropEnabledProperty = DependencyProperty.Register(nameof(IsDragDropEnabled), typeof(bool), typeof(RadTreeView));
		public static readonly DependencyProperty IsEditableProperty = DependencyProperty.Register(nameof(IsEditable), typeof(bool), typeof(RadTreeView));
		public static readonly DependencyProperty IsOptionElementsEnabledProperty = DependencyProperty.Register(nameof(IsOptionElementsEnabled), typeof(bool), typeof(RadTreeView));
		public static readonly DependencyProperty ItemEditTemplateProperty = DependencyProperty.Register(nameof(ItemEditTemplate), typeof(DataTemplate), typeof(RadTreeView));
		public static readonly RoutedEvent SelectionChangedEvent = EventManager.RegisterRoutedEvent(nameof(SelectionChanged), RoutingStrategy.Bubble, typeof(SelectionChangedEventHandler), typeof(RadTreeView));
		public static readonly RoutedEvent PreviewSelectionChangedEvent = EventManager.RegisterRoutedEvent(nameof(PreviewSelectionChanged), RoutingStrategy.Bubble, typeof(SelectionChangedEventHandler), typeof(RadTreeView));
		public static readonly RoutedEvent ItemClickEvent = EventManager.RegisterRoutedEvent(nameof(ItemClick), RoutingStrategy.Bubble, typeof(RadRoutedEventHandler), typeof(RadTreeView));
		public static readonly RoutedEvent ItemPreparedEvent = EventManager.RegisterRoutedEvent(nameof(ItemPrepared), RoutingStrategy.Bubble, typeof(EventHandler<RadTreeViewItemPreparedEventArgs>), typeof(RadTreeView));
		public static readonly RoutedEvent EditedEvent = EventManager.RegisterRoutedEvent(nameof(Edited), RoutingStrategy.Bubble, typeof(EventHandler<RadTreeViewItemEditedEventArgs>), typeof(RadTreeView));
		public static readonly RoutedEvent CheckedEvent = RadTreeViewItem.CheckedEvent.AddOwner(typeof(RadTreeView));
		public static readonly RoutedEvent UncheckedEvent = RadTreeViewItem.UncheckedEvent.AddOwner(typeof(RadTreeView));
		public static readonly RoutedEvent ExpandedEvent = RadTreeViewItem.ExpandedEvent.AddOwner(typeof(RadTreeView));
		public static readonly RoutedEvent CollapsedEvent = RadTreeViewItem.CollapsedEvent.AddOwner(typeof(RadTreeView));

		private bool reverting;

		public bool IsDragDropEnabled { get => (bool)GetValue(IsDragDropEnabledProperty); set => SetValue(IsDragDropEnabledProperty, value); }
		public bool IsEditable { get => (bool)GetValue(IsEditableProperty); set => SetValue(IsEditableProperty, value); }
		public bool IsOptionElementsEnabled { get => (bool)GetValue(IsOptionElementsEnabledProperty); set => SetValue(IsOptionElementsEnabledProperty, value); }
		public DataTemplate ItemEditTemplate { get => (DataTemplate)GetValue(ItemEditTemplateProperty); set => SetValue(ItemEditTemplateProperty, value); }

		public event SelectionChangedEventHandler SelectionChanged { add => AddHandler(SelectionChangedEvent, value); remove => RemoveHandler(SelectionChangedEvent, value); }
		public event SelectionChangedEventHandler PreviewSelectionChanged { add => AddHandler(PreviewSelectionChangedEvent, value); remove => RemoveHandler(PreviewSelectionChangedEvent, value); }
		public event RadRoutedEventHandler ItemClick { add => AddHandler(ItemClickEvent, value); remove => RemoveHandler(ItemClickEvent, value); }
		public event EventHandler<RadTreeViewItemPreparedEventArgs> ItemPrepared { add => AddHandler(ItemPreparedEvent, value); remove => RemoveHandler(ItemPreparedEvent, value); }
		public event EventHandler<RadTreeViewItemEditedEventArgs> Edited { add => AddHandler(EditedEvent, value); remove => RemoveHandler(EditedEvent, value); }
		public event RadRoutedEventHandler Checked { add => AddHandler(CheckedEvent, value); remove => RemoveHandler(CheckedEvent, value); }
		public event RadRoutedEventHandler Unchecked { add => AddHandler(UncheckedEvent, value); remove => RemoveHandler(UncheckedEvent, value); }
		public event RadRoutedEventHandler Expanded { add => AddHandler(ExpandedEvent, value); remove => RemoveHandler(ExpandedEvent, value); }
		public event RadRoutedEventHandler Collapsed { add => AddHandler(CollapsedEvent, value); remove => RemoveHandler(CollapsedEvent, value); }

		protected override DependencyObject GetContainerForItemOverride() => new RadTreeViewItem();
		protected override bool IsItemItsOwnContainerOverride(object item) => item is TreeViewItem;

		protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
		{
			base.PrepareContainerForItemOverride(element, item);
			if (element is RadTreeViewItem container)
				OnItemPrepared(container);
		}

		internal void OnItemPrepared(RadTreeViewItem container)
		{
			container.ParentTreeView = this;
			RaiseEvent(new RadTreeViewItemPreparedEventArgs(ItemPreparedEvent, this, container));
		}

		internal void OnItemEdited(RadTreeViewItem container, object oldValue, object newValue) => container.RaiseEvent(new RadTreeViewItemEditedEventArgs(EditedEvent, container, oldValue, newValue));

		protected override void OnSelectedItemChanged(RoutedPropertyChangedEventArgs<object> e)
		{
			base.OnSelectedItemChanged(e);
			if (reverting)
				return;
			var removed = e.OldValue == null ? Array.Empty<object>() : new[] { e.OldValue };
			var added = e.NewValue == null ? Array.Empty<object>() : new[] { e.NewValue };
			var preview = new SelectionChangedEventArgs(PreviewSelectionChangedEvent, removed, added);
			RaiseEvent(preview);
			if (preview.Handled && e.OldValue != null && ContainerFor(e.OldValue) is TreeViewItem old)
			{
				reverting = true;
				old.IsSelected = true;
				reverting = false;
				return;
			}
			RaiseEvent(new SelectionChangedEventArgs(SelectionChangedEvent, removed, added));
		}

		/// <summary>The container of an item at any depth that has been generated.</summary>
		public TreeViewItem ContainerFor(object item) => FindContainer(this, item);

		private static TreeViewItem FindContainer(ItemsControl parent, object item)
		{
			if (parent.ItemContainerGenerator.ContainerFromItem(item) is TreeViewItem direct)
				return direct;
			foreach (var child in parent.Items)
				if (parent.ItemContainerGenerator.ContainerFromItem(child) is TreeViewItem container && FindContainer(container, item) is TreeViewItem found)
					return found;
			return null;
		}
	}

	public class RadTreeViewItem : TreeViewItem
	{
		public static readonly DependencyProperty IsCheckedProperty = DependencyProperty.Register(nameof(IsChecked), typeof(bool?), typeof(RadTreeViewItem),
			new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((RadTreeViewItem)d).OnIsCheckedChanged((bool?)e.NewValue)));
		public static readonly DependencyProperty IsInEditModeProperty = DependencyProperty.Register(nameof(IsInEditMode), typeof(bool), typeof(RadTreeViewItem));
		public static readonly RoutedEvent CheckedEvent = EventManager.RegisterRoutedEvent("Checked", RoutingStrategy.Bubble, typeof(RadRoutedEventHandler), typeof(RadTreeViewItem));
		public static readonly RoutedEvent UncheckedEvent = EventManager.RegisterRoutedEvent("Unchecked", RoutingStrategy.Bubble, typeof(RadRoutedEventHandler), typeof(RadTreeViewItem));
		public static readonly new RoutedEvent ExpandedEvent = EventManager.RegisterRoutedEvent("Expanded", RoutingStrategy.Bubble, typeof(RadRoutedEventHandler), typeof(RadTreeViewItem));
		public static readonly new RoutedEvent CollapsedEvent = EventManager.RegisterRoutedEvent("Collapsed", RoutingStrategy.Bubble, typeof(RadRoutedEventHandler), typeof(RadTreeViewItem));

		private object headerBeforeEdit;
		private TextBox editor;

		public bool? IsChecked { get => (bool?)GetValue(IsCheckedProperty); set => SetValue(IsCheckedProperty, value); }
		public bool IsInEditMode { get => (bool)GetValue(IsInEditModeProperty); private set => SetValue(IsInEditModeProperty, value); }
		public new event RadRoutedEventHandler Expanded { add => AddHandler(ExpandedEvent, value); remove => RemoveHandler(ExpandedEvent, value); }
		public new event RadRoutedEventHandler Collapsed { add => AddHandler(CollapsedEvent, value); remove => RemoveHandler(CollapsedEvent, value); }

		private RadTreeView parentTreeView;
		public RadTreeView ParentTreeView
		{
			get => parentTreeView ??= ItemsControlFromItemContainer(this) is RadTreeView tree ? tree : (ItemsControlFromItemContainer(this) as RadTreeViewItem)?.ParentTreeView;
			internal set => parentTreeView = value;
		}

		public RadTreeViewItem ParentItem => ItemsControlFromItemContainer(this) as RadTreeViewItem;

		private void OnIsCheckedChanged(bool? value)
		{
			if (value == true) RaiseEvent(new RadRoutedEventArgs(CheckedEvent, this));
			else if (value == false) RaiseEvent(new RadRoutedEventArgs(UncheckedEvent, this));
		}

		protected override void OnExpanded(RoutedEventArgs e)
		{
			base.OnExpanded(e);
			RaiseEvent(new RadRoutedEventArgs(ExpandedEvent, this));
		}

		protected override void OnCollapsed(RoutedEventArgs e)
		{
			base.OnCollapsed(e);
			RaiseEvent(new RadRoutedEventArgs(CollapsedEvent, this));
		}

		protected override DependencyObject GetContainerForItemOverride() => new RadTreeViewItem();
		protected override bool IsItemItsOwnContainerOverride(object item) => item is TreeViewItem;

		protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
		{
			base.PrepareContainerForItemOverride(element, item);
			if (element is RadTreeViewItem container && ParentTreeView is RadTreeView tree)
				tree.OnItemPrepared(container);
		}

		protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
		{
			base.OnMouseLeftButtonUp(e);
			if (ParentTreeView is RadTreeView tree && IsMouseDirectlyOverHeader(e))
				RaiseEvent(new RadRoutedEventArgs(RadTreeView.ItemClickEvent, this));
		}

		private bool IsMouseDirectlyOverHeader(MouseButtonEventArgs e)
		{
			for (var d = e.OriginalSource as DependencyObject; d != null; d = System.Windows.Media.VisualTreeHelper.GetParent(d))
			{
				if (d is RadTreeViewItem item)
					return item == this;
				if (d is not System.Windows.Media.Visual)
					return false;
			}
			return false;
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			if (e.Key == Key.F2 && !IsInEditMode && ParentTreeView?.IsEditable == true && e.OriginalSource == this)
			{
				BeginEdit();
				e.Handled = true;
				return;
			}
			base.OnKeyDown(e);
		}

		/// <summary>Replaces the header with a text box holding its text; Enter or leaving the box commits, Escape cancels.</summary>
		public bool BeginEdit()
		{
			if (IsInEditMode)
				return false;
			headerBeforeEdit = Header;
			editor = new TextBox { Text = Header as string ?? Item?.ToString() ?? Header?.ToString() ?? "", MinWidth = 60 };
			editor.KeyDown += (s, e) =>
			{
				if (e.Key == Key.Enter) { CommitEdit(); e.Handled = true; }
				else if (e.Key == Key.Escape) { CancelEdit(); e.Handled = true; }
			};
			editor.LostKeyboardFocus += (s, e) => CommitEdit();
			IsInEditMode = true;
			Header = editor;
			editor.Loaded += (s, e) => { editor.Focus(); editor.SelectAll(); };
			return true;
		}

		public bool CommitEdit()
		{
			if (!IsInEditMode)
				return false;
			var newValue = editor.Text;
			EndEdit();
			ParentTreeView?.OnItemEdited(this, headerBeforeEdit is string ? headerBeforeEdit : Item?.ToString(), newValue);
			return true;
		}

		public bool CancelEdit()
		{
			if (!IsInEditMode)
				return false;
			EndEdit();
			return true;
		}

		private void EndEdit()
		{
			IsInEditMode = false;
			Header = headerBeforeEdit;
			editor = null;
		}

		private object Item => ItemsControlFromItemContainer(this)?.ItemContainerGenerator.ItemFromContainer(this) is object item && item != DependencyProperty.UnsetValue ? item : DataContext;
	}

	public enum ExpandMode { Single, Multiple }

	/// <summary>Expandable sections; with ExpandMode Single, opening one closes the others.</summary>
	public class RadPanelBar : RadTreeView
	{
		public static readonly DependencyProperty ExpandModeProperty = DependencyProperty.Register(nameof(ExpandMode), typeof(ExpandMode), typeof(RadPanelBar), new PropertyMetadata(ExpandMode.Single));
		public ExpandMode ExpandMode { get => (ExpandMode)GetValue(ExpandModeProperty); set => SetValue(ExpandModeProperty, value); }

		public RadPanelBar()
		{
			AddHandler(RadTreeViewItem.ExpandedEvent, new RadRoutedEventHandler((s, e) =>
			{
				if (ExpandMode != ExpandMode.Single || e.OriginalSource is not RadPanelBarItem opened || ItemsControlFromItemContainer(opened) != this)
					return;
				foreach (var item in Items)
					if (ItemContainerGenerator.ContainerFromItem(item) is RadPanelBarItem other && other != opened)
						other.IsExpanded = false;
			}));
		}

		protected override DependencyObject GetContainerForItemOverride() => new RadPanelBarItem();
		protected override bool IsItemItsOwnContainerOverride(object item) => item is RadPanelBarItem;
	}

	public class RadPanelBarItem : RadTreeViewItem
	{
		protected override DependencyObject GetContainerForItemOverride() => new RadPanelBarItem();
		protected override bool IsItemItsOwnContainerOverride(object item) => item is TreeViewItem;
	}
}
