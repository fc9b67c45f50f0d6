/*
 * Supplies a recipe's photo as an image source, using the bitmap that ImageService loads. When no
 * bitmap loads, it gives a placeholder icon drawn through IconConverter in the app's medium
 * foreground brush.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Paprika.Shared.Models;

namespace Paprika.Windows.Converters
{
	class PhotoToImageSourceConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// The direct cast throws for any non-null value that is not a Recipe4.
			global::Recipes.Recipe4 r = (global::Recipes.Recipe4)value;
			if (global::Recipes.ImageService.Instance.LoadSourceBitmap(r, false) is BitmapSource image)
				return image;
			else
			{
				// Return the placeholder image
				string filename = "ic_fab_photo_c24x24";
				// FindResource throws if this brush resource is absent. The brush is passed as the
				// converter parameter, so IconConverter recolours the placeholder with it.
				var strokeColor = (SolidColorBrush)Application.Current.FindResource("MediumForegroundBrush");
				IconConverter converter = new IconConverter();
				return converter.Convert(filename, targetType, strokeColor, culture);
			}
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return Binding.DoNothing;
		}
	}
}
