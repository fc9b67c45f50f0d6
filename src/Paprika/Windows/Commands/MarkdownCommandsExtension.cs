using System.Windows.Input;

namespace Paprika.Windows.Commands
{
	public static class MarkdownCommandsExtension
	{
		public static RoutedCommand Bold = new RoutedCommand();
		public static RoutedCommand Italic = new RoutedCommand();
		public static RoutedCommand InsertLink = new RoutedCommand();
		public static RoutedCommand InsertPhotos = new RoutedCommand();
		public static RoutedCommand InsertRecipe = new RoutedCommand();
		public static RoutedCommand ShowHelp = new RoutedCommand();

		/// <summary>
		/// Runs once, before the first use of any member, so each gesture is added a single time.
		/// </summary>
		static MarkdownCommandsExtension()
		{
			Bold.InputGestures.Add(new KeyGesture(Key.B, ModifierKeys.Control));
			Italic.InputGestures.Add(new KeyGesture(Key.I, ModifierKeys.Control));
		}
	}
}
