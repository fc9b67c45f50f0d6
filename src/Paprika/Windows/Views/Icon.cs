using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Recipes;
using Brushes = System.Windows.Media.Brushes;

namespace Paprika.Windows.Views;

/// <summary>
/// A <c>WPF control</c> that can render a vector icon.
/// </summary>
public class Icon : FrameworkElement
{
	/// <summary>
	/// The default width and height of the icon (pixels).
	/// </summary>
	private const double DefaultSize = 20d;

	/// <summary>
	/// The DependencyProperty for the Source of the Icon.
	/// </summary>
	public static readonly DependencyProperty SourceProperty = DependencyProperty.Register(
		ResourceStrings.Lookup(118560),
		typeof(string),
		typeof(Icon),
		new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

	/// <summary>
	/// Gets or sets the Source.
	/// </summary>
	public string Source
	{
		get { return (string)GetValue(SourceProperty); }
		set { SetValue(SourceProperty, value); }
	}

	/// <summary>
	/// The DependencyProperty for the Foreground of the Icon.
	/// </summary>
	public static readonly DependencyProperty ForegroundProperty = TextElement.ForegroundProperty.AddOwner(
		typeof(Icon),
		new FrameworkPropertyMetadata(SystemColors.ControlTextBrush,
			FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.Inherits));

	/// <summary>
	/// Gets or sets the Foreground.
	/// </summary>
	public Brush Foreground
	{
		get { return (Brush)GetValue(ForegroundProperty); }
		set { SetValue(ForegroundProperty, value); }
	}

	/// <inheritdoc />
	protected override System.Windows.Size MeasureOverride(System.Windows.Size availableSize)
	{
		// An unset Width or Height falls back to 20, and availableSize is ignored, so the icon
		// never shrinks to fit its container.
		return new System.Windows.Size(Width is double.NaN ? DefaultSize : Width, Height is double.NaN ? DefaultSize : Height);
	}

	/// <inheritdoc />
	protected override void OnRender(DrawingContext drawingContext)
	{
		if (string.IsNullOrEmpty(Source))
		{
			return;
		}

		// The image only supplies alpha as an opacity mask; its colors are replaced by Foreground,
		// so one image can be tinted.
		var imageBrush = new ImageBrush(new ImageResourceConverter().Convert(Source, typeof(ImageSource), null, System.Globalization.CultureInfo.InvariantCulture) as ImageSource);
		// Freezing lets the brush be shared by the render thread without change tracking; a new
		// brush is built on every render.
		imageBrush.Freeze();

		drawingContext.PushOpacityMask(imageBrush);
		drawingContext.DrawRectangle(Foreground, null, new Rect(RenderSize));
		drawingContext.Pop();
	}
}
