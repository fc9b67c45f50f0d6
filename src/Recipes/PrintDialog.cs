using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Telerik.Windows.Controls;

namespace Recipes
{
	public partial class PrintDialog : DialogWindow
	{
		/// <summary>
		/// Renders the recipes to html in the background.
		/// </summary>
		private Task<string> GenerateHtml()
		{
			long[] ids = Documents.Select(item => item.Id).ToArray();
			AppSettings options = settings;
			// The settings are captured before Task.Run so the background render does not touch
			// the window. Measure 0 gives the list render and anything else the printable render.
			return Task.Run(() => options.Measure == 0
								? RecipeExporter.RenderRecipeList(ids, options)
								: RecipeExporter.RenderPrintableRecipes(ids, options));
		}

		/// <summary>
		/// Close the dialog without printing. Invoked by clicking on the Cancel button.
		/// </summary>
		private void Btn_Cancel(object? sender, RoutedEventArgs e)
		{
			DialogResult = false;
			Close();
		}
	}
}
