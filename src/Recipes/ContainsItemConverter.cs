using System;
using System.Collections;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Markup;

namespace Recipes;

/// <summary>
/// Determines if an item is the first in a collection.
/// </summary>
public class ContainsItemConverter : MarkupExtension, IMultiValueConverter {
	/// <summary>
	/// A single instance shared by all XAML uses.
	/// </summary>
	private static ContainsItemConverter? _instance;

	public override object ProvideValue(IServiceProvider serviceProvider) => _instance ?? (_instance = new ContainsItemConverter());

	/// <summary>
	/// Returns true if the item is the first in the list.
	/// </summary>
	/// <param name="values">The items: the first item to test and then a list</param>
	/// <param name="targetType">ignored</param>
	/// <param name="parameter">ignored</param>
	/// <param name="culture">ignored</param>
	/// <returns>Whether the item is the first in the list.</returns>
	public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture) {
		// Compares references, not equality, so only the exact object at index 0 matches; an empty
		// list or a list that is not an IList gives false.
		if (values.Length > 1 && values[1] is IList list && list.Count > 0) {
			return list[0] == values[0];
		}
		return false;
	}

	/// <summary>
	/// Needed by IMultiValueConverter
	/// </summary>
	/// <param name="value"></param>
	/// <param name="targetType"></param>
	/// <param name="parameter"></param>
	/// <param name="culture"></param>
	/// <returns></returns>
	public object[] ConvertBack(object value, Type[] types, object parameter, CultureInfo culture) => throw new NotSupportedException();
}
