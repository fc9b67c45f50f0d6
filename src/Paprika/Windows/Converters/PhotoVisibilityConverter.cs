/*
 * Decides whether a recipe's photo area shows. It is visible when ImageService loads a bitmap for
 * the recipe; otherwise the ShowImagePlaceholder2 setting decides.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using Paprika.Shared.Models;
using Paprika.Windows.Settings;

namespace Paprika.Windows.Converters
{
	class PhotoVisibilityConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value is global::Recipes.Recipe4 r)
			{
				if (global::Recipes.ImageService.Instance.LoadSourceBitmap(r, false) != null)
					return Visibility.Visible;
				else
					return global::Recipes.AppSettings2.ShowImagePlaceholder2 ? Visibility.Visible : Visibility.Collapsed;
			}
			// Values that are not Recipe4 return null rather than a Visibility.
			return null;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	}
}
