// Stands in for Telerik UI for WPF: tree view and panel bar.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Telerik.Windows.Controls.TreeView;
using Telerik.Windows.DragDrop;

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
	/// ItemPrepared, check boxes (IsOptionElementsEnabled) and in-place editing of headers (F2 when IsEditable), in the
	/// ItemEditTemplate for bound items when the tree has one.
	/// </summary>
	public class RadTreeView : System.Windows.Controls.TreeView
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

		public RadTreeView()
		{
			DragDropManager.AddDragInitializeHandler(this, OnTreeDragInitialize, true);
			DragDropManager.AddDragOverHandler(this, OnTreeDragOver, true);
			DragDropManager.AddDragLeaveHandler(this, OnTreeDragLeave, true);
			DragDropManager.AddDropHandler(this, OnTreeDrop, true);
			DragDropManager.AddDragDropCompletedHandler(this, OnTreeDragDropCompleted, true);
		}

		private static RadTreeViewItem ItemOf(object source)
		{
			for (var d = source as DependencyObject; d != null; d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d))
				if (d is RadTreeViewItem item)
					return item;
			return null;
		}

		/// <summary>With IsDragDropEnabled, dragging an item carries TreeViewDragDropOptions (under its Key) for the selected items.</summary>
		private void OnTreeDragInitialize(object sender, DragInitializeEventArgs e)
		{
			if (!IsDragDropEnabled || ItemOf(e.OriginalSource) is not RadTreeViewItem item || item.IsInEditMode)
				return;
			var options = new TreeViewDragDropOptions { DragSourceItem = item, DropAction = DropAction.Move };
			options.DraggedItems = new List<object> { item.Item };
			options.DragVisual = new DragVisual { Content = item.Header is string h ? h : item.Item?.ToString() };
			var payload = DragDropPayloadManager.GeneratePayload(null);
			payload.SetData(TreeViewDragDropOptions.Key, options);
			e.Data = payload;
			e.DragVisual = options.DragVisual;
			e.AllowedEffects = DragDropEffects.Move | DragDropEffects.Copy | DragDropEffects.Scroll;
		}

		/// <summary>Works out the item under the mouse and whether the drop goes before, inside or after it.</summary>
		private void OnTreeDragOver(object sender, Telerik.Windows.DragDrop.DragEventArgs e)
		{
			if (DragDropPayloadManager.GetDataFromObject(e.Data, TreeViewDragDropOptions.Key) is not TreeViewDragDropOptions options)
				return;
			if (options.DropTargetItem != null) options.DropTargetItem.IsDragOver = false;
			var target = ItemOf(e.OriginalSource);
			options.DropTargetTree = this;
			options.DropTargetItem = target;
			options.DropPosition = DropPosition.Inside;
			if (target != null)
			{
				double y = e.GetPosition(target).Y;
				double height = target.IsExpanded && target.HasItems && target.ItemContainerGenerator.ContainerFromIndex(0) is FrameworkElement first
					? first.TranslatePoint(new Point(), target).Y : target.ActualHeight;
				options.DropPosition = y < height / 4 ? DropPosition.Before : y > height * 3 / 4 ? DropPosition.After : DropPosition.Inside;
				target.IsDragOver = true;
			}
			bool ontoItself = options.DragSourceItem != null && target != null && (target == options.DragSourceItem || IsDescendant(target, options.DragSourceItem));
			options.DropAction = ontoItself ? DropAction.None : DropAction.Move;
			e.Effects = options.DropAction == DropAction.Move ? DragDropEffects.Move : DragDropEffects.None;
			options.UpdateDragVisual();
		}

		private static bool IsDescendant(RadTreeViewItem item, RadTreeViewItem ancestor)
		{
			for (var p = item.ParentItem; p != null; p = p.ParentItem)
				if (p == ancestor) return true;
			return false;
		}

		private void OnTreeDragLeave(object sender, Telerik.Windows.DragDrop.DragEventArgs e)
		{
			if (DragDropPayloadManager.GetDataFromObject(e.Data, TreeViewDragDropOptions.Key) is TreeViewDragDropOptions options && options.DropTargetItem != null)
				options.DropTargetItem.IsDragOver = false;
		}

		private void OnTreeDrop(object sender, Telerik.Windows.DragDrop.DragEventArgs e)
		{
			if (DragDropPayloadManager.GetDataFromObject(e.Data, TreeViewDragDropOptions.Key) is not TreeViewDragDropOptions options)
				return;
			if (options.DropTargetItem != null) options.DropTargetItem.IsDragOver = false;
			e.Effects = options.DropAction == DropAction.Move ? DragDropEffects.Move : DragDropEffects.None;
		}

		/// <summary>After the handlers of DragDropCompleted, an unhandled move puts the dragged items at the drop place.</summary>
		private void OnTreeDragDropCompleted(object sender, DragDropCompletedEventArgs e)
		{
			if (e.Handled || e.Effects == DragDropEffects.None || DragDropPayloadManager.GetDataFromObject(e.Data, TreeViewDragDropOptions.Key) is not TreeViewDragDropOptions options
				|| options.DropAction != DropAction.Move || options.DragSourceItem == null || options.DropTargetTree == null)
				return;
			var source = ItemsOf(options.DragSourceItem.ParentItem, this);
			var target = options.DropTargetItem;
			IList destination = options.DropPosition == DropPosition.Inside && target != null ? target.ItemsSource as IList : ItemsOf(target?.ParentItem, options.DropTargetTree);
			if (source == null || destination == null || source.IsReadOnly || destination.IsReadOnly || source.IsFixedSize || destination.IsFixedSize)
				return;
			foreach (var item in options.DraggedItems.Cast<object>().ToList())
			{
				source.Remove(item);
				int index = destination.Count;
				if (options.DropPosition != DropPosition.Inside && target?.Item != null && destination.IndexOf(target.Item) is int at && at >= 0)
					index = options.DropPosition == DropPosition.After ? at + 1 : at;
				destination.Insert(Math.Min(index, destination.Count), item);
			}
		}

		private static IList ItemsOf(RadTreeViewItem parent, ItemsControl tree) => (parent != null ? parent.ItemsSource : tree.ItemsSource) as IList;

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
			if (IsOptionElementsEnabled && container.Header is not UIElement && container.HeaderTemplate is not OptionTemplate)
				container.HeaderTemplate = new OptionTemplate(container.HeaderTemplate, DisplayMemberPath);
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

		/// <summary>The selected item; setting it selects the item's container (at any depth that has been generated).</summary>
		public new object SelectedItem
		{
			get => base.SelectedItem;
			set
			{
				if (value == null)
				{
					if (SelectedContainer is RadTreeViewItem selected) selected.IsSelected = false;
				}
				else if (ContainerFromItemRecursive(value) is RadTreeViewItem container)
				{
					container.IsSelected = true;
				}
			}
		}

		/// <summary>The container of the selected item.</summary>
		public RadTreeViewItem SelectedContainer => base.SelectedItem == null ? null : ContainerFromItemRecursive(base.SelectedItem);

		/// <summary>The container of an item at any depth that has been generated.</summary>
		public RadTreeViewItem ContainerFromItemRecursive(object item) => FindContainer(this, item) as RadTreeViewItem;

		private TreeViewItem ContainerFor(object item) => FindContainer(this, item);

		public void BringItemIntoView(object item) => ContainerFromItemRecursive(item)?.BringIntoView();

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

	/// <summary>A check box showing and setting the item's IsChecked, before the item's own header template.</summary>
	internal sealed class OptionTemplate : DataTemplate
	{
		public OptionTemplate(DataTemplate inner, string displayMemberPath)
		{
			var panel = new FrameworkElementFactory(typeof(StackPanel));
			panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
			var check = new FrameworkElementFactory(typeof(CheckBox));
			check.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
			check.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 4, 0));
			check.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty,
				new System.Windows.Data.Binding(nameof(RadTreeViewItem.IsChecked)) { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.FindAncestor, typeof(RadTreeViewItem), 1), Mode = System.Windows.Data.BindingMode.OneWay });
			// A click sets the row's current value, so a binding that a container style gives IsChecked stays in place.
			check.AddHandler(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, new RoutedEventHandler((sender, e) =>
				((CheckBox)sender).ParentOfType<RadTreeViewItem>()?.SetCurrentValue(RadTreeViewItem.IsCheckedProperty, ((CheckBox)sender).IsChecked)));
			panel.AppendChild(check);
			var content = new FrameworkElementFactory(typeof(ContentPresenter));
			content.SetBinding(ContentPresenter.ContentProperty, new System.Windows.Data.Binding(inner == null && !string.IsNullOrEmpty(displayMemberPath) ? displayMemberPath : "."));
			if (inner != null)
				content.SetValue(ContentPresenter.ContentTemplateProperty, inner);
			panel.AppendChild(content);
			VisualTree = panel;
		}
	}

	public class RadTreeViewItem : TreeViewItem
	{
		public static readonly DependencyProperty IsCheckedProperty = DependencyProperty.Register(nameof(IsChecked), typeof(bool?), typeof(RadTreeViewItem),
			new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((RadTreeViewItem)d).OnIsCheckedChanged((bool?)e.NewValue)));
		public static readonly DependencyProperty IsInEditModeProperty = DependencyProperty.Register(nameof(IsInEditMode), typeof(bool), typeof(RadTreeViewItem),
			new PropertyMetadata(false, (d, e) => ((RadTreeViewItem)d).OnIsInEditModeChanged((bool)e.NewValue)));
		public static readonly DependencyProperty IsEditableProperty = DependencyProperty.Register(nameof(IsEditable), typeof(bool), typeof(RadTreeViewItem), new PropertyMetadata(true));
		public static readonly DependencyProperty IsDragOverProperty = DependencyProperty.Register(nameof(IsDragOver), typeof(bool), typeof(RadTreeViewItem),
			new PropertyMetadata(false, (d, e) => ((RadTreeViewItem)d).BorderBrush = (bool)e.NewValue ? SystemColors.HighlightBrush : null));
		public static readonly RoutedEvent CheckedEvent = EventManager.RegisterRoutedEvent("Checked", RoutingStrategy.Bubble, typeof(RadRoutedEventHandler), typeof(RadTreeViewItem));
		public static readonly RoutedEvent UncheckedEvent = EventManager.RegisterRoutedEvent("Unchecked", RoutingStrategy.Bubble, typeof(RadRoutedEventHandler), typeof(RadTreeViewItem));
		public static readonly new RoutedEvent ExpandedEvent = EventManager.RegisterRoutedEvent("Expanded", RoutingStrategy.Bubble, typeof(RadRoutedEventHandler), typeof(RadTreeViewItem));
		public static readonly new RoutedEvent CollapsedEvent = EventManager.RegisterRoutedEvent("Collapsed", RoutingStrategy.Bubble, typeof(RadRoutedEventHandler), typeof(RadTreeViewItem));

		private object headerBeforeEdit, templateBeforeEdit, selectorBeforeEdit;
		private FrameworkElement editor;

		public bool? IsChecked { get => (bool?)GetValue(IsCheckedProperty); set => SetValue(IsCheckedProperty, value); }
		/// <summary>Setting it begins (true) or commits (false) the in-place edit.</summary>
		public bool IsInEditMode { get => (bool)GetValue(IsInEditModeProperty); set => SetValue(IsInEditModeProperty, value); }
		public bool IsDragOver { get => (bool)GetValue(IsDragOverProperty); set => SetValue(IsDragOverProperty, value); }
		/// <summary>False keeps this item out of in-place editing even in an editable tree.</summary>
		public bool IsEditable { get => (bool)GetValue(IsEditableProperty); set => SetValue(IsEditableProperty, value); }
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

		private bool switching;

		private void OnIsInEditModeChanged(bool editing)
		{
			if (switching)
				return;
			switching = true;
			bool done = editing ? StartEdit() : FinishEdit();
			switching = false;
			if (!done)
				SetCurrentValue(IsInEditModeProperty, !editing);
		}

		public bool BeginEdit() => !IsInEditMode && StartEdit();

		/// <summary>
		/// Replaces the header with an editor: for a bound item in a tree with an ItemEditTemplate, that template shown
		/// for the item; otherwise a text box holding the header's text. Enter or leaving the editor commits, Escape
		/// cancels. While editing, the header's template and template selector (from the tree's ItemTemplate or
		/// DisplayMemberPath) step aside so the editor itself shows.
		/// </summary>
		private bool StartEdit()
		{
			if (editor != null || !IsEditable)
				return false;
			headerBeforeEdit = Header;
			if (ParentTreeView?.ItemEditTemplate is DataTemplate editTemplate && headerBeforeEdit is not UIElement && Item is object item && item is not UIElement)
				editor = new ContentPresenter { Content = item, ContentTemplate = editTemplate };
			else
				editor = new TextBox { Text = Header as string ?? DisplayProperty?.GetValue(Item) as string ?? Item?.ToString() ?? Header?.ToString() ?? "", MinWidth = 60 };
			editor.KeyDown += OnEditorKeyDown;
			editor.LostKeyboardFocus += OnEditorLostKeyboardFocus;
			editor.Loaded += OnEditorLoaded;
			SetMode(true);
			templateBeforeEdit = ReadLocalValue(HeaderTemplateProperty);
			selectorBeforeEdit = ReadLocalValue(HeaderTemplateSelectorProperty);
			SetValue(HeaderTemplateProperty, null);
			SetValue(HeaderTemplateSelectorProperty, null);
			Header = editor;
			return true;
		}

		private void OnEditorKeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Enter) { CommitEdit(); e.Handled = true; }
			else if (e.Key == Key.Escape) { CancelEdit(); e.Handled = true; }
		}

		/// <summary>Keyboard focus leaving the editor (not just moving inside it) commits.</summary>
		private void OnEditorLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
		{
			if (editor?.IsKeyboardFocusWithin == false)
				CommitEdit();
		}

		/// <summary>Puts the keyboard in the editor's first text box with its text selected.</summary>
		private void OnEditorLoaded(object sender, RoutedEventArgs e)
		{
			if (editor != null && (editor as TextBox ?? editor.FindChildByType<TextBox>()) is TextBox box && box.Focus())
				box.SelectAll();
		}

		public bool CommitEdit() => editor != null && FinishEdit();

		private bool FinishEdit()
		{
			var closing = TakeEditor();
			if (closing == null)
				return false;
			object oldValue, newValue;
			if (closing is TextBox box)
			{
				var text = box.Text;
				var property = DisplayProperty;
				oldValue = headerBeforeEdit is string ? headerBeforeEdit : property?.GetValue(Item) ?? Item?.ToString();
				// A bound item takes the new text in the property DisplayMemberPath names, and Edited hands on the item.
				property?.SetValue(Item, text);
				newValue = property != null ? Item : text;
			}
			else
			{
				// The edit template's two-way bindings write the values typed into them to the item, which Edited hands on.
				foreach (var binding in System.Windows.Data.BindingOperations.GetSourceUpdatingBindings(closing))
					binding.UpdateSource();
				oldValue = newValue = Item;
			}
			EndEdit();
			ParentTreeView?.OnItemEdited(this, oldValue, newValue);
			return true;
		}

		/// <summary>The writable property of the bound item that the tree's DisplayMemberPath names, if any.</summary>
		private System.Reflection.PropertyInfo DisplayProperty =>
			headerBeforeEdit is not string && Item is object item && ParentTreeView?.DisplayMemberPath is { Length: > 0 } path && item.GetType().GetProperty(path) is { CanWrite: true } p ? p : null;

		public bool CancelEdit()
		{
			var closing = TakeEditor();
			if (closing == null)
				return false;
			// Values typed into the edit template go back to the item's, so a later loss of focus writes nothing.
			foreach (var binding in System.Windows.Data.BindingOperations.GetSourceUpdatingBindings(closing))
				binding.UpdateTarget();
			EndEdit();
			return true;
		}

		/// <summary>Ends the edit in progress for the editor's events and for further commits and cancels; the editor stays shown until EndEdit.</summary>
		private FrameworkElement TakeEditor()
		{
			var closing = editor;
			editor = null;
			if (closing != null)
			{
				closing.KeyDown -= OnEditorKeyDown;
				closing.LostKeyboardFocus -= OnEditorLostKeyboardFocus;
				closing.Loaded -= OnEditorLoaded;
			}
			return closing;
		}

		private void SetMode(bool editing)
		{
			bool was = switching;
			switching = true;
			SetCurrentValue(IsInEditModeProperty, editing);
			switching = was;
		}

		/// <summary>Puts back the header and its template and selector as they were.</summary>
		private void EndEdit()
		{
			SetMode(false);
			Restore(HeaderTemplateProperty, templateBeforeEdit);
			Restore(HeaderTemplateSelectorProperty, selectorBeforeEdit);
			Header = headerBeforeEdit;
			headerBeforeEdit = templateBeforeEdit = selectorBeforeEdit = null;
		}

		private void Restore(DependencyProperty property, object localValue)
		{
			if (localValue == DependencyProperty.UnsetValue)
				ClearValue(property);
			else
				SetValue(property, localValue);
		}

		/// <summary>The data item this container shows.</summary>
		public object Item => ItemsControlFromItemContainer(this)?.ItemContainerGenerator.ItemFromContainer(this) is object item && item != DependencyProperty.UnsetValue ? item : DataContext;
	}

	public enum ExpandMode { Single, Multiple }

	public enum DropPosition { Before, Inside, After }

	public enum DropAction { None, Move, Copy, Delete }

	/// <summary>
	/// Arranges the sections of a panel bar top to bottom. DesiredHeight (a GridLength on each item) tells fixed from
	/// star-sized sections; this base stacks them at their measured heights.
	/// </summary>
	public class PanelBarPanel : Panel
	{
		public static readonly DependencyProperty DesiredHeightProperty = DependencyProperty.RegisterAttached("DesiredHeight", typeof(GridLength), typeof(PanelBarPanel),
			new FrameworkPropertyMetadata(GridLength.Auto, FrameworkPropertyMetadataOptions.AffectsParentMeasure));

		public static GridLength GetDesiredHeight(DependencyObject element) => (GridLength)element.GetValue(DesiredHeightProperty);
		public static void SetDesiredHeight(DependencyObject element, GridLength value) => element.SetValue(DesiredHeightProperty, value);

		protected override Size MeasureOverride(Size availableSize)
		{
			double width = 0, height = 0;
			foreach (UIElement child in InternalChildren)
			{
				child.Measure(new Size(availableSize.Width, double.PositiveInfinity));
				width = Math.Max(width, child.DesiredSize.Width);
				height += child.DesiredSize.Height;
			}
			return new Size(width, height);
		}

		protected override Size ArrangeOverride(Size finalSize)
		{
			double y = 0;
			foreach (UIElement child in InternalChildren)
			{
				child.Arrange(new Rect(0, y, finalSize.Width, child.DesiredSize.Height));
				y += child.DesiredSize.Height;
			}
			return finalSize;
		}
	}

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

namespace Telerik.Windows.Controls.TreeView
{
	/// <summary>The panel tree items are laid out on; its attached virtualization mode is the WPF one.</summary>
	public class TreeViewPanel : VirtualizingStackPanel { }

	/// <summary>What a tree drag carries (under Key): the dragged item and where it would drop.</summary>
	public class TreeViewDragDropOptions
	{
		public const string Key = "TreeViewDragDropOptions";
		public RadTreeViewItem DragSourceItem { get; set; }
		public IEnumerable DraggedItems { get; set; }
		public RadTreeViewItem DropTargetItem { get; set; }
		public RadTreeView DropTargetTree { get; set; }
		public DropPosition DropPosition { get; set; }
		public DropAction DropAction { get; set; }
		public DragVisual DragVisual { get; set; }

		/// <summary>Dims the drag visual while no drop is possible.</summary>
		public void UpdateDragVisual()
		{
			if (DragVisual != null)
				DragVisual.IsDropPossible = DropAction != DropAction.None;
		}
	}
}
