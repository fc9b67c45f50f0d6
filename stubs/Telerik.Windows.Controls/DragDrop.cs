// Stands in for Telerik UI for WPF: drag and drop manager over WPF drag and drop, payloads and the drag visual.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Telerik.Windows.DragDrop.Behaviors;

namespace Telerik.Windows.DragDrop.Behaviors
{
	/// <summary>Data carried by a drag, stored by format name.</summary>
	public interface IDragPayload
	{
		void SetData(string format, object data);
		object GetData(string format);
		bool GetDataPresent(string format);
	}
}

namespace Telerik.Windows.DragDrop
{
	public delegate void DragInitializeEventHandler(object sender, DragInitializeEventArgs e);
	public delegate void DragEventHandler(object sender, DragEventArgs e);
	public delegate void DragDropCompletedEventHandler(object sender, DragDropCompletedEventArgs e);

	public class DragInitializeEventArgs : RadRoutedEventArgs
	{
		public DragInitializeEventArgs(RoutedEvent routedEvent, object source, Point relativeStartPoint) : base(routedEvent, source) { RelativeStartPoint = relativeStartPoint; }
		public object Data { get; set; }
		public DragDropEffects AllowedEffects { get; set; } = DragDropEffects.All;
		public object DragVisual { get; set; }
		public Point DragVisualOffset { get; set; }
		/// <summary>Where the mouse was pressed, relative to the element the handler is attached to.</summary>
		public Point RelativeStartPoint { get; }
		public bool Cancel { get; set; }
	}

	/// <summary>A drag entering, over, leaving or dropped on an element; Effects is handed back to the drag.</summary>
	public class DragEventArgs : RadRoutedEventArgs
	{
		private readonly System.Windows.DragEventArgs inner;

		public DragEventArgs(RoutedEvent routedEvent, System.Windows.DragEventArgs inner) : base(routedEvent, inner.OriginalSource)
		{
			this.inner = inner;
			Effects = inner.Effects;
		}

		public object Data => inner.Data;
		public DragDropEffects Effects { get; set; }
		public DragDropEffects AllowedEffects => inner.AllowedEffects;
		public Point GetPosition(IInputElement relativeTo) => inner.GetPosition(relativeTo);
	}

	public class DragDropCompletedEventArgs : RadRoutedEventArgs
	{
		public DragDropCompletedEventArgs(RoutedEvent routedEvent, object source, object data, DragDropEffects effects) : base(routedEvent, source)
		{
			Data = data;
			Effects = effects;
		}
		public object Data { get; }
		public DragDropEffects Effects { get; }
	}

	/// <summary>What follows the mouse during a drag.</summary>
	public class DragVisual : ContentControl
	{
		public static readonly DependencyProperty IsDraggingMultipleItemsProperty = DependencyProperty.Register(nameof(IsDraggingMultipleItems), typeof(bool), typeof(DragVisual));
		public static readonly DependencyProperty IsDropPossibleProperty = DependencyProperty.Register(nameof(IsDropPossible), typeof(bool), typeof(DragVisual), new PropertyMetadata(true,
			(d, e) => ((DragVisual)d).Opacity = (bool)e.NewValue ? 1 : 0.5));

		public bool IsDraggingMultipleItems { get => (bool)GetValue(IsDraggingMultipleItemsProperty); set => SetValue(IsDraggingMultipleItemsProperty, value); }
		public bool IsDropPossible { get => (bool)GetValue(IsDropPossibleProperty); set => SetValue(IsDropPossibleProperty, value); }
	}

	public static class DragDropPayloadManager
	{
		private sealed class Payload : IDragPayload, IDataObject
		{
			private readonly DataObject data = new DataObject();
			public void SetData(string format, object value) => data.SetData(format, value);
			public object GetData(string format) => data.GetData(format);
			public bool GetDataPresent(string format) => data.GetDataPresent(format);
			public object GetData(Type format) => data.GetData(format);
			public object GetData(string format, bool autoConvert) => data.GetData(format, autoConvert);
			public bool GetDataPresent(Type format) => data.GetDataPresent(format);
			public bool GetDataPresent(string format, bool autoConvert) => data.GetDataPresent(format, autoConvert);
			public string[] GetFormats() => data.GetFormats();
			public string[] GetFormats(bool autoConvert) => data.GetFormats(autoConvert);
			public void SetData(object value) => data.SetData(value);
			public void SetData(Type format, object value) => data.SetData(format, value);
			public void SetData(string format, object value, bool autoConvert) => data.SetData(format, value, autoConvert);
		}

		public static IDragPayload GeneratePayload(object dataConverter) => new Payload();

		/// <summary>The data stored under format in a drag's data, or null.</summary>
		public static object GetDataFromObject(object draggedData, string format)
		{
			if (draggedData is IDataObject data && data.GetDataPresent(format))
				return data.GetData(format);
			return null;
		}
	}

	/// <summary>
	/// Starts a drag when the mouse moves far enough with the left button down over an element that has DragInitialize
	/// handlers (and some handler gave Data), runs it through WPF drag and drop, then raises DragDropCompleted.
	/// </summary>
	public static class DragDropManager
	{
		public static readonly RoutedEvent DragInitializeEvent = EventManager.RegisterRoutedEvent("DragInitialize", RoutingStrategy.Bubble, typeof(DragInitializeEventHandler), typeof(DragDropManager));
		public static readonly RoutedEvent DragDropCompletedEvent = EventManager.RegisterRoutedEvent("DragDropCompleted", RoutingStrategy.Bubble, typeof(DragDropCompletedEventHandler), typeof(DragDropManager));
		public static readonly RoutedEvent DragEnterEvent = EventManager.RegisterRoutedEvent("DragEnter", RoutingStrategy.Bubble, typeof(DragEventHandler), typeof(DragDropManager));
		public static readonly RoutedEvent DragOverEvent = EventManager.RegisterRoutedEvent("DragOver", RoutingStrategy.Bubble, typeof(DragEventHandler), typeof(DragDropManager));
		public static readonly RoutedEvent DragLeaveEvent = EventManager.RegisterRoutedEvent("DragLeave", RoutingStrategy.Bubble, typeof(DragEventHandler), typeof(DragDropManager));
		public static readonly RoutedEvent DropEvent = EventManager.RegisterRoutedEvent("Drop", RoutingStrategy.Bubble, typeof(DragEventHandler), typeof(DragDropManager));

		private static readonly ConditionalWeakTable<UIElement, object> hooked = new();
		private static readonly ConditionalWeakTable<UIElement, List<(RoutedEvent Event, DragEventHandler Handler, System.Windows.DragEventHandler Wrapper)>> wrappers = new();
		private static UIElement pressedOn;
		private static Point pressedAt;
		private static bool dragging;
		private static Popup visualPopup;

		public static void AddDragInitializeHandler(DependencyObject element, DragInitializeEventHandler handler) => AddDragInitializeHandler(element, handler, false);
		public static void AddDragInitializeHandler(DependencyObject element, DragInitializeEventHandler handler, bool handledEventsToo)
		{
			if (element is not UIElement ui)
				return;
			ui.AddHandler(DragInitializeEvent, handler, handledEventsToo);
			if (!hooked.TryGetValue(ui, out _))
			{
				hooked.Add(ui, null);
				ui.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(OnPressed), true);
				ui.AddHandler(UIElement.PreviewMouseMoveEvent, new MouseEventHandler(OnMoved), true);
			}
		}

		public static void AddDragDropCompletedHandler(DependencyObject element, DragDropCompletedEventHandler handler) => AddDragDropCompletedHandler(element, handler, false);
		public static void AddDragDropCompletedHandler(DependencyObject element, DragDropCompletedEventHandler handler, bool handledEventsToo) => (element as UIElement)?.AddHandler(DragDropCompletedEvent, handler, handledEventsToo);

		public static void AddDragEnterHandler(DependencyObject element, DragEventHandler handler) => Add(element, UIElement.DragEnterEvent, DragEnterEvent, handler, false);
		public static void AddDragEnterHandler(DependencyObject element, DragEventHandler handler, bool handledEventsToo) => Add(element, UIElement.DragEnterEvent, DragEnterEvent, handler, handledEventsToo);
		public static void AddDragOverHandler(DependencyObject element, DragEventHandler handler) => Add(element, UIElement.DragOverEvent, DragOverEvent, handler, false);
		public static void AddDragOverHandler(DependencyObject element, DragEventHandler handler, bool handledEventsToo) => Add(element, UIElement.DragOverEvent, DragOverEvent, handler, handledEventsToo);
		public static void AddDragLeaveHandler(DependencyObject element, DragEventHandler handler) => Add(element, UIElement.DragLeaveEvent, DragLeaveEvent, handler, false);
		public static void AddDragLeaveHandler(DependencyObject element, DragEventHandler handler, bool handledEventsToo) => Add(element, UIElement.DragLeaveEvent, DragLeaveEvent, handler, handledEventsToo);
		public static void AddDropHandler(DependencyObject element, DragEventHandler handler) => Add(element, UIElement.DropEvent, DropEvent, handler, false);
		public static void AddDropHandler(DependencyObject element, DragEventHandler handler, bool handledEventsToo) => Add(element, UIElement.DropEvent, DropEvent, handler, handledEventsToo);

		private static void Add(DependencyObject element, RoutedEvent wpfEvent, RoutedEvent ownEvent, DragEventHandler handler, bool handledEventsToo)
		{
			if (element is not UIElement ui || handler == null)
				return;
			ui.AllowDrop = true;
			System.Windows.DragEventHandler wrapper = (sender, e) =>
			{
				var args = new DragEventArgs(ownEvent, e) { Handled = e.Handled };
				handler(sender, args);
				e.Effects = args.Effects;
				if (args.Handled)
					e.Handled = true;
			};
			ui.AddHandler(wpfEvent, wrapper, handledEventsToo);
			wrappers.GetOrCreateValue(ui).Add((wpfEvent, handler, wrapper));
		}

		public static void RemoveDragInitializeHandler(DependencyObject element, DragInitializeEventHandler handler) => (element as UIElement)?.RemoveHandler(DragInitializeEvent, handler);
		public static void RemoveDragEnterHandler(DependencyObject element, DragEventHandler handler) => Remove(element, UIElement.DragEnterEvent, handler);
		public static void RemoveDragLeaveHandler(DependencyObject element, DragEventHandler handler) => Remove(element, UIElement.DragLeaveEvent, handler);
		public static void RemoveDropHandler(DependencyObject element, DragEventHandler handler) => Remove(element, UIElement.DropEvent, handler);

		private static void Remove(DependencyObject element, RoutedEvent wpfEvent, DragEventHandler handler)
		{
			if (element is not UIElement ui || !wrappers.TryGetValue(ui, out var added))
				return;
			int index = added.FindIndex(w => w.Event == wpfEvent && Equals(w.Handler, handler));
			if (index < 0)
				return;
			ui.RemoveHandler(wpfEvent, added[index].Wrapper);
			added.RemoveAt(index);
		}


		private static void OnPressed(object sender, MouseButtonEventArgs e)
		{
			if (dragging)
				return;
			pressedOn = e.OriginalSource as UIElement ?? (e.OriginalSource as DependencyObject)?.FindUIElement() ?? (UIElement)sender;
			pressedAt = e.GetPosition(pressedOn);
		}

		private static DependencyObject FindUIElementParent(DependencyObject d)
		{
			while (d != null && d is not UIElement)
				d = d is ContentElement ce ? ContentOperations.GetParent(ce) ?? LogicalTreeHelper.GetParent(ce) : null;
			return d;
		}

		private static UIElement FindUIElement(this DependencyObject d) => FindUIElementParent(d) as UIElement;

		private static void OnMoved(object sender, MouseEventArgs e)
		{
			if (dragging || pressedOn == null)
				return;
			if (e.LeftButton != MouseButtonState.Pressed)
			{
				pressedOn = null;
				return;
			}
			var delta = e.GetPosition(pressedOn) - pressedAt;
			if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance)
				return;
			var source = pressedOn;
			pressedOn = null;
			var start = source.TranslatePoint(pressedAt, (UIElement)sender);
			var args = new DragInitializeEventArgs(DragInitializeEvent, source, start);
			source.RaiseEvent(args);
			if (args.Cancel || args.Data == null)
				return;
			var data = args.Data as IDataObject ?? new DataObject(args.Data);
			dragging = true;
			DragDropEffects result;
			ShowVisual(args.DragVisual, args.DragVisualOffset);
			GiveFeedbackEventHandler feedback = (s, f) => MoveVisual();
			source.GiveFeedback += feedback;
			try
			{
				result = System.Windows.DragDrop.DoDragDrop(source, data, args.AllowedEffects);
			}
			finally
			{
				source.GiveFeedback -= feedback;
				HideVisual();
				dragging = false;
			}
			source.RaiseEvent(new DragDropCompletedEventArgs(DragDropCompletedEvent, source, data, result));
		}

		private static Point visualOffset;

		private static void ShowVisual(object visual, Point offset)
		{
			if (visual == null)
				return;
			visualOffset = offset;
			visualPopup = new Popup
			{
				Child = visual as UIElement ?? new ContentControl { Content = visual },
				AllowsTransparency = true,
				IsHitTestVisible = false,
				Placement = PlacementMode.AbsolutePoint,
			};
			MoveVisual();
			visualPopup.IsOpen = true;
		}

		private static void MoveVisual()
		{
			if (visualPopup == null || !Telerik.Windows.Input.CursorPosition.TryGet(out var p))
				return;
			visualPopup.HorizontalOffset = p.X - visualOffset.X + 8;
			visualPopup.VerticalOffset = p.Y - visualOffset.Y + 8;
		}

		private static void HideVisual()
		{
			if (visualPopup == null)
				return;
			visualPopup.IsOpen = false;
			visualPopup.Child = null;
			visualPopup = null;
		}
	}
}

namespace Telerik.Windows.Input
{
	/// <summary>The mouse position on the screen, which WPF does not report during a drag.</summary>
	internal static class CursorPosition
	{
		[StructLayout(LayoutKind.Sequential)]
		private struct POINT { public int X; public int Y; }

		[DllImport("user32.dll")]
		private static extern bool GetCursorPos(out POINT point);

		public static bool TryGet(out Point point)
		{
			bool ok = GetCursorPos(out var p);
			point = new Point(p.X, p.Y);
			return ok;
		}
	}
}
