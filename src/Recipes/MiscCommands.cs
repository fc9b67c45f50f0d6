using System.Windows.Input;

namespace Recipes;

/// <summary>
/// Miscellaneous commands.
/// </summary>
public static class MiscCommands {
	/// <summary>
	/// Has no gestures; used as a placeholder command.
	/// </summary>
	public static RoutedCommand Placeholder = new RoutedCommand();
}
