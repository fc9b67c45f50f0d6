/*
 * Chooses a placeholder icon for a photo view model. A downloaded photo gets none, a downloading
 * one gets a download icon, and any other state gets a generic photo icon, built by IconConverter.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using Paprika.Shared.Models;
using PhotoViewModel = Recipes.PhotoViewModel;

namespace Paprika.Windows.Converters
{
	public class PhotoToPlaceholderConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value is PhotoViewModel viewModel)
			{
				// Only create an icon if not in a ready state
				if (viewModel.IsDownloaded)
				{
					return null;
				}
				else
				{
					string filename = "ic_fab_photo_c24x24";
					if (viewModel.IsDownloading)
					{
						filename = "ic_file_download_c24x24";
					}

					IconConverter converter = new IconConverter();
					// The parameter passes straight through, so a brush given to this converter
					// also recolours the icon.
					return converter.Convert(filename, targetType, parameter, culture);
				}
			}
			// Values that are not PhotoViewModel get no placeholder.
			return null;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return Binding.DoNothing;
		}
	}
}
