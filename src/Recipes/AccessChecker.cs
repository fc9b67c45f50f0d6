/*
 * Shows a choice dialog for a notice and turns the user's choice into an access result. The dialog
 * gets an extra action button only when the notice has an action label.
 */
namespace Recipes;

using System.Threading.Tasks;

internal static class AccessChecker
{
	public static async Task<AccessResult> CheckAccessAsync(object owner, Notice request)
	{
		if (request.ActionLabel != null)
		{
			int? choice = await ChoiceDialog.ShowAsync(owner, request.Title, request.Body, request.ActionLabel, request.Heading, true);
			
			if (choice == 0)
			{
				return AccessResult.Allowed;
			}
			
			// Choice 1 maps to Blocked. Any other value, including null, maps to None.
			return choice == 1 ? AccessResult.Blocked : AccessResult.None;
		}
		
		int? result = await ChoiceDialog.ShowAsync(owner, request.Title, request.Body, null, request.Heading, false);
		
		// With no action label, Allowed can't be returned. Only choice 1 (Blocked) differs from
		// None.
		return result == 1 ? AccessResult.Blocked : AccessResult.None;
	}
	
	public enum AccessResult
	{
		None = 0,
		Allowed = 1,
		Blocked = 2,
	}
}
