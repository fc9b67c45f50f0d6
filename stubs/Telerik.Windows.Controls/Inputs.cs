// Stands in for Telerik UI for WPF: text, number, rating, date and progress inputs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;

namespace Telerik.Windows.Controls
{
	public class RadWatermarkTextBox : TextBox
	{
		public static readonly DependencyProperty WatermarkContentProperty = DependencyProperty.Register(nameof(WatermarkContent), typeof(object), typeof(RadWatermarkTextBox),
			new PropertyMetadata(null, (d, e) => ((RadWatermarkTextBox)d).ToolTip = e.NewValue));
		public object WatermarkContent { get => GetValue(WatermarkContentProperty); set => SetValue(WatermarkContentProperty, value); }
	}

	public class RadProgressBar : ProgressBar
	{
		public static readonly DependencyProperty IndicatorVisibilityProperty = DependencyProperty.Register(nameof(IndicatorVisibility), typeof(Visibility), typeof(RadProgressBar), new PropertyMetadata(Visibility.Visible));
		public Visibility IndicatorVisibility { get => (Visibility)GetValue(IndicatorVisibilityProperty); set => SetValue(IndicatorVisibilityProperty, value); }
	}

	public class RadRangeBaseValueChangedEventArgs : RadRoutedEventArgs
	{
		public RadRangeBaseValueChangedEventArgs(RoutedEvent routedEvent, object source, double? oldValue, double? newValue) : base(routedEvent, source)
		{
			OldValue = oldValue;
			NewValue = newValue;
		}
		public double? OldValue { get; }
		public double? NewValue { get; }
	}

	/// <summary>A nullable value kept between Minimum and Maximum.</summary>
	public abstract class RadRangeBase : Control
	{
		public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(nameof(Value), typeof(double?), typeof(RadRangeBase),
			new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((RadRangeBase)d).OnValueChanged((double?)e.OldValue, (double?)e.NewValue), (d, v) => ((RadRangeBase)d).Coerce((double?)v)));
		public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(nameof(Minimum), typeof(double), typeof(RadRangeBase), new PropertyMetadata(double.MinValue, (d, e) => d.CoerceValue(ValueProperty)));
		public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(nameof(Maximum), typeof(double), typeof(RadRangeBase), new PropertyMetadata(double.MaxValue, (d, e) => d.CoerceValue(ValueProperty)));
		public static readonly DependencyProperty SmallChangeProperty = DependencyProperty.Register(nameof(SmallChange), typeof(double), typeof(RadRangeBase), new PropertyMetadata(1d));
		public static readonly RoutedEvent ValueChangedEvent = EventManager.RegisterRoutedEvent(nameof(ValueChanged), RoutingStrategy.Bubble, typeof(EventHandler<RadRangeBaseValueChangedEventArgs>), typeof(RadRangeBase));

		public double? Value { get => (double?)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
		public double Minimum { get => (double)GetValue(MinimumProperty); set => SetValue(MinimumProperty, value); }
		public double Maximum { get => (double)GetValue(MaximumProperty); set => SetValue(MaximumProperty, value); }
		public double SmallChange { get => (double)GetValue(SmallChangeProperty); set => SetValue(SmallChangeProperty, value); }
		public event EventHandler<RadRangeBaseValueChangedEventArgs> ValueChanged { add => AddHandler(ValueChangedEvent, value); remove => RemoveHandler(ValueChangedEvent, value); }

		protected virtual object Coerce(double? value) => value.HasValue ? Math.Max(Minimum, Math.Min(Maximum, value.Value)) : value;

		protected virtual void OnValueChanged(double? oldValue, double? newValue) => RaiseEvent(new RadRangeBaseValueChangedEventArgs(ValueChangedEvent, this, oldValue, newValue));
	}

	/// <summary>A text box for a number; Up/Down keys step by SmallChange.</summary>
	public class RadNumericUpDown : RadRangeBase
	{
		public static readonly DependencyProperty NumberDecimalDigitsProperty = DependencyProperty.Register(nameof(NumberDecimalDigits), typeof(int), typeof(RadNumericUpDown), new PropertyMetadata(-1));
		public static readonly DependencyProperty IsIntegerProperty = DependencyProperty.Register(nameof(IsInteger), typeof(bool), typeof(RadNumericUpDown));

		private TextBox box;

		public RadNumericUpDown()
		{
			var text = new FrameworkElementFactory(typeof(TextBox), "PART_Text");
			Template = new ControlTemplate(typeof(RadNumericUpDown)) { VisualTree = text };
		}

		public int NumberDecimalDigits { get => (int)GetValue(NumberDecimalDigitsProperty); set => SetValue(NumberDecimalDigitsProperty, value); }
		public bool IsInteger { get => (bool)GetValue(IsIntegerProperty); set => SetValue(IsIntegerProperty, value); }

		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
			box = GetTemplateChild("PART_Text") as TextBox;
			if (box == null)
				return;
			box.LostFocus += (s, e) => Commit();
			box.KeyDown += (s, e) =>
			{
				if (e.Key == Key.Enter) Commit();
				else if (e.Key == Key.Up) Value = (Value ?? 0) + SmallChange;
				else if (e.Key == Key.Down) Value = (Value ?? 0) - SmallChange;
			};
			ShowValue();
		}

		protected override object Coerce(double? value)
		{
			var coerced = (double?)base.Coerce(value);
			if (coerced.HasValue && IsInteger) coerced = Math.Round(coerced.Value);
			else if (coerced.HasValue && NumberDecimalDigits >= 0) coerced = Math.Round(coerced.Value, NumberDecimalDigits);
			return coerced;
		}

		protected override void OnValueChanged(double? oldValue, double? newValue)
		{
			ShowValue();
			base.OnValueChanged(oldValue, newValue);
		}

		private void ShowValue()
		{
			if (box == null)
				return;
			int digits = IsInteger ? 0 : NumberDecimalDigits;
			box.Text = Value.HasValue ? (digits >= 0 ? Value.Value.ToString("F" + digits, CultureInfo.CurrentCulture) : Value.Value.ToString(CultureInfo.CurrentCulture)) : "";
		}

		private void Commit()
		{
			if (string.IsNullOrWhiteSpace(box.Text)) Value = null;
			else if (double.TryParse(box.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var v)) Value = v;
			ShowValue();
		}
	}

	public enum RatingPrecision { Item, Half, Exact }

	/// <summary>A star; a left click sets its rating's Value to the star's position.</summary>
	public class RadRatingItem : ContentControl
	{
		public RadRatingItem() { Content = "\u2606"; Cursor = Cursors.Hand; }

		protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
		{
			base.OnMouseLeftButtonUp(e);
			if (ItemsControl.ItemsControlFromItemContainer(this) is RadRating rating && !rating.IsReadOnly && !e.Handled)
				rating.Value = rating.Items.IndexOf(this) + 1;
		}
	}

	/// <summary>A row of Maximum stars showing Value.</summary>
	public class RadRating : ItemsControl
	{
		public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(nameof(Value), typeof(double?), typeof(RadRating),
			new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((RadRating)d).OnValueChanged((double?)e.OldValue, (double?)e.NewValue)));
		public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(nameof(Maximum), typeof(double), typeof(RadRating), new PropertyMetadata(5d, (d, e) => ((RadRating)d).Fill()));
		public static readonly DependencyProperty PrecisionProperty = DependencyProperty.Register(nameof(Precision), typeof(RatingPrecision), typeof(RadRating), new PropertyMetadata(RatingPrecision.Item));
		public static readonly DependencyProperty IsReadOnlyProperty = DependencyProperty.Register(nameof(IsReadOnly), typeof(bool), typeof(RadRating));
		public static readonly RoutedEvent ValueChangedEvent = EventManager.RegisterRoutedEvent(nameof(ValueChanged), RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<double?>), typeof(RadRating));

		public RadRating()
		{
			var panel = new FrameworkElementFactory(typeof(StackPanel));
			panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
			ItemsPanel = new ItemsPanelTemplate(panel);
			Fill();
		}

		public double? Value { get => (double?)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
		public double Maximum { get => (double)GetValue(MaximumProperty); set => SetValue(MaximumProperty, value); }
		public RatingPrecision Precision { get => (RatingPrecision)GetValue(PrecisionProperty); set => SetValue(PrecisionProperty, value); }
		public bool IsReadOnly { get => (bool)GetValue(IsReadOnlyProperty); set => SetValue(IsReadOnlyProperty, value); }
		public event RoutedPropertyChangedEventHandler<double?> ValueChanged { add => AddHandler(ValueChangedEvent, value); remove => RemoveHandler(ValueChangedEvent, value); }

		private void Fill()
		{
			Items.Clear();
			for (int i = 0; i < (int)Maximum; i++)
				Items.Add(new RadRatingItem());
			ShowValue();
		}

		private void ShowValue()
		{
			double value = Value ?? 0;
			for (int i = 0; i < Items.Count; i++)
				((RadRatingItem)Items[i]).Content = value >= i + 1 ? "\u2605" : value > i && Precision != RatingPrecision.Item ? "\u2BEA" : "\u2606";
		}

		private void OnValueChanged(double? oldValue, double? newValue)
		{
			ShowValue();
			RaiseEvent(new RoutedPropertyChangedEventArgs<double?>(oldValue, newValue, ValueChangedEvent));
		}
	}

	public class RadCalendar : System.Windows.Controls.Calendar
	{
		public static readonly RoutedEvent SelectionChangedEvent = EventManager.RegisterRoutedEvent(nameof(SelectionChanged), RoutingStrategy.Bubble, typeof(SelectionChangedEventHandler), typeof(RadCalendar));
		public event SelectionChangedEventHandler SelectionChanged { add => AddHandler(SelectionChangedEvent, value); remove => RemoveHandler(SelectionChangedEvent, value); }

		/// <summary>Selection mode in list terms: Single picks one date, Multiple and Extended pick ranges.</summary>
		public new SelectionMode SelectionMode
		{
			get => base.SelectionMode == CalendarSelectionMode.SingleDate ? SelectionMode.Single : SelectionMode.Extended;
			set => base.SelectionMode = value == SelectionMode.Single ? CalendarSelectionMode.SingleDate : CalendarSelectionMode.MultipleRange;
		}

		protected override void OnSelectedDatesChanged(SelectionChangedEventArgs e)
		{
			base.OnSelectedDatesChanged(e);
			RaiseEvent(new SelectionChangedEventArgs(SelectionChangedEvent, e.RemovedItems, e.AddedItems));
		}
	}

	/// <summary>Date picker whose SelectedValue follows SelectedDate.</summary>
	public class RadDateTimePicker : DatePicker
	{
		public static readonly DependencyProperty SelectedValueProperty = DependencyProperty.Register(nameof(SelectedValue), typeof(DateTime?), typeof(RadDateTimePicker),
			new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((RadDateTimePicker)d).SelectedDate = (DateTime?)e.NewValue));

		public DateTime? SelectedValue { get => (DateTime?)GetValue(SelectedValueProperty); set => SetValue(SelectedValueProperty, value); }

		/// <summary>The time of day of SelectedValue; setting it keeps the date (today when none).</summary>
		public TimeSpan? SelectedTime
		{
			get => SelectedValue?.TimeOfDay;
			set => SelectedValue = value.HasValue ? (SelectedValue ?? DateTime.Today).Date + value.Value : SelectedValue?.Date;
		}

		protected override void OnSelectedDateChanged(SelectionChangedEventArgs e)
		{
			base.OnSelectedDateChanged(e);
			if (SelectedValue?.Date != SelectedDate)
				SelectedValue = SelectedDate;
		}
	}

	public enum AutoCompleteSelectionMode { Single, Multiple }

	/// <summary>
	/// A text box (SearchText) with suggestions from ItemsSource, chosen by FilteringBehavior, in a drop-down list. Picking one sets
	/// SelectedItem (SelectionMode Single) or adds it to SelectedItems (Multiple).
	/// </summary>
	public class RadAutoCompleteBox : ItemsControl
	{
		public static readonly DependencyProperty SearchTextProperty = DependencyProperty.Register(nameof(SearchText), typeof(string), typeof(RadAutoCompleteBox),
			new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((RadAutoCompleteBox)d).Suggest()));
		public static readonly DependencyProperty SelectedItemProperty = DependencyProperty.Register(nameof(SelectedItem), typeof(object), typeof(RadAutoCompleteBox),
			new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
		public static readonly DependencyProperty SelectedItemsProperty = DependencyProperty.Register(nameof(SelectedItems), typeof(IEnumerable), typeof(RadAutoCompleteBox));
		public static readonly DependencyProperty SelectionModeProperty = DependencyProperty.Register(nameof(SelectionMode), typeof(AutoCompleteSelectionMode), typeof(RadAutoCompleteBox), new PropertyMetadata(AutoCompleteSelectionMode.Multiple));
		public static readonly DependencyProperty TextSearchPathProperty = DependencyProperty.Register(nameof(TextSearchPath), typeof(string), typeof(RadAutoCompleteBox));
		public static readonly DependencyProperty TextSearchModeProperty = DependencyProperty.Register(nameof(TextSearchMode), typeof(TextSearchMode), typeof(RadAutoCompleteBox), new PropertyMetadata(TextSearchMode.StartsWith));
		public static readonly DependencyProperty WatermarkContentProperty = DependencyProperty.Register(nameof(WatermarkContent), typeof(object), typeof(RadAutoCompleteBox));
		public static readonly DependencyProperty FilteringBehaviorProperty = DependencyProperty.Register(nameof(FilteringBehavior), typeof(FilteringBehavior), typeof(RadAutoCompleteBox), new PropertyMetadata(new FilteringBehavior()));

		private ListBox list;
		private Popup popup;
		private bool choosing;

		public RadAutoCompleteBox()
		{
			var grid = new FrameworkElementFactory(typeof(Grid));
			var text = new FrameworkElementFactory(typeof(TextBox), "PART_Text");
			text.SetBinding(TextBox.TextProperty, new Binding(nameof(SearchText)) { RelativeSource = RelativeSource.TemplatedParent, Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
			text.SetBinding(ToolTipProperty, new Binding(nameof(WatermarkContent)) { RelativeSource = RelativeSource.TemplatedParent });
			grid.AppendChild(text);
			var pop = new FrameworkElementFactory(typeof(Popup), "PART_Popup");
			pop.SetValue(Popup.StaysOpenProperty, false);
			pop.SetValue(Popup.PlacementProperty, PlacementMode.Bottom);
			pop.AppendChild(new FrameworkElementFactory(typeof(ListBox), "PART_List"));
			grid.AppendChild(pop);
			Template = new ControlTemplate(typeof(RadAutoCompleteBox)) { VisualTree = grid };
		}

		public string SearchText { get => (string)GetValue(SearchTextProperty); set => SetValue(SearchTextProperty, value); }
		public object SelectedItem { get => GetValue(SelectedItemProperty); set => SetValue(SelectedItemProperty, value); }
		public IEnumerable SelectedItems { get => (IEnumerable)GetValue(SelectedItemsProperty); set => SetValue(SelectedItemsProperty, value); }
		public AutoCompleteSelectionMode SelectionMode { get => (AutoCompleteSelectionMode)GetValue(SelectionModeProperty); set => SetValue(SelectionModeProperty, value); }
		public string TextSearchPath { get => (string)GetValue(TextSearchPathProperty); set => SetValue(TextSearchPathProperty, value); }
		public TextSearchMode TextSearchMode { get => (TextSearchMode)GetValue(TextSearchModeProperty); set => SetValue(TextSearchModeProperty, value); }
		public object WatermarkContent { get => GetValue(WatermarkContentProperty); set => SetValue(WatermarkContentProperty, value); }
		public FilteringBehavior FilteringBehavior { get => (FilteringBehavior)GetValue(FilteringBehaviorProperty); set => SetValue(FilteringBehaviorProperty, value); }

		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
			popup = GetTemplateChild("PART_Popup") as Popup;
			list = popup?.Child as ListBox;
			if (popup != null) popup.PlacementTarget = this;
			if (list == null)
				return;
			list.MouseUp += (s, e) => Choose(list.SelectedItem);
			list.KeyDown += (s, e) => { if (e.Key == Key.Enter) Choose(list.SelectedItem); };
		}

		protected override void OnPreviewKeyDown(KeyEventArgs e)
		{
			base.OnPreviewKeyDown(e);
			if (e.Key == Key.Down && popup?.IsOpen == true && list != null && list.Items.Count > 0)
			{
				list.SelectedIndex = 0;
				(list.ItemContainerGenerator.ContainerFromIndex(0) as UIElement)?.Focus();
				e.Handled = true;
			}
		}

		private void Suggest()
		{
			if (choosing || list == null || popup == null)
				return;
			var source = ItemsSource as IList ?? ItemsSource?.Cast<object>().ToList() ?? (IList)Items;
			var escaped = SelectionMode == AutoCompleteSelectionMode.Multiple ? SelectedItems?.Cast<object>() : null;
			var matches = FilteringBehavior?.FindMatchingItems(SearchText, source, escaped ?? Enumerable.Empty<object>(), TextSearchPath, TextSearchMode)?.ToList() ?? new List<object>();
			list.DisplayMemberPath = DisplayMemberPath;
			list.ItemTemplate = ItemTemplate;
			list.ItemsSource = matches;
			popup.IsOpen = matches.Count > 0 && IsKeyboardFocusWithin;
		}

		private void Choose(object item)
		{
			if (item == null)
				return;
			choosing = true;
			if (SelectionMode == AutoCompleteSelectionMode.Single)
			{
				SelectedItem = item;
				SearchText = FilteringBehavior.TextOf(item, TextSearchPath ?? DisplayMemberPath);
			}
			else
			{
				if (SelectedItems is IList selected && !selected.IsReadOnly && !selected.Contains(item))
					selected.Add(item);
				SelectedItem = item;
				SearchText = "";
			}
			choosing = false;
			popup.IsOpen = false;
		}
	}
}
