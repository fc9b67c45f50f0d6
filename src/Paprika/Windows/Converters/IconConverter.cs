/*
 * Turns an icon name into an image by loading a XAML drawing from application resources. A brush
 * parameter recolours the first geometry of the first nested drawing group.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Resources;

namespace Paprika.Windows.Converters
{
	public class IconConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (!(value is string filename))
				return null;

			// Example: the value "ic_fab_photo_c24x24" loads Images/ic_fab_photo_c24x24.xaml. A
			// non-string value gives null, and content that doesn't load as a DrawingGroup falls
			// through to the exception at the end.
			if (Application.GetResourceStream(new Uri("Images/" + filename + ".xaml", UriKind.Relative)) is StreamResourceInfo info)
			{
				using (var s = info.Stream)
				{
					if (XamlReader.Load(s) is DrawingGroup icon)
					{
						if (parameter is Brush color)
						{
							((icon.Children[0] as DrawingGroup).Children[0] as GeometryDrawing).Brush = color;
						}
						return new DrawingImage(icon);
					}	
				}
			}
			throw new Exception("Image not found.");
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	}
}
