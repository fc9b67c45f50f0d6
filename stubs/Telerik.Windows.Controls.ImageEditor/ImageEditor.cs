// Stands in for Telerik UI for WPF (image editor): shows a bitmap, rotates, flips and crops it, keeping each result as the current image.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Telerik.Windows.Media.Imaging;
using Telerik.Windows.Media.Imaging.ImageEditorCommands;
using Telerik.Windows.Media.Imaging.Tools;

[assembly: XmlnsDefinition("http://schemas.telerik.com/2008/xaml/presentation", "Telerik.Windows.Controls")]
[assembly: XmlnsDefinition("http://schemas.telerik.com/2008/xaml/presentation", "Telerik.Windows.Media.Imaging")]
[assembly: XmlnsDefinition("http://schemas.telerik.com/2008/xaml/presentation", "Telerik.Windows.Media.Imaging.Tools")]

namespace Telerik.Windows.Media.Imaging
{
	/// <summary>An editable bitmap.</summary>
	public class RadBitmap
	{
		public RadBitmap(BitmapSource source) { Bitmap = source as WriteableBitmap ?? new WriteableBitmap(source); }
		public WriteableBitmap Bitmap { get; }
		public int Width => Bitmap?.PixelWidth ?? 0;
		public int Height => Bitmap?.PixelHeight ?? 0;
	}

	public static class ImageEditorRoutedCommands
	{
		public static readonly RoutedUICommand Rotate90Clockwise = new RoutedUICommand("Rotate right", nameof(Rotate90Clockwise), typeof(ImageEditorRoutedCommands));
		public static readonly RoutedUICommand Rotate90Counterclockwise = new RoutedUICommand("Rotate left", nameof(Rotate90Counterclockwise), typeof(ImageEditorRoutedCommands));
		public static readonly RoutedUICommand FlipHorizontal = new RoutedUICommand("Flip horizontal", nameof(FlipHorizontal), typeof(ImageEditorRoutedCommands));
		public static readonly RoutedUICommand FlipVertical = new RoutedUICommand("Flip vertical", nameof(FlipVertical), typeof(ImageEditorRoutedCommands));
	}

	/// <summary>The current image of the editor; a new result replaces it.</summary>
	public class ImageHistory
	{
		public RadBitmap CurrentImage { get; internal set; }
		public long MaximumMemoryBufferSize { get; set; }
	}

	/// <summary>A panel of tool settings; here only its visibility.</summary>
	public class ToolSettingsContainer
	{
		public bool IsVisible { get; private set; }
		public void Show() => IsVisible = true;
		public void Hide() => IsVisible = false;
	}

	/// <summary>A slider that sets the zoom of its ImageEditor.</summary>
	public class ZoomController : Control
	{
		private readonly Slider slider = new Slider { Minimum = 0.1, Maximum = 4, Value = 1, Width = 120 };
		private Telerik.Windows.Controls.RadImageEditor editor;

		public ZoomController()
		{
			Template = new ControlTemplate(typeof(ZoomController)) { VisualTree = new FrameworkElementFactory(typeof(ContentPresenter), "Host") };
			slider.ValueChanged += (s, e) => { if (editor != null) editor.ScaleFactor = slider.Value; };
		}

		public Telerik.Windows.Controls.RadImageEditor ImageEditor
		{
			get => editor;
			set { editor = value; if (editor != null) slider.Value = editor.ScaleFactor; }
		}

		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
			if (GetTemplateChild("Host") is ContentPresenter host) host.Content = slider;
		}
	}
}

namespace Telerik.Windows.Media.Imaging.ImageEditorCommands
{
	public class ImageCommandExecutedEventArgs : EventArgs
	{
		public ImageCommandExecutedEventArgs(string commandName) { CommandName = commandName; }
		public string CommandName { get; }
	}
}

namespace Telerik.Windows.Media.Imaging.Tools
{
	public interface ITool
	{
		void AttachUI(ToolInitInfo toolInitInfo);
		void DetachUI();
		RadBitmap Commit(RadBitmap image);
	}

	public class ToolInitInfo
	{
		public ToolInitInfo(Telerik.Windows.Controls.RadImageEditor imageEditor, Canvas adornerLayer) { ImageEditor = imageEditor; AdornerLayer = adornerLayer; }
		public Telerik.Windows.Controls.RadImageEditor ImageEditor { get; }
		public Canvas AdornerLayer { get; }
	}

	/// <summary>Draws a rectangle with the mouse over the image; StartDraw and EndDraw get its corners in image pixels.</summary>
	public abstract class SelectionTool : ITool
	{
		private ToolInitInfo info;
		private Rectangle frame;
		private Point? start;

		protected Rect? Selection { get; private set; }

		public virtual void AttachUI(ToolInitInfo toolInitInfo)
		{
			info = toolInitInfo;
			frame = new Rectangle { Stroke = Brushes.White, StrokeThickness = 1, StrokeDashArray = new DoubleCollection { 4, 2 }, Fill = new SolidColorBrush(Color.FromArgb(40, 255, 255, 255)), Visibility = Visibility.Collapsed };
			info.AdornerLayer.Children.Add(frame);
			info.AdornerLayer.Background = Brushes.Transparent;
			info.AdornerLayer.MouseLeftButtonDown += OnDown;
			info.AdornerLayer.MouseMove += OnMove;
			info.AdornerLayer.MouseLeftButtonUp += OnUp;
		}

		public virtual void DetachUI()
		{
			if (info == null)
				return;
			info.AdornerLayer.MouseLeftButtonDown -= OnDown;
			info.AdornerLayer.MouseMove -= OnMove;
			info.AdornerLayer.MouseLeftButtonUp -= OnUp;
			info.AdornerLayer.Children.Remove(frame);
			info.AdornerLayer.Background = null;
			info = null;
		}

		public virtual RadBitmap Commit(RadBitmap image) => image;

		protected virtual void StartDraw(Point point) { }
		protected virtual void EndDraw(Point point) { }

		private Point ToPixels(Point p) => info.ImageEditor.ToImagePoint(p);

		private void OnDown(object sender, MouseButtonEventArgs e)
		{
			start = e.GetPosition(info.AdornerLayer);
			info.AdornerLayer.CaptureMouse();
			StartDraw(ToPixels(start.Value));
			Show(start.Value, start.Value);
		}

		private void OnMove(object sender, MouseEventArgs e)
		{
			if (start is Point s && e.LeftButton == MouseButtonState.Pressed)
				Show(s, e.GetPosition(info.AdornerLayer));
		}

		private void OnUp(object sender, MouseButtonEventArgs e)
		{
			if (start is not Point s)
				return;
			var end = e.GetPosition(info.AdornerLayer);
			info.AdornerLayer.ReleaseMouseCapture();
			start = null;
			Show(s, end);
			Selection = new Rect(ToPixels(s), ToPixels(end));
			EndDraw(ToPixels(end));
		}

		private void Show(Point a, Point b)
		{
			var r = new Rect(a, b);
			Canvas.SetLeft(frame, r.X);
			Canvas.SetTop(frame, r.Y);
			frame.Width = r.Width;
			frame.Height = r.Height;
			frame.Visibility = Visibility.Visible;
		}
	}

	/// <summary>Crops the image to the drawn rectangle when committed.</summary>
	public class CropTool : SelectionTool
	{
		public override RadBitmap Commit(RadBitmap image)
		{
			if (image?.Bitmap == null || Selection is not Rect r)
				return image;
			var bounds = Rect.Intersect(r, new Rect(0, 0, image.Width, image.Height));
			if (bounds.IsEmpty || bounds.Width < 1 || bounds.Height < 1)
				return image;
			var crop = new CroppedBitmap(image.Bitmap, new Int32Rect((int)bounds.X, (int)bounds.Y, (int)bounds.Width, (int)bounds.Height));
			crop.Freeze();
			return new RadBitmap(crop);
		}
	}
}

namespace Telerik.Windows.Controls
{
	/// <summary>Shows Image scaled by ScaleFactor; the rotate and flip commands and tools replace it, then raise CommandExecuted.</summary>
	public class RadImageEditor : Control
	{
		public static readonly DependencyProperty ImageProperty = DependencyProperty.Register(nameof(Image), typeof(RadBitmap), typeof(RadImageEditor),
			new PropertyMetadata(null, (d, e) => ((RadImageEditor)d).OnImageChanged()));
		public static readonly DependencyProperty ScaleFactorProperty = DependencyProperty.Register(nameof(ScaleFactor), typeof(double), typeof(RadImageEditor),
			new PropertyMetadata(1d, (d, e) => ((RadImageEditor)d).Show()));

		private readonly Image view = new Image { Stretch = Stretch.Fill };
		private readonly Canvas adorner = new Canvas();
		private readonly Grid surface = new Grid { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
		private ITool tool;

		public RadImageEditor()
		{
			surface.Children.Add(view);
			surface.Children.Add(adorner);
			Template = new ControlTemplate(typeof(RadImageEditor)) { VisualTree = new FrameworkElementFactory(typeof(ScrollViewer), "Scroll") };
			CommandBindings.Add(new CommandBinding(ImageEditorRoutedCommands.Rotate90Clockwise, (s, e) => Transform(new RotateTransform(90), nameof(ImageEditorRoutedCommands.Rotate90Clockwise)), CanRun));
			CommandBindings.Add(new CommandBinding(ImageEditorRoutedCommands.Rotate90Counterclockwise, (s, e) => Transform(new RotateTransform(-90), nameof(ImageEditorRoutedCommands.Rotate90Counterclockwise)), CanRun));
			CommandBindings.Add(new CommandBinding(ImageEditorRoutedCommands.FlipHorizontal, (s, e) => Transform(new ScaleTransform(-1, 1), nameof(ImageEditorRoutedCommands.FlipHorizontal)), CanRun));
			CommandBindings.Add(new CommandBinding(ImageEditorRoutedCommands.FlipVertical, (s, e) => Transform(new ScaleTransform(1, -1), nameof(ImageEditorRoutedCommands.FlipVertical)), CanRun));
		}

		public RadBitmap Image { get => (RadBitmap)GetValue(ImageProperty); set => SetValue(ImageProperty, value); }
		public double ScaleFactor { get => (double)GetValue(ScaleFactorProperty); set => SetValue(ScaleFactorProperty, value); }
		public ImageHistory History { get; } = new ImageHistory();
		public ToolSettingsContainer ToolSettingsContainer { get; } = new ToolSettingsContainer();

		public event EventHandler<ImageCommandExecutedEventArgs> CommandExecuted;

		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
			if (GetTemplateChild("Scroll") is ScrollViewer scroll)
			{
				scroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
				scroll.Content = surface;
			}
		}

		public void ExecuteTool(ITool newTool)
		{
			CancelExecuteTool();
			tool = newTool;
			ToolSettingsContainer.Show();
			tool?.AttachUI(new ToolInitInfo(this, adorner));
		}

		public void CommitTool()
		{
			if (tool == null || Image == null)
				return;
			var result = tool.Commit(Image);
			if (result != Image)
				Replace(result, tool.GetType().Name);
		}

		public void CancelExecuteTool()
		{
			tool?.DetachUI();
			tool = null;
			ToolSettingsContainer.Hide();
		}

		/// <summary>A point on the editor surface in pixels of the image.</summary>
		public Point ToImagePoint(Point surfacePoint)
		{
			if (Image == null || view.ActualWidth <= 0 || view.ActualHeight <= 0)
				return surfacePoint;
			return new Point(surfacePoint.X * Image.Width / view.ActualWidth, surfacePoint.Y * Image.Height / view.ActualHeight);
		}

		private void CanRun(object sender, CanExecuteRoutedEventArgs e) => e.CanExecute = Image?.Bitmap != null;

		private void Transform(Transform transform, string name)
		{
			if (Image?.Bitmap == null)
				return;
			var result = new TransformedBitmap(Image.Bitmap, transform);
			result.Freeze();
			Replace(new RadBitmap(result), name);
		}

		private void Replace(RadBitmap result, string name)
		{
			SetCurrentValue(ImageProperty, result);
			CommandExecuted?.Invoke(this, new ImageCommandExecutedEventArgs(name));
		}

		private void OnImageChanged()
		{
			History.CurrentImage = Image;
			Show();
		}

		private void Show()
		{
			view.Source = Image?.Bitmap;
			if (Image != null)
			{
				surface.Width = Image.Bitmap.Width * ScaleFactor;
				surface.Height = Image.Bitmap.Height * ScaleFactor;
			}
		}
	}
}
