// Stands in for Telerik UI for WPF: grid view (rows of cells under column headers), its columns, events and sort descriptors.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Telerik.Windows.Controls.GridView;
using Telerik.Windows.Data;

namespace Telerik.Windows.Data
{
	/// <summary>A group of a grouped view and its items.</summary>
	public interface IGroup
	{
		IEnumerable Items { get; }
	}

	public interface ISortDescriptor
	{
		ListSortDirection SortDirection { get; set; }
		int Compare(object x, object y);
	}

	public abstract class SortDescriptorBase : ISortDescriptor
	{
		public ListSortDirection SortDirection { get; set; }
		protected abstract object KeyOf(object item);

		public int Compare(object x, object y)
		{
			int result = Comparer<object>.Default.Compare(KeyOf(x), KeyOf(y));
			return SortDirection == ListSortDirection.Descending ? -result : result;
		}
	}

	/// <summary>Sorts by the key that SortingExpression takes from each item.</summary>
	public class SortDescriptor<TElement, TKey> : SortDescriptorBase
	{
		private Func<TElement, TKey> compiled;
		private Expression<Func<TElement, TKey>> expression;

		public Expression<Func<TElement, TKey>> SortingExpression
		{
			get => expression;
			set { expression = value; compiled = value?.Compile(); }
		}

		protected override object KeyOf(object item) => item is TElement element && compiled != null ? compiled(element) : default(TKey);
	}

	/// <summary>Sorts by the value of the property named by Member.</summary>
	public class SortDescriptor : SortDescriptorBase
	{
		public string Member { get; set; }
		protected override object KeyOf(object item) => item == null || Member == null ? null : TypeDescriptor.GetProperties(item)[Member]?.GetValue(item);
	}

	/// <summary>Puts items into groups by a key; groups are ordered by a key taken from each group.</summary>
	public abstract class GroupDescriptorBase
	{
		public ListSortDirection SortDirection { get; set; }
		public abstract object GroupKeyOf(object item);
		/// <summary>The sorting key of each group of items.</summary>
		public abstract IDictionary<object, object> GroupSortingKeys(IEnumerable items);
	}

	public class GroupDescriptor<TElement, TKey, TSortingKey> : GroupDescriptorBase
	{
		private Func<TElement, TKey> grouping;
		private Func<IGrouping<TKey, TElement>, TSortingKey> sorting;
		private Expression<Func<TElement, TKey>> groupingExpression;
		private Expression<Func<IGrouping<TKey, TElement>, TSortingKey>> groupSortingExpression;

		public Expression<Func<TElement, TKey>> GroupingExpression
		{
			get => groupingExpression;
			set { groupingExpression = value; grouping = value?.Compile(); }
		}

		public Expression<Func<IGrouping<TKey, TElement>, TSortingKey>> GroupSortingExpression
		{
			get => groupSortingExpression;
			set { groupSortingExpression = value; sorting = value?.Compile(); }
		}

		public override object GroupKeyOf(object item) => item is TElement element && grouping != null ? grouping(element) : default(TKey);

		public override IDictionary<object, object> GroupSortingKeys(IEnumerable items)
		{
			var keys = new Dictionary<object, object>();
			if (grouping == null)
				return keys;
			foreach (var group in items.OfType<TElement>().GroupBy(grouping))
				if (group.Key != null)
					keys[group.Key] = sorting != null ? sorting(group) : (object)group.Key;
			return keys;
		}
	}

	public class SortDescriptorCollection : ObservableCollection<ISortDescriptor> { }

	public class GroupDescriptorCollection : ObservableCollection<GroupDescriptorBase> { }
}

namespace Telerik.Windows.Controls
{
	public enum SortingState { None, Ascending, Descending }

	public enum GridViewLengthUnitType { Auto, Pixel, SizeToCells, SizeToHeader, Star }

	[TypeConverter(typeof(GridViewLengthConverter))]
	public struct GridViewLength
	{
		public GridViewLength(double value) : this(value, GridViewLengthUnitType.Pixel) { }
		public GridViewLength(double value, GridViewLengthUnitType unitType) { Value = value; UnitType = unitType; }
		public double Value { get; }
		public GridViewLengthUnitType UnitType { get; }
		public bool IsStar => UnitType == GridViewLengthUnitType.Star;
		public static implicit operator GridViewLength(double value) => new GridViewLength(value);

		internal GridLength ToGridLength() => UnitType switch
		{
			GridViewLengthUnitType.Star => new GridLength(Value, GridUnitType.Star),
			GridViewLengthUnitType.Pixel => new GridLength(Value),
			_ => GridLength.Auto,
		};
	}

	public class GridViewLengthConverter : TypeConverter
	{
		public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType) => sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);

		public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
		{
			if (value is not string text)
				return base.ConvertFrom(context, culture, value);
			text = text.Trim();
			if (text.Equals("Auto", StringComparison.OrdinalIgnoreCase)) return new GridViewLength(1, GridViewLengthUnitType.Auto);
			if (text.Equals("SizeToCells", StringComparison.OrdinalIgnoreCase)) return new GridViewLength(1, GridViewLengthUnitType.SizeToCells);
			if (text.Equals("SizeToHeader", StringComparison.OrdinalIgnoreCase)) return new GridViewLength(1, GridViewLengthUnitType.SizeToHeader);
			if (text.EndsWith("*")) return new GridViewLength(text.Length == 1 ? 1 : double.Parse(text.TrimEnd('*'), CultureInfo.InvariantCulture), GridViewLengthUnitType.Star);
			return new GridViewLength(double.Parse(text, CultureInfo.InvariantCulture));
		}
	}

	/// <summary>A column: header, width and the template of its cells.</summary>
	public class GridViewColumn : FrameworkContentElement
	{
		public static readonly DependencyProperty HeaderProperty = DependencyProperty.Register(nameof(Header), typeof(object), typeof(GridViewColumn));
		public static readonly DependencyProperty CellTemplateProperty = DependencyProperty.Register(nameof(CellTemplate), typeof(DataTemplate), typeof(GridViewColumn));
		public static readonly DependencyProperty IsSortableProperty = DependencyProperty.Register(nameof(IsSortable), typeof(bool), typeof(GridViewColumn), new PropertyMetadata(true));
		public static readonly DependencyProperty IsReadOnlyProperty = DependencyProperty.Register(nameof(IsReadOnly), typeof(bool), typeof(GridViewColumn));
		public static readonly DependencyProperty UniqueNameProperty = DependencyProperty.Register(nameof(UniqueName), typeof(string), typeof(GridViewColumn));
		public static readonly DependencyProperty WidthProperty = DependencyProperty.Register(nameof(Width), typeof(GridViewLength), typeof(GridViewColumn), new PropertyMetadata(new GridViewLength(1, GridViewLengthUnitType.Auto)));
		public static readonly DependencyProperty IsVisibleProperty = DependencyProperty.Register(nameof(IsVisible), typeof(bool), typeof(GridViewColumn), new PropertyMetadata(true));
		public static readonly DependencyProperty IsResizableProperty = DependencyProperty.Register(nameof(IsResizable), typeof(bool), typeof(GridViewColumn), new PropertyMetadata(true));
		public static readonly DependencyProperty SortingStateProperty = DependencyProperty.Register(nameof(SortingState), typeof(SortingState), typeof(GridViewColumn));

		public object Header { get => GetValue(HeaderProperty); set => SetValue(HeaderProperty, value); }
		public DataTemplate CellTemplate { get => (DataTemplate)GetValue(CellTemplateProperty); set => SetValue(CellTemplateProperty, value); }
		public bool IsSortable { get => (bool)GetValue(IsSortableProperty); set => SetValue(IsSortableProperty, value); }
		public bool IsReadOnly { get => (bool)GetValue(IsReadOnlyProperty); set => SetValue(IsReadOnlyProperty, value); }
		public string UniqueName { get => (string)GetValue(UniqueNameProperty); set => SetValue(UniqueNameProperty, value); }
		public GridViewLength Width { get => (GridViewLength)GetValue(WidthProperty); set => SetValue(WidthProperty, value); }
		public bool IsVisible { get => (bool)GetValue(IsVisibleProperty); set => SetValue(IsVisibleProperty, value); }
		/// <summary>Whether the user may drag the column's header edge to change its Width.</summary>
		public bool IsResizable { get => (bool)GetValue(IsResizableProperty); set => SetValue(IsResizableProperty, value); }
		public SortingState SortingState { get => (SortingState)GetValue(SortingStateProperty); set => SetValue(SortingStateProperty, value); }
		public GridViewDataControl DataControl { get; internal set; }

		internal virtual FrameworkElement CreateCellContent(object item)
		{
			if (CellTemplate != null)
				return new ContentPresenter { Content = item, ContentTemplate = CellTemplate };
			return new TextBlock();
		}

		internal virtual FrameworkElement CreateCellEditor(object item) => null;
		internal virtual void CommitCellEditor(FrameworkElement editor) { }
	}

	/// <summary>A column whose cells show (and edit) the value DataMemberBinding reads from the row's item.</summary>
	public class GridViewBoundColumnBase : GridViewColumn
	{
		public BindingBase DataMemberBinding { get; set; }

		internal override FrameworkElement CreateCellContent(object item)
		{
			if (CellTemplate != null || DataMemberBinding == null)
				return base.CreateCellContent(item);
			var text = new TextBlock { Margin = new Thickness(4, 2, 4, 2) };
			text.SetBinding(TextBlock.TextProperty, OneWay(DataMemberBinding));
			return text;
		}

		internal override FrameworkElement CreateCellEditor(object item)
		{
			if (IsReadOnly || DataMemberBinding == null)
				return null;
			var box = new TextBox();
			box.SetBinding(TextBox.TextProperty, Explicit(DataMemberBinding));
			return box;
		}

		internal override void CommitCellEditor(FrameworkElement editor) => BindingOperations.GetBindingExpression(editor, TextBox.TextProperty)?.UpdateSource();

		internal static BindingBase OneWay(BindingBase source) => source is Binding b ? new Binding { Path = b.Path, Converter = b.Converter, ConverterParameter = b.ConverterParameter, StringFormat = b.StringFormat, Mode = BindingMode.OneWay } : source;
		internal static BindingBase Explicit(BindingBase source) => source is Binding b ? new Binding { Path = b.Path, Converter = b.Converter, ConverterParameter = b.ConverterParameter, Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.Explicit } : source;
	}

	public class GridViewDataColumn : GridViewBoundColumnBase { }

	/// <summary>A column edited with a combo box over ItemsSource.</summary>
	public class GridViewComboBoxColumn : GridViewBoundColumnBase
	{
		public IEnumerable ItemsSource { get; set; }

		internal override FrameworkElement CreateCellEditor(object item)
		{
			if (IsReadOnly || DataMemberBinding == null)
				return null;
			var box = new ComboBox { ItemsSource = ItemsSource };
			box.SetBinding(Selector.SelectedItemProperty, Explicit(DataMemberBinding));
			return box;
		}

		internal override void CommitCellEditor(FrameworkElement editor)
		{
			BindingOperations.GetBindingExpression(editor, Selector.SelectedItemProperty)?.UpdateSource();
		}
	}

	public class GridViewColumnCollection : ObservableCollection<GridViewColumn>
	{
		public GridViewColumn this[string uniqueName] => this.FirstOrDefault(c => c.UniqueName == uniqueName);
	}

	public class GridViewBeginningEditRoutedEventArgs : RadRoutedEventArgs
	{
		public GridViewBeginningEditRoutedEventArgs(RoutedEvent routedEvent, GridViewCell cell) : base(routedEvent, cell) { Cell = cell; }
		public GridViewCell Cell { get; }
		public GridViewRowItem Row => Cell?.ParentRow;
		public bool? Cancel { get; set; }
	}

	public class GridViewDeletingEventArgs : RadRoutedEventArgs
	{
		public GridViewDeletingEventArgs(RoutedEvent routedEvent, object source, IEnumerable items) : base(routedEvent, source) { Items = items; }
		public IEnumerable Items { get; }
		public bool Cancel { get; set; }
	}

	/// <summary>The commands the grid's keyboard command provider can hand back for a key.</summary>
	public static class RadGridViewCommands
	{
		public static readonly RoutedUICommand BeginInsert = new RoutedUICommand("Begin insert", nameof(BeginInsert), typeof(RadGridViewCommands));
		public static readonly RoutedUICommand BeginEdit = new RoutedUICommand("Begin edit", nameof(BeginEdit), typeof(RadGridViewCommands));
		public static readonly RoutedUICommand CommitEdit = new RoutedUICommand("Commit edit", nameof(CommitEdit), typeof(RadGridViewCommands));
		public static readonly RoutedUICommand CancelCellEdit = new RoutedUICommand("Cancel cell edit", nameof(CancelCellEdit), typeof(RadGridViewCommands));
		public static readonly RoutedUICommand CancelRowEdit = new RoutedUICommand("Cancel row edit", nameof(CancelRowEdit), typeof(RadGridViewCommands));
		public static readonly RoutedUICommand MoveDown = new RoutedUICommand("Move down", nameof(MoveDown), typeof(RadGridViewCommands));
		public static readonly RoutedUICommand MoveUp = new RoutedUICommand("Move up", nameof(MoveUp), typeof(RadGridViewCommands));
		public static readonly RoutedUICommand Delete = new RoutedUICommand("Delete", nameof(Delete), typeof(RadGridViewCommands));
		public static readonly RoutedUICommand ActivateRow = new RoutedUICommand("Activate row", nameof(ActivateRow), typeof(RadGridViewCommands));
	}

	public class RadGridView : GridViewDataControl { }

	/// <summary>Base of the data controls: a multi-selection items control.</summary>
	public abstract class DataControl : MultiSelector
	{
		public static readonly DependencyProperty SelectionModeProperty = DependencyProperty.Register(nameof(SelectionMode), typeof(SelectionMode), typeof(DataControl),
			new PropertyMetadata(SelectionMode.Single, (d, e) => ((DataControl)d).CanSelectMultipleItems = (SelectionMode)e.NewValue != SelectionMode.Single));

		public SelectionMode SelectionMode { get => (SelectionMode)GetValue(SelectionModeProperty); set => SetValue(SelectionModeProperty, value); }
	}
}

namespace Telerik.Windows.Controls.GridView
{
	public enum GridViewEditAction { Commit, Cancel }
	public enum GridViewEditOperationType { Edit, Insert }
	public enum GridViewNewRowPosition { None, Top, Bottom }
	[Flags] public enum GridViewClipboardCopyMode { None = 0, Cells = 1, Header = 2, Footer = 4, SkipHiddenColumns = 8 }
	[Flags] public enum GridViewClipboardPasteMode { None = 0, Cells = 1, SkipHiddenColumns = 2, AllSelectedCells = 4, AllSelectedRows = 8, InsertNewRows = 16, OverwriteWithEmptyValues = 32 }

	public class RowEventArgs : RadRoutedEventArgs
	{
		public RowEventArgs(RoutedEvent routedEvent, GridViewRowItem row) : base(routedEvent, row) { Row = row; }
		public GridViewRowItem Row { get; }
	}

	public class GridViewRowEditEndedEventArgs : RadRoutedEventArgs
	{
		public GridViewRowEditEndedEventArgs(RoutedEvent routedEvent, GridViewRowItem row, GridViewEditAction editAction, GridViewEditOperationType operationType, IDictionary<string, object> oldValues)
			: base(routedEvent, row)
		{
			Row = row;
			EditAction = editAction;
			EditOperationType = operationType;
			OldValues = oldValues;
		}
		public GridViewRowItem Row { get; }
		public object NewData => Row?.Item;
		public object EditedItem => Row?.Item;
		public GridViewEditAction EditAction { get; }
		public GridViewEditOperationType EditOperationType { get; }
		public IDictionary<string, object> OldValues { get; }
	}

	public class GridViewAddingNewEventArgs : RadRoutedEventArgs
	{
		public GridViewAddingNewEventArgs(RoutedEvent routedEvent, object source) : base(routedEvent, source) { }
		public object NewObject { get; set; }
		public bool Cancel { get; set; }
	}

	public class GridViewSortingEventArgs : RadRoutedEventArgs
	{
		public GridViewSortingEventArgs(RoutedEvent routedEvent, GridViewColumn column, SortingState oldState, SortingState newState) : base(routedEvent, column)
		{
			Column = column;
			OldSortingState = oldState;
			NewSortingState = newState;
		}
		public GridViewColumn Column { get; }
		public GridViewDataControl DataControl => Column?.DataControl;
		public SortingState OldSortingState { get; }
		public SortingState NewSortingState { get; set; }
		public bool Cancel { get; set; }
	}

	public interface IKeyboardCommandProvider
	{
		IEnumerable<ICommand> ProvideCommandsForKey(Key key);
	}

	/// <summary>Enter commits (or activates the row) and moves down, F2 edits, Insert adds a row, Escape cancels, Delete deletes.</summary>
	public class DefaultKeyboardCommandProvider : IKeyboardCommandProvider
	{
		private readonly GridViewDataControl parentGrid;
		public DefaultKeyboardCommandProvider(GridViewDataControl grid) { parentGrid = grid; }

		public virtual IEnumerable<ICommand> ProvideCommandsForKey(Key key)
		{
			var commands = new List<ICommand>();
			switch (key)
			{
				case Key.Enter:
					if (parentGrid?.CurrentCell?.IsInEditMode == true) commands.Add(RadGridViewCommands.CommitEdit);
					else commands.Add(RadGridViewCommands.ActivateRow);
					commands.Add(RadGridViewCommands.MoveDown);
					break;
				case Key.F2: commands.Add(RadGridViewCommands.BeginEdit); break;
				case Key.Insert: commands.Add(RadGridViewCommands.BeginInsert); break;
				case Key.Escape: commands.Add(RadGridViewCommands.CancelCellEdit); break;
				case Key.Delete: commands.Add(RadGridViewCommands.Delete); break;
				case Key.Down: commands.Add(RadGridViewCommands.MoveDown); break;
				case Key.Up: commands.Add(RadGridViewCommands.MoveUp); break;
			}
			return commands;
		}
	}

	public class GridViewCopyPasteKeyboardCommandProvider : DefaultKeyboardCommandProvider
	{
		public GridViewCopyPasteKeyboardCommandProvider(GridViewDataControl grid) : base(grid) { }
	}

	/// <summary>A row or header row.</summary>
	public abstract class RadRowItem : Control
	{
		public object Item => DataContext;
		public GridViewDataControl GridViewDataControl { get; internal set; }
	}

	public abstract class GridViewRowItem : RadRowItem
	{
		public static readonly DependencyProperty IsSelectedProperty = Selector.IsSelectedProperty.AddOwner(typeof(GridViewRowItem),
			new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((GridViewRowItem)d).OnIsSelectedChanged((bool)e.NewValue)));

		/// <summary>Highlights the row and tells the grid, so selecting a row in code selects its item.</summary>
		private void OnIsSelectedChanged(bool selected)
		{
			Background = selected ? SystemColors.HighlightBrush : Brushes.Transparent;
			RaiseEvent(new RoutedEventArgs(selected ? Selector.SelectedEvent : Selector.UnselectedEvent, this));
		}
		public bool IsSelected { get => (bool)GetValue(IsSelectedProperty); set => SetValue(IsSelectedProperty, value); }

		internal readonly Grid CellsPanel = new Grid();
		protected GridViewRowItem()
		{
			var border = new FrameworkElementFactory(typeof(Border));
			border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
			border.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter), "Presenter"));
			Template = new ControlTemplate(GetType()) { VisualTree = border };
		}

		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
			if (GetTemplateChild("Presenter") is ContentPresenter p) p.Content = CellsPanel;
		}
	}

	/// <summary>A data row: one cell per visible column.</summary>
	public class GridViewRow : GridViewRowItem
	{
		private Dictionary<string, object> oldValues;

		public GridViewRow() { Focusable = true; Background = Brushes.Transparent; }

		public bool IsInEditMode => Cells.Any(c => c.IsInEditMode);
		public IEnumerable<GridViewCell> Cells => CellsPanel.Children.OfType<GridViewCell>();

		internal void Build(GridViewDataControl grid)
		{
			GridViewDataControl = grid;
			CellsPanel.Children.Clear();
			CellsPanel.ColumnDefinitions.Clear();
			CellsPanel.Background = Brushes.Transparent;
			foreach (var column in grid.Columns.Where(c => c.IsVisible))
			{
				CellsPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = grid.ColumnWidth(column), SharedSizeGroup = grid.SizeGroup(column) });
				var cell = new GridViewCell(this, column);
				Grid.SetColumn(cell, CellsPanel.ColumnDefinitions.Count - 1);
				CellsPanel.Children.Add(cell);
			}
		}

		internal void OnCellEditBegan()
		{
			if (oldValues != null)
				return;
			oldValues = new Dictionary<string, object>();
			if (Item != null)
				foreach (PropertyDescriptor p in TypeDescriptor.GetProperties(Item))
					try { oldValues[p.Name] = p.GetValue(Item); } catch { }
		}

		internal void OnCellEditEnded(GridViewEditAction action)
		{
			if (oldValues == null || IsInEditMode)
				return;
			var values = oldValues;
			oldValues = null;
			GridViewDataControl?.RaiseRowEditEnded(this, action, values);
		}

		protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
		{
			base.OnMouseLeftButtonDown(e);
			GridViewDataControl?.SelectRow(this, Keyboard.Modifiers);
			if (e.ClickCount == 2)
				GridViewDataControl?.RaiseRowActivated(this);
		}
	}

	/// <summary>One cell; shows the column's content, or its editor while in edit mode.</summary>
	public class GridViewCell : ContentControl
	{
		private FrameworkElement editor;

		public GridViewCell(GridViewRow row, GridViewColumn column)
		{
			ParentRow = row;
			Column = column;
			Focusable = true;
			Content = column.CreateCellContent(row.Item);
		}

		public GridViewRow ParentRow { get; }
		public GridViewColumn Column { get; }
		public object Value => Column is GridViewBoundColumnBase b && b.DataMemberBinding is Binding binding && ParentRow.Item != null && binding.Path != null
			? TypeDescriptor.GetProperties(ParentRow.Item)[binding.Path.Path]?.GetValue(ParentRow.Item) : null;
		public bool IsInEditMode => editor != null;

		public bool IsCurrent
		{
			get => ParentRow.GridViewDataControl?.CurrentCell == this;
			set
			{
				var grid = ParentRow.GridViewDataControl;
				if (grid == null) return;
				if (value) grid.CurrentCell = this;
				else if (grid.CurrentCell == this) grid.CurrentCell = null;
			}
		}

		protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
		{
			IsCurrent = true;
			if (e.ClickCount == 2 && BeginEdit())
				e.Handled = true;
			base.OnMouseLeftButtonDown(e);
		}

		public bool BeginEdit()
		{
			if (IsInEditMode || Column.IsReadOnly)
				return false;
			var grid = ParentRow.GridViewDataControl;
			var args = new GridViewBeginningEditRoutedEventArgs(GridViewDataControl.BeginningEditEvent, this);
			grid?.RaiseEvent(args);
			if (args.Cancel == true)
				return false;
			var created = Column.CreateCellEditor(ParentRow.Item);
			if (created == null)
				return false;
			editor = created;
			ParentRow.OnCellEditBegan();
			IsCurrent = true;
			Content = editor;
			editor.Loaded += (s, e) => editor?.Focus();
			editor.KeyDown += (s, e) =>
			{
				if (e.Key == Key.Enter) { CommitEdit(); e.Handled = true; }
				else if (e.Key == Key.Escape) { CancelEdit(); e.Handled = true; }
			};
			return true;
		}

		public bool CommitEdit()
		{
			if (!IsInEditMode)
				return false;
			Column.CommitCellEditor(editor);
			Close(GridViewEditAction.Commit);
			return true;
		}

		public bool CancelEdit()
		{
			if (!IsInEditMode)
				return false;
			Close(GridViewEditAction.Cancel);
			return true;
		}

		private void Close(GridViewEditAction action)
		{
			editor = null;
			Content = Column.CreateCellContent(ParentRow.Item);
			ParentRow.OnCellEditEnded(action);
		}
	}

	/// <summary>The header row: a button per column; clicking a sortable column raises Sorting.</summary>
	public class GridViewHeaderRow : GridViewRowItem
	{
		internal void Build(GridViewDataControl grid)
		{
			GridViewDataControl = grid;
			CellsPanel.Children.Clear();
			CellsPanel.ColumnDefinitions.Clear();
			foreach (var column in grid.Columns.Where(c => c.IsVisible))
			{
				CellsPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = grid.ColumnWidth(column), SharedSizeGroup = grid.SizeGroup(column) });
				var arrow = column.SortingState == SortingState.Ascending ? " \u25B2" : column.SortingState == SortingState.Descending ? " \u25BC" : "";
				var header = new Button { Content = column.Header is string s ? s + arrow : column.Header, HorizontalContentAlignment = HorizontalAlignment.Left };
				var c = column;
				header.Click += (sender, e) => grid.SortBy(c);
				Grid.SetColumn(header, CellsPanel.ColumnDefinitions.Count - 1);
				CellsPanel.Children.Add(header);
				if (column.IsResizable)
				{
					var grip = new Thumb { Width = 4, HorizontalAlignment = HorizontalAlignment.Right, Cursor = Cursors.SizeWE, Opacity = 0 };
					grip.DragDelta += (sender, e) => c.Width = new GridViewLength(Math.Max(20, header.ActualWidth + e.HorizontalChange));
					grip.DragCompleted += (sender, e) => grid.RebuildRows();
					Grid.SetColumn(grip, CellsPanel.ColumnDefinitions.Count - 1);
					CellsPanel.Children.Add(grip);
				}
			}
		}
	}

	/// <summary>
	/// The grid: rows for ItemsSource under a header row, SortDescriptors applied to the view, in-cell editing with
	/// BeginningEdit/RowEditEnded, Delete with Deleting, double-click/Enter with RowActivated.
	/// </summary>
	public abstract class GridViewDataControl : DataControl
	{
		public static readonly DependencyProperty AutoGenerateColumnsProperty = DependencyProperty.Register(nameof(AutoGenerateColumns), typeof(bool), typeof(GridViewDataControl), new PropertyMetadata(true));
		public static readonly DependencyProperty ShowGroupPanelProperty = DependencyProperty.Register(nameof(ShowGroupPanel), typeof(bool), typeof(GridViewDataControl), new PropertyMetadata(true));
		public static readonly DependencyProperty NewRowPositionProperty = DependencyProperty.Register(nameof(NewRowPosition), typeof(GridViewNewRowPosition), typeof(GridViewDataControl));
		public static readonly DependencyProperty IsReadOnlyProperty = DependencyProperty.Register(nameof(IsReadOnly), typeof(bool), typeof(GridViewDataControl));
		public static readonly DependencyProperty ClipboardCopyModeProperty = DependencyProperty.Register(nameof(ClipboardCopyMode), typeof(GridViewClipboardCopyMode), typeof(GridViewDataControl), new PropertyMetadata(GridViewClipboardCopyMode.Cells));
		public static readonly DependencyProperty ClipboardPasteModeProperty = DependencyProperty.Register(nameof(ClipboardPasteMode), typeof(GridViewClipboardPasteMode), typeof(GridViewDataControl), new PropertyMetadata(GridViewClipboardPasteMode.None));
		public static readonly RoutedEvent BeginningEditEvent = EventManager.RegisterRoutedEvent(nameof(BeginningEdit), RoutingStrategy.Bubble, typeof(EventHandler<GridViewBeginningEditRoutedEventArgs>), typeof(GridViewDataControl));
		public static readonly RoutedEvent RowEditEndedEvent = EventManager.RegisterRoutedEvent(nameof(RowEditEnded), RoutingStrategy.Bubble, typeof(EventHandler<GridViewRowEditEndedEventArgs>), typeof(GridViewDataControl));
		public static readonly RoutedEvent RowActivatedEvent = EventManager.RegisterRoutedEvent(nameof(RowActivated), RoutingStrategy.Bubble, typeof(EventHandler<RowEventArgs>), typeof(GridViewDataControl));
		public static readonly RoutedEvent DeletingEvent = EventManager.RegisterRoutedEvent(nameof(Deleting), RoutingStrategy.Bubble, typeof(EventHandler<GridViewDeletingEventArgs>), typeof(GridViewDataControl));
		public static readonly RoutedEvent SortingEvent = EventManager.RegisterRoutedEvent(nameof(Sorting), RoutingStrategy.Bubble, typeof(EventHandler<GridViewSortingEventArgs>), typeof(GridViewDataControl));
		public static readonly RoutedEvent AddingNewDataItemEvent = EventManager.RegisterRoutedEvent(nameof(AddingNewDataItem), RoutingStrategy.Bubble, typeof(EventHandler<GridViewAddingNewEventArgs>), typeof(GridViewDataControl));

		private readonly GridViewHeaderRow headerRow = new GridViewHeaderRow();
		private readonly string sizeScope = "g" + Guid.NewGuid().ToString("N");
		private GridViewCell currentCell;
		private object inserted;
		private int refreshDeferrals;

		protected GridViewDataControl()
		{
			Columns.CollectionChanged += (s, e) =>
			{
				foreach (var c in Columns) c.DataControl = this;
				Rebuild();
			};
			SortDescriptors.CollectionChanged += (s, e) => ApplySort();
			GroupDescriptors.CollectionChanged += (s, e) => ApplySort();
			var groupHeader = new FrameworkElementFactory(typeof(TextBlock));
			groupHeader.SetBinding(TextBlock.TextProperty, new Binding("Name"));
			groupHeader.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
			groupHeader.SetValue(TextBlock.MarginProperty, new Thickness(4, 6, 4, 2));
			GroupStyle.Add(new GroupStyle { HeaderTemplate = new DataTemplate { VisualTree = groupHeader } });
			Grid.SetIsSharedSizeScope(this, true);
			KeyboardCommandProvider = new DefaultKeyboardCommandProvider(this);
			var dock = new FrameworkElementFactory(typeof(DockPanel));
			var header = new FrameworkElementFactory(typeof(ContentPresenter), "HeaderHost");
			header.SetValue(DockPanel.DockProperty, Dock.Top);
			dock.AppendChild(header);
			var scroll = new FrameworkElementFactory(typeof(ScrollViewer));
			scroll.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Auto);
			scroll.AppendChild(new FrameworkElementFactory(typeof(ItemsPresenter)));
			dock.AppendChild(scroll);
			var border = new FrameworkElementFactory(typeof(Border));
			border.SetValue(Border.BorderBrushProperty, SystemColors.ActiveBorderBrush);
			border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
			border.AppendChild(dock);
			Template = new ControlTemplate(GetType()) { VisualTree = border };
		}

		public GridViewColumnCollection Columns { get; } = new GridViewColumnCollection();
		public SortDescriptorCollection SortDescriptors { get; } = new SortDescriptorCollection();
		public GroupDescriptorCollection GroupDescriptors { get; } = new GroupDescriptorCollection();
		public IKeyboardCommandProvider KeyboardCommandProvider { get; set; }

		public bool AutoGenerateColumns { get => (bool)GetValue(AutoGenerateColumnsProperty); set => SetValue(AutoGenerateColumnsProperty, value); }
		public bool ShowGroupPanel { get => (bool)GetValue(ShowGroupPanelProperty); set => SetValue(ShowGroupPanelProperty, value); }
		public GridViewNewRowPosition NewRowPosition { get => (GridViewNewRowPosition)GetValue(NewRowPositionProperty); set => SetValue(NewRowPositionProperty, value); }
		public bool IsReadOnly { get => (bool)GetValue(IsReadOnlyProperty); set => SetValue(IsReadOnlyProperty, value); }
		public GridViewClipboardCopyMode ClipboardCopyMode { get => (GridViewClipboardCopyMode)GetValue(ClipboardCopyModeProperty); set => SetValue(ClipboardCopyModeProperty, value); }
		public GridViewClipboardPasteMode ClipboardPasteMode { get => (GridViewClipboardPasteMode)GetValue(ClipboardPasteModeProperty); set => SetValue(ClipboardPasteModeProperty, value); }

		public event EventHandler<GridViewBeginningEditRoutedEventArgs> BeginningEdit { add => AddHandler(BeginningEditEvent, value); remove => RemoveHandler(BeginningEditEvent, value); }
		public event EventHandler<GridViewRowEditEndedEventArgs> RowEditEnded { add => AddHandler(RowEditEndedEvent, value); remove => RemoveHandler(RowEditEndedEvent, value); }
		public event EventHandler<RowEventArgs> RowActivated { add => AddHandler(RowActivatedEvent, value); remove => RemoveHandler(RowActivatedEvent, value); }
		public event EventHandler<GridViewDeletingEventArgs> Deleting { add => AddHandler(DeletingEvent, value); remove => RemoveHandler(DeletingEvent, value); }
		public event EventHandler<GridViewSortingEventArgs> Sorting { add => AddHandler(SortingEvent, value); remove => RemoveHandler(SortingEvent, value); }
		public event EventHandler<GridViewAddingNewEventArgs> AddingNewDataItem { add => AddHandler(AddingNewDataItemEvent, value); remove => RemoveHandler(AddingNewDataItemEvent, value); }

		public GridViewCell CurrentCell
		{
			get => currentCell;
			internal set
			{
				if (currentCell == value) return;
				currentCell?.CommitEdit();
				currentCell = value;
			}
		}

		public object CurrentItem
		{
			get => Items.CurrentItem;
			set => Items.MoveCurrentTo(value);
		}

		public void ScrollIndexIntoView(int index)
		{
			if (index >= 0 && index < Items.Count)
				ScrollIntoView(Items[index]);
		}

		/// <summary>Holds back re-sorting until the returned object is disposed.</summary>
		public IDisposable DeferRefresh()
		{
			refreshDeferrals++;
			return new Deferral(this);
		}

		private sealed class Deferral : IDisposable
		{
			private GridViewDataControl grid;
			public Deferral(GridViewDataControl grid) { this.grid = grid; }
			public void Dispose()
			{
				if (grid == null) return;
				grid.refreshDeferrals--;
				if (grid.refreshDeferrals == 0) grid.ApplySort();
				grid = null;
			}
		}

		public bool BeginInsert()
		{
			var args = new GridViewAddingNewEventArgs(AddingNewDataItemEvent, this);
			RaiseEvent(args);
			if (args.Cancel || args.NewObject == null || ItemsSource is not IList list || list.IsReadOnly)
				return false;
			list.Insert(NewRowPosition == GridViewNewRowPosition.Bottom ? list.Count : 0, args.NewObject);
			inserted = args.NewObject;
			return true;
		}

		public bool CommitEdit() => CurrentCell?.CommitEdit() ?? false;
		public bool CancelEdit() => CurrentCell?.CancelEdit() ?? false;
		public bool BeginEdit() => CurrentCell?.BeginEdit() ?? false;

		public void ScrollIntoView(object item)
		{
			if (ItemContainerGenerator.ContainerFromItem(item) is FrameworkElement row)
				row.BringIntoView();
		}

		internal GridLength ColumnWidth(GridViewColumn column) => column.Width.IsStar ? new GridLength(column.Width.Value, GridUnitType.Star) : column.Width.ToGridLength();
		internal string SizeGroup(GridViewColumn column) => column.Width.IsStar ? null : sizeScope + Columns.IndexOf(column);

		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
			if (GetTemplateChild("HeaderHost") is ContentPresenter host)
				host.Content = headerRow;
			Rebuild();
		}

		protected override void OnItemsSourceChanged(IEnumerable oldValue, IEnumerable newValue)
		{
			base.OnItemsSourceChanged(oldValue, newValue);
			if (AutoGenerateColumns && Columns.Count == 0 && newValue != null)
			{
				var first = newValue.Cast<object>().FirstOrDefault();
				if (first != null)
					foreach (PropertyDescriptor p in TypeDescriptor.GetProperties(first))
						Columns.Add(new GridViewDataColumn { Header = p.Name, UniqueName = p.Name, DataMemberBinding = new Binding(p.Name) });
			}
			ApplySort();
		}

		internal void RebuildRows() => Rebuild();

		private void Rebuild()
		{
			headerRow.Build(this);
			foreach (var item in Items)
				(ItemContainerGenerator.ContainerFromItem(item) as GridViewRow)?.Build(this);
		}

		protected override DependencyObject GetContainerForItemOverride() => new GridViewRow();
		protected override bool IsItemItsOwnContainerOverride(object item) => item is GridViewRow;

		protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
		{
			base.PrepareContainerForItemOverride(element, item);
			((GridViewRow)element).Build(this);
		}

		internal void SelectRow(GridViewRow row, ModifierKeys modifiers)
		{
			var item = ItemContainerGenerator.ItemFromContainer(row);
			if (SelectionMode != SelectionMode.Single && (modifiers & ModifierKeys.Control) != 0)
			{
				if (SelectedItems.Contains(item)) SelectedItems.Remove(item); else SelectedItems.Add(item);
			}
			else if (SelectionMode == SelectionMode.Single || !SelectedItems.Contains(item))
			{
				SelectedItem = item;
			}
			Items.MoveCurrentTo(item);
		}

		internal void RaiseRowActivated(GridViewRowItem row) => RaiseEvent(new RowEventArgs(RowActivatedEvent, row));

		/// <summary>Edits of the row BeginInsert added are reported as Insert until one of them is committed.</summary>
		internal void RaiseRowEditEnded(GridViewRow row, GridViewEditAction action, IDictionary<string, object> oldValues)
		{
			var operation = row.Item != null && row.Item == inserted ? GridViewEditOperationType.Insert : GridViewEditOperationType.Edit;
			if (operation == GridViewEditOperationType.Insert && action == GridViewEditAction.Commit)
				inserted = null;
			RaiseEvent(new GridViewRowEditEndedEventArgs(RowEditEndedEvent, row, action, operation, oldValues));
		}

		internal void SortBy(GridViewColumn column)
		{
			if (!column.IsSortable)
				return;
			var old = column.SortingState;
			var next = old == SortingState.None ? SortingState.Ascending : old == SortingState.Ascending ? SortingState.Descending : SortingState.None;
			var args = new GridViewSortingEventArgs(SortingEvent, column, old, next);
			RaiseEvent(args);
			if (args.Cancel)
				return;
			foreach (var c in Columns) c.SortingState = SortingState.None;
			column.SortingState = args.NewSortingState;
			if (!args.Handled && column is GridViewBoundColumnBase b && b.DataMemberBinding is Binding binding && binding.Path != null)
			{
				SortDescriptors.Clear();
				if (args.NewSortingState != SortingState.None)
					SortDescriptors.Add(new SortDescriptor { Member = binding.Path.Path, SortDirection = args.NewSortingState == SortingState.Ascending ? ListSortDirection.Ascending : ListSortDirection.Descending });
			}
			headerRow.Build(this);
		}

		private void ApplySort()
		{
			if (refreshDeferrals > 0 || ItemsSource == null)
				return;
			if (CollectionViewSource.GetDefaultView(ItemsSource) is not ListCollectionView view)
				return;
			var groups = GroupDescriptors.ToList();
			using (view.DeferRefresh())
			{
				view.GroupDescriptions.Clear();
				foreach (var g in groups)
					view.GroupDescriptions.Add(new KeyGroupDescription(g));
				view.CustomSort = SortDescriptors.Count == 0 && groups.Count == 0 ? null
					: new DescriptorComparer(SortDescriptors.ToList(), groups.Select(g => (g, g.GroupSortingKeys(ItemsSource))).ToList());
			}
		}

		private sealed class KeyGroupDescription : GroupDescription
		{
			private readonly GroupDescriptorBase descriptor;
			public KeyGroupDescription(GroupDescriptorBase descriptor) { this.descriptor = descriptor; }
			public override object GroupNameFromItem(object item, int level, CultureInfo culture) => descriptor.GroupKeyOf(item);
		}

		/// <summary>Orders by group (each group's sorting key, then its key), then by the sort descriptors.</summary>
		private sealed class DescriptorComparer : IComparer
		{
			private readonly List<ISortDescriptor> descriptors;
			private readonly List<(GroupDescriptorBase Descriptor, IDictionary<object, object> Keys)> groups;
			public DescriptorComparer(List<ISortDescriptor> descriptors, List<(GroupDescriptorBase, IDictionary<object, object>)> groups) { this.descriptors = descriptors; this.groups = groups; }
			public int Compare(object x, object y)
			{
				foreach (var (descriptor, keys) in groups)
				{
					object gx = descriptor.GroupKeyOf(x), gy = descriptor.GroupKeyOf(y);
					object sx = gx != null && keys.TryGetValue(gx, out var a) ? a : null, sy = gy != null && keys.TryGetValue(gy, out var b) ? b : null;
					int r = Comparer<object>.Default.Compare(sx, sy);
					if (r == 0) r = Comparer<object>.Default.Compare(gx, gy);
					if (r != 0) return descriptor.SortDirection == ListSortDirection.Descending ? -r : r;
				}
				foreach (var d in descriptors)
				{
					int r = d.Compare(x, y);
					if (r != 0) return r;
				}
				return 0;
			}
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			base.OnKeyDown(e);
			if (!e.Handled && Keyboard.Modifiers == ModifierKeys.Control && CurrentCell?.IsInEditMode != true)
			{
				if (e.Key == Key.C && ClipboardCopyMode.HasFlag(GridViewClipboardCopyMode.Cells)) { CopyCells(); e.Handled = true; }
				else if (e.Key == Key.V && ClipboardPasteMode.HasFlag(GridViewClipboardPasteMode.Cells) && !IsReadOnly) { PasteCells(); e.Handled = true; }
			}
			if (e.Handled || KeyboardCommandProvider == null)
				return;
			foreach (var command in KeyboardCommandProvider.ProvideCommandsForKey(e.Key))
				if (Execute(command))
					e.Handled = true;
		}

		private List<GridViewBoundColumnBase> BoundColumns() =>
			Columns.Where(c => c.IsVisible).OfType<GridViewBoundColumnBase>().Where(c => c.DataMemberBinding is Binding b && b.Path != null).ToList();

		private static string PathOf(GridViewBoundColumnBase column) => ((Binding)column.DataMemberBinding).Path.Path;

		/// <summary>The selected rows' values of the visible bound columns, tab separated, one line a row.</summary>
		private void CopyCells()
		{
			var columns = BoundColumns();
			var selected = Items.Cast<object>().Where(i => SelectedItems.Contains(i)).ToList();
			if (selected.Count == 0 || columns.Count == 0)
				return;
			var lines = selected.Select(item => string.Join("\t", columns.Select(c => Convert.ToString(TypeDescriptor.GetProperties(item)[PathOf(c)]?.GetValue(item), CultureInfo.CurrentCulture))));
			Clipboard.SetText(string.Join(Environment.NewLine, lines));
		}

		/// <summary>Writes the clipboard's tab separated lines into the cells from the current cell on; each changed row ends its edit.</summary>
		private void PasteCells()
		{
			if (CurrentCell == null || !Clipboard.ContainsText())
				return;
			var columns = BoundColumns();
			int firstColumn = columns.IndexOf(CurrentCell.Column as GridViewBoundColumnBase);
			int firstRow = Items.IndexOf(CurrentCell.ParentRow.Item);
			if (firstColumn < 0 || firstRow < 0)
				return;
			var lines = Clipboard.GetText().Replace("\r\n", "\n").TrimEnd('\n').Split('\n');
			for (int r = 0; r < lines.Length && firstRow + r < Items.Count; r++)
			{
				var item = Items[firstRow + r];
				var row = ItemContainerGenerator.ContainerFromItem(item) as GridViewRow;
				row?.OnCellEditBegan();
				var parts = lines[r].Split('\t');
				for (int c = 0; c < parts.Length && firstColumn + c < columns.Count; c++)
				{
					var column = columns[firstColumn + c];
					var property = TypeDescriptor.GetProperties(item)[PathOf(column)];
					if (column.IsReadOnly || property == null || property.IsReadOnly)
						continue;
					try { property.SetValue(item, property.Converter.CanConvertFrom(typeof(string)) ? property.Converter.ConvertFromString(null, CultureInfo.CurrentCulture, parts[c]) : parts[c]); }
					catch (Exception ex) when (ex is FormatException || ex is NotSupportedException || ex is ArgumentException) { }
				}
				if (row != null)
				{
					row.Build(this);
					row.OnCellEditEnded(GridViewEditAction.Commit);
				}
			}
		}

		private bool Execute(ICommand command)
		{
			if (command == RadGridViewCommands.CommitEdit) return CommitEdit();
			if (command == RadGridViewCommands.BeginEdit) return BeginEdit();
			if (command == RadGridViewCommands.BeginInsert) return NewRowPosition != GridViewNewRowPosition.None && !IsReadOnly && BeginInsert();
			if (command == RadGridViewCommands.CancelCellEdit || command == RadGridViewCommands.CancelRowEdit) return CancelEdit();
			if (command == RadGridViewCommands.ActivateRow && ItemContainerGenerator.ContainerFromItem(SelectedItem) is GridViewRow row) { RaiseRowActivated(row); return true; }
			if (command == RadGridViewCommands.Delete && SelectedItems.Count > 0 && !IsReadOnly && ItemsSource is IList list && !list.IsReadOnly)
			{
				var items = SelectedItems.Cast<object>().ToList();
				var args = new GridViewDeletingEventArgs(DeletingEvent, this, items);
				RaiseEvent(args);
				if (args.Cancel) return true;
				foreach (var item in items) list.Remove(item);
				return true;
			}
			if (command == RadGridViewCommands.MoveDown || command == RadGridViewCommands.MoveUp)
			{
				int index = SelectedIndex + (command == RadGridViewCommands.MoveDown ? 1 : -1);
				if (index >= 0 && index < Items.Count) { SelectedIndex = index; ScrollIntoView(SelectedItem); return true; }
				return false;
			}
			if (command is RoutedCommand routed && routed.CanExecute(null, this)) { routed.Execute(null, this); return true; }
			return false;
		}
	}
}
