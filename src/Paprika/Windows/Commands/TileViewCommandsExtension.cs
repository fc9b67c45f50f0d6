/*
 * Exposes three routed commands for tile actions. Each is created once in the static constructor,
 * with its own name and this class as owner type, and is published through a property whose setter
 * is private.
 */
using System.Windows.Input;

namespace Paprika.Windows.Commands
{
	public static class TileViewCommandsExtension
	{
		private static RoutedCommand _delete;
		private static RoutedCommand _edit;
		private static RoutedCommand _download;


		static TileViewCommandsExtension()
		{
			// The name passed is the property's name, so each command's Name matches the property
			// that exposes it.
			Delete = new RoutedCommand(nameof(Delete), typeof(TileViewCommandsExtension));
			Edit = new RoutedCommand(nameof(Edit), typeof(TileViewCommandsExtension));
			Download = new RoutedCommand(nameof(Download), typeof(TileViewCommandsExtension));
		}

		public static RoutedCommand Delete
		{
			get { return _delete; }
			private set { _delete = value; }
		}

		public static RoutedCommand Edit
		{
			get { return _edit; }
			private set { _edit = value; }
		}

		public static RoutedCommand Download
		{
			get { return _download; }
			private set { _download = value; }
		}
	}
}
