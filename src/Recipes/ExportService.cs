/*
 * Builds export destination names and runs a recipe export in one of two density modes. The
 * filter-based Export builds a RecipeFilter3 with CreateQuery, searches recipes through
 * Stores.MealGroupService, and passes them to the list overload. That overload picks HtmlExporter
 * for Comfortable or ZipExporter for Compact. The Progress and CancellationToken held here are
 * copied onto each exporter at creation, so they must be set before Export is called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Recipes
{
    public class ExportService
    {
        private ExportTaskBase.IExportProgress progress;
        private CancellationToken cancellationToken;
        public ExportTaskBase.IExportProgress Progress
        {
            get
            {
                return this.progress;
            }
            set
            {
                this.progress = value;
            }
        }
        public System.Threading.CancellationToken CancellationToken
        {
            get
            {
                return this.cancellationToken;
            }
            set
            {
                this.cancellationToken = value;
            }
        }
        /// <summary>
        /// Only Compact gets the ".zip" suffix, so the result is
        /// "&lt;desktop&gt;/Paprika-&lt;sortable time&gt;-&lt;title&gt;.zip". For Comfortable the
        /// same name comes back with no extension, and the list-based Export passes it to
        /// ExportHtml as the destination directory.
        /// </summary>
        public string BuildFilePath(object filterValue, DensityMode exportMode)
        {

            string formattedTime = DateTimeExtensions.FormatSortable(DateTime.Now);

            string newFileName = exportMode == DensityMode.Compact ? ".zip" : "";
            string title = RecipeCategory.GetTitle(filterValue);

            string destinationBaseFile = $"Paprika-{formattedTime}-{title}{newFileName}";

            return Path.Combine(AppPaths.DesktopDirectory, destinationBaseFile);
        }

        /// <summary>
        /// Returns a bare name, "Paprika-" plus the sortable current time, with no directory part.
        /// </summary>
        public string BuildTimestampFolder(DensityMode exportMode)
        {
            string formattedTime = DateTimeExtensions.FormatSortable(DateTime.Now);

            return $"Paprika-{formattedTime}";
        }

        /// <summary>
        /// The result comes straight from RecipeExport.GetFileName(false) over the given recipes.
        /// </summary>
        public string RenderIndex(List<Recipe4> recipes, DensityMode exportMode)
        {
            RecipeExport recipeCollection = new RecipeExport(recipes);
            return recipeCollection.GetFileName(false);
        }


        public int Export(object filterValue, DensityMode exportMode, string destinationFile, bool oldVersion, Paprika.Shared.Models.Cookbook cookbook = null)
        {
            RecipeFilter3 rq = ExportService.CreateQuery(filterValue, cookbook);

            var recipes = Stores.MealGroupService.SearchRecipes(rq);

            return this.Export(recipes, exportMode, destinationFile, oldVersion);
        }

        /// <summary>
        /// The query matches a single filter value and does not require all categories to match. A
        /// null cookbook switches it to searching all cookbooks.
        /// </summary>
        public static RecipeFilter3 CreateQuery(object filterValue, Paprika.Shared.Models.Cookbook cookbook)
        {

            RecipeFilter3 rq = new RecipeFilter3(cookbook, null);

            rq.SingleValue = filterValue;
            rq.MatchAllCategories = false;

            if (cookbook == null)
            {
                rq.AllCookbooks = true;
            }

            return rq;
        }

        public int Export(IEnumerable<Recipe4> recipes, DensityMode exportMode, string destinationFile, bool oldVersion)
        {
            // Count() enumerates the sequence here, and the chosen exporter enumerates it again.
            // Empty input throws instead of producing an empty export.
            if (recipes.Count() == 0)
            {
                throw new System.Exception(Strings.RetryMessageText);
            }

            if (exportMode == DensityMode.Comfortable)
            {
                var rec = new HtmlExporter() { CancellationToken = CancellationToken, Progress = Progress };
                return rec.ExportHtml(recipes, destinationFile, oldVersion);
            }
            else if (exportMode == DensityMode.Compact)
            {
                var rec = new ZipExporter() { CancellationToken = CancellationToken, Progress = Progress };
                return rec.ExportToFile(recipes, destinationFile);
            }

            // Any other mode writes nothing and reports 0 exported recipes.
            return 0;
        }
    }
}
