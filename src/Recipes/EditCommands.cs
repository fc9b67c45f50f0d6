/*
 * Creates ten routed commands once in the static constructor and attaches Control-key gestures to
 * three of them; the other seven get no gesture here.
 */
using System.Windows.Input;

namespace Recipes;

/// <summary>
/// A few extra commands for the UI.
/// </summary>
public static class EditCommands {
	public static RoutedCommand CopyCommand;
	public static RoutedCommand PasteCommand;
	public static RoutedCommand CutCommand;
	public static RoutedCommand UndoCommand;
	public static RoutedCommand RedoCommand;
	public static RoutedCommand SelectAllCommand;
	public static RoutedCommand FindCommand;
	public static RoutedCommand ReplaceCommand;
	public static RoutedCommand SaveCommand;
	public static RoutedCommand RefreshCommand;

	static EditCommands() {
		CopyCommand = new RoutedCommand();
		PasteCommand = new RoutedCommand();
		CutCommand = new RoutedCommand();
		UndoCommand = new RoutedCommand();
		RedoCommand = new RoutedCommand();
		SelectAllCommand = new RoutedCommand();
		FindCommand = new RoutedCommand();
		ReplaceCommand = new RoutedCommand();
		SaveCommand = new RoutedCommand();
		RefreshCommand = new RoutedCommand();
		CopyCommand.InputGestures.Add(new KeyGesture(Key.B, ModifierKeys.Control));
		PasteCommand.InputGestures.Add(new KeyGesture(Key.I, ModifierKeys.Control));
		FindCommand.InputGestures.Add(new KeyGesture(Key.K, ModifierKeys.Control));
	}
}
