/*
 * Creates three shared routed commands once, in the static constructor, and exposes them through
 * read-only properties; each command carries a name and this class as its owner type.
 */
using System.Windows.Input;

namespace Recipes;

public static class AppCommands {
	private static RoutedCommand primaryCommand;
	private static RoutedCommand secondaryCommand;
	private static RoutedCommand tertiaryCommand;

	/// <summary>
	/// The setters are private, so these assignments are the only place the commands get their
	/// values.
	/// </summary>
	static AppCommands() {
		PrimaryCommand = new RoutedCommand("Merge", typeof(AppCommands));
		SecondaryCommand = new RoutedCommand("Swap", typeof(AppCommands));
		TertiaryCommand = new RoutedCommand("Undo", typeof(AppCommands));
	}

	public static RoutedCommand PrimaryCommand {
		get => primaryCommand;
		private set => primaryCommand = value;
	}

	public static RoutedCommand SecondaryCommand {
		get => secondaryCommand;
		private set => secondaryCommand = value;
	}

	public static RoutedCommand TertiaryCommand {
		get => tertiaryCommand;
		private set => tertiaryCommand = value;
	}
}
