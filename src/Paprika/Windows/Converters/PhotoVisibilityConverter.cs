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
			if (value is Recipe r)
			{
				// A recipe with a photo is always shown; without one, visibility follows the image
				// placeholder setting.
				if (r?.RecipeImage() != null)
					return Visibility.Visible;
				else
					return BindableSettings.ShowImagePlaceholder ? Visibility.Visible : Visibility.Collapsed;
			}
			// Non-recipe values return null rather than a Visibility.
			return null;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	}
}
