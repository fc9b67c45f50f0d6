/*
 * Binding converter that looks up the localized text for a string key, then appends a suffix
 * chosen by the parameter token.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using s = Paprika.Localization.Strings;

namespace Paprika.Windows.Converters
{
	public class Localizer : IValueConverter
	{

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			string translation = s.Localize(value as string);
			if (parameter is string tokens)
			{
				// With parameter "[a]", "..." is appended, and with "[insert]", " ▾" is appended;
				// any other token leaves the translation unchanged.
				switch (tokens)
				{
					case "[a]":
						translation += "...";
						break;
					case "[insert]":
						translation += " ▾";
						break;
				}
			}
			return translation;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	}
}
