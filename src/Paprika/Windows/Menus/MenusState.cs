namespace Paprika.Windows.Menus
{
	/// <summary>
	/// The menus list: the program's Settings2. XAML type arguments name it, so it lives in this
	/// namespace.
	/// </summary>
	public class MenusState : global::Recipes.Settings2
	{
	}
}
