// Stands in for Telerik UI for WPF: combo box, list box, tab control, tool bar and tile view.
using System;
using System.Collections;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Telerik.Windows.Controls.TileView;

namespace Telerik.Windows.Controls
{
	public class RadComboBox : ComboBox
	{
		public static readonly DependencyProperty EmptyTextProperty = DependencyProperty.Register(nameof(EmptyText), typeof(string), typeof(RadComboBox),
			new PropertyMetadata(null, (d, e) => ((RadComboBox)d).ToolTip = e.NewValue));
		/// <summary>Text shown (here as the tool tip) while nothing is selected.</summary>
		public string EmptyText { get => (string)GetValue(EmptyTextProperty); set => SetValue(EmptyTextProperty, value); }

		protected override DependencyObject GetContainerForItemOverride() => new RadComboBoxItem();
		protected override bool IsItemItsOwnContainerOverride(object item) => item is ComboBoxItem;
	}

	public class RadComboBoxItem : ComboBoxItem { }

	public class RadListBox : Telerik.Windows.Controls.Primitives.ItemsControlSelector
	{
		protected override DependencyObject GetContainerForItemOverride() => new RadListBoxItem();
		protected override bool IsItemItsOwnContainerOverride(object item) => item is ListBoxItem;
	}

	public class RadListBoxItem : ListBoxItem { }

	public delegate void RadSelectionChangedEventHandler(object sender, RadSelectionChangedEventArgs e);

	public class RadSelectionChangedEventArgs : SelectionChangedEventArgs
	{
		public RadSelectionChangedEventArgs(RoutedEvent routedEvent, IList removedItems, IList addedItems) : base(routedEvent, removedItems, addedItems) { }
	}

	/// <summary>Tab control whose SelectionChanged carries RadSelectionChangedEventArgs.</summary>
	public class RadTabControl : TabControl
	{
		public static readonly new RoutedEvent SelectionChangedEvent = EventManager.RegisterRoutedEvent("SelectionChanged", RoutingStrategy.Bubble, typeof(RadSelectionChangedEventHandler), typeof(RadTabControl));
		public new event RadSelectionChangedEventHandler SelectionChanged { add => AddHandler(SelectionChangedEvent, value); remove => RemoveHandler(SelectionChangedEvent, value); }

		protected override void OnSelectionChanged(SelectionChangedEventArgs e)
		{
			base.OnSelectionChanged(e);
			if (e.OriginalSource == this)
				RaiseEvent(new RadSelectionChangedEventArgs(SelectionChangedEvent, e.RemovedItems, e.AddedItems));
		}

		protected override DependencyObject GetContainerForItemOverride() => new RadTabItem();
		protected override bool IsItemItsOwnContainerOverride(object item) => item is TabItem;
	}

	public class RadTabItem : TabItem { }

	public class RadToolBar : ToolBar { }

	public class TileViewDragEventArgs : RadRoutedEventArgs
	{
		public TileViewDragEventArgs(RoutedEvent routedEvent, object source, RadTileViewItem draggedItem) : base(routedEvent, source) { DraggedItem = draggedItem; }
		public RadTileViewItem DraggedItem { get; }
	}

	/// <summary>Tiles laid out by Position; dragging a tile onto another moves it to that tile's place.</summary>
	public class RadTileView : ItemsControl
	{
		public static readonly RoutedEvent TileDragEndedEvent = EventManager.RegisterRoutedEvent(nameof(TileDragEnded), RoutingStrategy.Bubble, typeof(EventHandler<TileViewDragEventArgs>), typeof(RadTileView));
		public event EventHandler<TileViewDragEventArgs> TileDragEnded { add => AddHandler(TileDragEndedEvent, value); remove => RemoveHandler(TileDragEndedEvent, value); }

		public RadTileView()
		{
			ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(TileViewPanel)));
		}

		protected override DependencyObject GetContainerForItemOverride() => new RadTileViewItem();
		protected override bool IsItemItsOwnContainerOverride(object item) => item is RadTileViewItem;

		protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
		{
			base.PrepareContainerForItemOverride(element, item);
			var tile = (RadTileViewItem)element;
			tile.ParentTileView = this;
			tile.Position = ItemContainerGenerator.IndexFromContainer(tile);
		}

		internal void Move(RadTileViewItem tile, int position)
		{
			var tiles = Items.Cast<object>().Select(i => ItemContainerGenerator.ContainerFromItem(i) as RadTileViewItem).Where(t => t != null).OrderBy(t => t.Position).ToList();
			tiles.Remove(tile);
			tiles.Insert(Math.Max(0, Math.Min(position, tiles.Count)), tile);
			for (int i = 0; i < tiles.Count; i++)
				tiles[i].Position = i;
			RaiseEvent(new TileViewDragEventArgs(TileDragEndedEvent, this, tile));
		}
	}

	public class RadTileViewItem : HeaderedContentControl
	{
		private const string DragFormat = "Telerik.Windows.Controls.RadTileViewItem";
		public static readonly DependencyProperty PositionProperty = DependencyProperty.Register(nameof(Position), typeof(int), typeof(RadTileViewItem),
			new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsParentArrange));
		private Point? pressed;

		public RadTileViewItem() { AllowDrop = true; }

		public int Position { get => (int)GetValue(PositionProperty); set => SetValue(PositionProperty, value); }
		public RadTileView ParentTileView { get; internal set; }

		protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e) { base.OnPreviewMouseLeftButtonDown(e); pressed = e.GetPosition(this); }

		protected override void OnPreviewMouseMove(MouseEventArgs e)
		{
			base.OnPreviewMouseMove(e);
			if (pressed is Point start && e.LeftButton == MouseButtonState.Pressed && (e.GetPosition(this) - start).Length > SystemParameters.MinimumHorizontalDragDistance)
			{
				pressed = null;
				System.Windows.DragDrop.DoDragDrop(this, new DataObject(DragFormat, this), DragDropEffects.Move);
			}
		}

		protected override void OnDrop(System.Windows.DragEventArgs e)
		{
			if (e.Data.GetData(DragFormat) is RadTileViewItem dragged && dragged != this && dragged.ParentTileView == ParentTileView && ParentTileView != null)
			{
				ParentTileView.Move(dragged, Position);
				e.Handled = true;
			}
			base.OnDrop(e);
		}
	}
}

namespace Telerik.Windows.Controls.Primitives
{
	/// <summary>Base of the list controls that select items.</summary>
	public abstract class ItemsControlSelector : ListBox { }
}

namespace Telerik.Windows.Controls.TileView
{
	/// <summary>Wraps the tiles in the order of their Position.</summary>
	public class TileViewPanel : WrapPanel
	{
		protected override Size ArrangeOverride(Size finalSize)
		{
			double x = 0, y = 0, row = 0;
			foreach (UIElement child in InternalChildren.Cast<UIElement>().OrderBy(c => (c as RadTileViewItem)?.Position ?? 0))
			{
				var size = child.DesiredSize;
				if (x > 0 && x + size.Width > finalSize.Width) { x = 0; y += row; row = 0; }
				child.Arrange(new Rect(new Point(x, y), size));
				x += size.Width;
				row = Math.Max(row, size.Height);
			}
			return finalSize;
		}
	}
}
