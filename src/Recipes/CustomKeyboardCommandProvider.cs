/*
 * Wraps the grid's default key handling so that Enter only commits the current edit, while every
 * other key keeps the commands the base provider returns.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;

namespace Recipes;

/// <summary>
/// Provide a Grid Key Provider that supports the new keyboard shortcuts.
/// </summary>
internal class CustomKeyboardCommandProvider : DefaultKeyboardCommandProvider {
	private GridViewDataControl _gridView;

	public CustomKeyboardCommandProvider(GridViewDataControl gridView) : base(gridView) {
		_gridView = gridView;
	}

	public override IEnumerable<ICommand> ProvideCommandsForKey(Key key) {
		var commands = base.ProvideCommandsForKey(key).ToList();

		if (key == Key.Enter) {
			// Clearing first drops whatever default commands Enter had, so commit is its sole
			// action.
			commands.Clear();
			commands.Add(RadGridViewCommands.CommitEdit);
		}
		return commands;
	}
}
