using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using Telerik.Windows.Data;

namespace Recipes;

/// <summary>
/// Counts the items of a group that are not checked off.
/// </summary>
public class ItemCountConverter : MarkupExtension, IMultiValueConverter {
	/// <summary>
	/// A single instance shared by all XAML uses.
	/// </summary>
	private static ItemCountConverter? _instance;

	public override object ProvideValue(IServiceProvider serviceProvider) => _instance ?? (_instance = new ItemCountConverter());

	/// <summary>
	/// Returns the number of unchecked items in the group as text.
	/// </summary>
	/// <param name="values">The group first</param>
	/// <param name="targetType">ignored</param>
	/// <param name="parameter">ignored</param>
	/// <param name="culture">ignored</param>
	/// <returns>The count, or an unset value if there is no group.</returns>
	public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture) {
		// Without an IGroup first, returns UnsetValue so the binding uses its fallback.
		if (values.Length == 0 || values[0] is not IGroup group) {
			return DependencyProperty.UnsetValue;
		}
		return group.Items.Cast<object>().Count(IsNotExcluded).ToString(CultureInfo.CurrentCulture);
	}

	/// <summary>
	/// Counts every item except checked ingredient rows, so non-row items are always counted.
	/// </summary>
	private static bool IsNotExcluded(object item) => item is not IngredientRow row || !row.IsChecked;

	/// <summary>
	/// Needed by IMultiValueConverter
	/// </summary>
	public object[] ConvertBack(object value, Type[] types, object parameter, CultureInfo culture) => throw new NotSupportedException();
}
