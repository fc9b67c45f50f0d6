namespace Recipes;

using System;
using System.Windows.Markup;
using Paprika.Windows.Views;

/// <summary>
/// A <see cref="MarkupExtension"/> that creates an <see cref="Icon"/> with the given source.
/// </summary>
[MarkupExtensionReturnType(typeof(Icon))]
public class IconExtension : MarkupExtension
{
	/// <summary>
	/// The icon source assigned to each created <see cref="Icon"/>.
	/// </summary>
	private readonly string source;

	/// <summary>
	/// Constructs the extension from an icon source.
	/// </summary>
	public IconExtension(string source)
	{
		this.source = source;
	}

	/// <inheritdoc />
	public override object ProvideValue(IServiceProvider serviceProvider)
	{
		// A new Icon is created each time the extension is evaluated, since one element cannot
		// have two visual parents.
		return new Icon { Source = this.source };
	}
}
