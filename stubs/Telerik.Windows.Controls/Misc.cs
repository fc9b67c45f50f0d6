// Stands in for Telerik UI for WPF: palettes, theme resource keys, localization, glyphs, tree helpers and auto-complete filtering.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace Telerik.Windows.Controls
{
	/// <summary>Strings the controls show; Manager may replace any of them through GetStringOverride.</summary>
	public class LocalizationManager
	{
		public static LocalizationManager Manager { get; set; } = new LocalizationManager();

		public static string GetString(string key) => Manager?.GetStringOverride(key) ?? key;

		public virtual string GetStringOverride(string key) => null;
	}

	/// <summary>Keys of the theme brushes that Windows11Palette.LoadPreset puts into the application resources.</summary>
	public static class Windows11ResourceKey
	{
		public static readonly ComponentResourceKey PrimaryForegroundBrush = new ComponentResourceKey(typeof(Windows11ResourceKey), nameof(PrimaryForegroundBrush));
		public static readonly ComponentResourceKey SecondaryForegroundBrush = new ComponentResourceKey(typeof(Windows11ResourceKey), nameof(SecondaryForegroundBrush));
		public static readonly ComponentResourceKey TertiaryBackgroundBrush = new ComponentResourceKey(typeof(Windows11ResourceKey), nameof(TertiaryBackgroundBrush));
	}

	/// <summary>The Windows 11 theme colours, light or dark.</summary>
	public class Windows11Palette
	{
		public enum ColorVariation { Light, Dark, System }

		public static Windows11Palette Palette { get; } = new Windows11Palette();

		public Color AccentColor { get; set; } = Color.FromRgb(0x00, 0x5F, 0xB8);
		public Color PrimaryForegroundColor { get; set; }
		public Color SecondaryForegroundColor { get; set; }
		public Color TertiaryBackgroundColor { get; set; }

		/// <summary>Sets the colours of the variation (System follows the Windows app theme) and publishes the brushes under Windows11ResourceKey.</summary>
		public static void LoadPreset(ColorVariation variation)
		{
			bool dark = variation == ColorVariation.Dark || variation == ColorVariation.System && SystemUsesDarkTheme();
			Palette.AccentColor = dark ? Color.FromRgb(0x60, 0xCD, 0xFF) : Color.FromRgb(0x00, 0x5F, 0xB8);
			Palette.PrimaryForegroundColor = dark ? Colors.White : Color.FromArgb(0xE4, 0, 0, 0);
			Palette.SecondaryForegroundColor = dark ? Color.FromArgb(0xC5, 0xFF, 0xFF, 0xFF) : Color.FromArgb(0x9E, 0, 0, 0);
			Palette.TertiaryBackgroundColor = dark ? Color.FromRgb(0x28, 0x28, 0x28) : Color.FromRgb(0xF9, 0xF9, 0xF9);
			var resources = Application.Current?.Resources;
			if (resources == null)
				return;
			resources[Windows11ResourceKey.PrimaryForegroundBrush] = Frozen(Palette.PrimaryForegroundColor);
			resources[Windows11ResourceKey.SecondaryForegroundBrush] = Frozen(Palette.SecondaryForegroundColor);
			resources[Windows11ResourceKey.TertiaryBackgroundBrush] = Frozen(Palette.TertiaryBackgroundColor);
		}

		private static SolidColorBrush Frozen(Color color)
		{
			var brush = new SolidColorBrush(color);
			brush.Freeze();
			return brush;
		}

		private static bool SystemUsesDarkTheme()
		{
			try
			{
				using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
				return key?.GetValue("AppsUseLightTheme") is int light && light == 0;
			}
			catch (Exception)
			{
				return false;
			}
		}
	}

	/// <summary>The Fluent theme settings.</summary>
	public class FluentPalette
	{
		public static FluentPalette Palette { get; } = new FluentPalette();
		public double FontSize { get; set; } = 12;
		public Color AccentColor { get; set; }
		public Color AccentMouseOverColor { get; set; }
		public Color AccentPressedColor { get; set; }
		public Color MarkerColor { get; set; }
		public Color MouseOverColor { get; set; }
		public double InputOpacity { get; set; } = 1;
	}

	/// <summary>Draws a glyph of a font as an image.</summary>
	public static class RadGlyph
	{
		public static ImageSource GetImageSource(string glyph, double size, Brush foreground, string fontFamily)
		{
			var text = new FormattedText(glyph ?? "", CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
				new Typeface(new FontFamily(fontFamily), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal), size, foreground ?? Brushes.Black, 1.0);
			var drawing = new GeometryDrawing(foreground ?? Brushes.Black, null, text.BuildGeometry(new Point()));
			var image = new DrawingImage(drawing);
			image.Freeze();
			return image;
		}
	}

	public static class ParentOfTypeExtensions
	{
		/// <summary>The nearest ancestor of type T in the visual tree (then the logical tree), or null.</summary>
		public static T GetVisualParent<T>(this DependencyObject element) where T : class
		{
			for (var d = Parent(element); d != null; d = Parent(d))
				if (d is T found)
					return found;
			return null;
		}

		public static T ParentOfType<T>(this DependencyObject element) where T : DependencyObject => GetVisualParent<T>(element);

		private static DependencyObject Parent(DependencyObject d) =>
			d is Visual || d is System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(d) ?? LogicalTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
	}

	public static class ChildrenOfTypeExtensions
	{
		/// <summary>All descendants of type T in the visual tree, depth first.</summary>
		public static IEnumerable<T> ChildrenOfType<T>(this DependencyObject element)
		{
			if (element is FrameworkElement fe)
				fe.ApplyTemplate();
			int count = element is Visual || element is System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetChildrenCount(element) : 0;
			for (int i = 0; i < count; i++)
			{
				var child = VisualTreeHelper.GetChild(element, i);
				if (child is T match)
					yield return match;
				foreach (var inner in ChildrenOfType<T>(child))
					yield return inner;
			}
		}

		public static T FindChildByType<T>(this DependencyObject element) where T : DependencyObject => ChildrenOfType<T>(element).FirstOrDefault();
	}

	public enum TextSearchMode { Contains, StartsWith, ContainsCaseSensitive, StartsWithCaseSensitive }

	/// <summary>Picks the items an auto-complete box suggests for the typed text.</summary>
	public class FilteringBehavior
	{
		public virtual IEnumerable<object> FindMatchingItems(string searchText, IList items, IEnumerable<object> escapedItems, string textSearchPath, TextSearchMode textSearchMode)
		{
			if (string.IsNullOrEmpty(searchText) || items == null)
				return Enumerable.Empty<object>();
			var comparison = textSearchMode == TextSearchMode.ContainsCaseSensitive || textSearchMode == TextSearchMode.StartsWithCaseSensitive ? StringComparison.CurrentCulture : StringComparison.CurrentCultureIgnoreCase;
			bool startsWith = textSearchMode == TextSearchMode.StartsWith || textSearchMode == TextSearchMode.StartsWithCaseSensitive;
			var escaped = new HashSet<object>(escapedItems ?? Enumerable.Empty<object>());
			return items.Cast<object>().Where(item =>
			{
				if (escaped.Contains(item))
					return false;
				var text = TextOf(item, textSearchPath);
				return text != null && (startsWith ? text.StartsWith(searchText, comparison) : text.IndexOf(searchText, comparison) >= 0);
			}).ToList();
		}

		internal static string TextOf(object item, string path)
		{
			if (item == null)
				return null;
			if (string.IsNullOrEmpty(path))
				return item.ToString();
			return TypeDescriptor.GetProperties(item)[path]?.GetValue(item)?.ToString();
		}
	}
}

namespace Telerik.Windows.Controls.Theming.Helpers
{
	public static class ThemeHelper
	{
		/// <summary>The brush of an element's keyboard focus frame.</summary>
		public static readonly DependencyProperty FocusBrushProperty = DependencyProperty.RegisterAttached("FocusBrush", typeof(Brush), typeof(ThemeHelper));
		public static Brush GetFocusBrush(DependencyObject element) => (Brush)element.GetValue(FocusBrushProperty);
		public static void SetFocusBrush(DependencyObject element, Brush value) => element.SetValue(FocusBrushProperty, value);
	}
}
