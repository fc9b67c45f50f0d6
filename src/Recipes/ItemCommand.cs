using System.Windows.Input;

namespace Recipes;

/// <summary>
/// A routed command that carries an item.
/// </summary>
public class ItemCommand : RoutedCommand {
	/// <summary>
	/// Carries an ImageQuality value along with the command.
	/// </summary>
	private ImageQuality _item;
	public ImageQuality Item {
		get => _item;
		set => _item = value;
	}

	public ItemCommand(ImageQuality item) {
		Item = item;
	}
}
