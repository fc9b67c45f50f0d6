using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Markup;

namespace Recipes;

/// <summary>
/// Base class for value converters that can be used directly as markup extensions.
/// </summary>
/// <typeparam name="T">The converter type</typeparam>
public abstract class MarkupConverter<T> : MarkupExtension, IValueConverter where T : class, new() {
	/// <summary>
	/// One shared instance per closed generic type, so every XAML use of a given converter gets the
	/// same object.
	/// </summary>
	private static T? instance;

	/// <summary>
	/// Returns the shared converter instance.
	/// </summary>
	/// <param name="serviceProvider">The service provider provided</param>
	/// <returns>The converter</returns>
	public override object ProvideValue(IServiceProvider serviceProvider) {
		// Lazy creation without a lock; on the UI thread this happens once per converter type.
		if (instance == null) {
			instance = new T();
		}
		return instance;
	}

	/// <summary>
	/// Converts a value.
	/// </summary>
	public virtual object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();

	/// <summary>
	/// Converts a value back.
	/// </summary>
	public virtual object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}
