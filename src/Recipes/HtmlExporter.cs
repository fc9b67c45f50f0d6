/*
 * Writes an HTML export folder: one page per recipe under "Recipes", recipe images under
 * "Recipes/Images/<Uid>", and a grouped index page at the destination root. A first pass builds a
 * metadata dictionary per recipe holding its Uid, unique file title and display name. A second
 * pass renders each page, with the full metadata list in its settings, and copies images along the
 * way. Progress runs through ExportTaskBase: Total is the recipe count, Processed rises once per
 * written page, and the method returns Processed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Recipes
{
    internal class HtmlExporter : ExportTaskBase
    {
        /// <summary>
        /// Errors are logged and swallowed, so one bad image does not stop the export. File.Copy
        /// without overwrite also throws when the target file already exists, and that case is
        /// logged too.
        /// </summary>
        private void CopyImage(string sourcePath, string destinationDirectory)
        {
            try
            {
                Directory.CreateDirectory(destinationDirectory);

                string destinationPath = Path.Combine(destinationDirectory, Path.GetFileName(sourcePath));
                File.Copy(sourcePath, destinationPath);
            }
            catch (Exception ex)
            {
                TraceLog.LogError($"Error copying image {ex}");
            }
        }

        public int ExportHtml(IEnumerable<Recipe4> recipes, string destinationDirectory, bool oldVersion)
        {
            // Setting Total reports (0, count) before any work. The recipes sequence is enumerated
            // here and again in each of the two loops.
            base.Total = recipes.Count();
            FileNameDeduplicator fileTitleManager = new FileNameDeduplicator();

            bool hasImages = false;
            var metadataRecipes = new List<Dictionary<string, string>>();

            foreach (Recipe4 recipe in recipes)
            {
                // With oldVersion the raw FileTitle is used. Otherwise SanitizeFileName drops
                // non-printable, non-ASCII and reserved characters before the deduplicator adds "
                // (n)" to repeated titles.
                string fileTitle = oldVersion ? recipe.FileTitle : recipe.FileTitle.SanitizeFileName();
                string finalFileTitle = fileTitleManager.UniqueFileName(fileTitle + ".html");

                var dictionary = new Dictionary<string, string>
                {
                    [ResourceStrings.Lookup(24016)] = recipe.Uid,
                    [ResourceStrings.Lookup(24057)] = finalFileTitle,
                    [ResourceStrings.Lookup(24046)] = recipe.DisplayName,
                };

                metadataRecipes.Add(dictionary);
            }

            // Directory.CreateDirectory returns the existing directory rather than failing when it
            // is already there.
            var dirRecipes = Directory.CreateDirectory(Path.Combine(destinationDirectory, "Recipes"));
            var dirImages = Directory.CreateDirectory(Path.Combine(dirRecipes.FullName, "Images"));

            foreach (Recipe4 rec in recipes)
            {
                // Cancellation is checked once per recipe, and only in this second pass.
                base.ThrowIfCancelled();

                // Finds the metadata entry whose value under this lookup key equals the recipe's
                // Uid. A recipe with no match is skipped and not counted in Processed.
                var metaDataValues = metadataRecipes.FirstOrDefault(a => a[ResourceStrings.Lookup(19089)] == rec.Uid);

                if (metaDataValues != null)
                {
                    var imageDir = Path.Combine(dirImages.FullName, rec.Uid);

                    // The main source image is copied without setting hasImages; only photos from
                    // PhotoMapper set it.
                    string imgPath = ImageService.Instance.FindSourceFilePath(rec, false);
                    if (imgPath != null)
                    {
                        CopyImage(imgPath, imageDir);
                    }

                    foreach (var img in Stores.PhotoMapper.GetItemsByName(rec.Uid))
                    {
                        string imgPath2 = ImageService.Instance.FindLocalFilePath(img);
                        if (imgPath2 != null)
                        {
                            hasImages = true;
                            CopyImage(imgPath2, imageDir);
                        }
                    }



                    var settings = new AppSettings
                    {
                        Alignment = ShareMethod.Airdrop,
                        Font = MealSlot.Dinner,
                        Sections = metadataRecipes
                    };
                    var value = RecipeExporter.RenderRecipeList(new[] { rec.Id }, settings);
                    // The page is written under the deduplicated title stored in the first pass,
                    // so two recipes with the same title do not overwrite each other.
                    var fileTitle = metaDataValues[ResourceStrings.Lookup(24057)];
                    File.WriteAllText(Path.Combine(dirRecipes.FullName, fileTitle), value, Encoding.UTF8);
                    base.Processed += 1;
                }
            }

            string str = RecipeExporter.RenderGroupedList(metadataRecipes);
            // The index page is rendered from the whole metadata list and written at the
            // destination root, not inside "Recipes".
            File.WriteAllText(Path.Combine(destinationDirectory, ResourceStrings.Lookup(23957)), str, Encoding.UTF8);

            // The readme goes into "Recipes/Images" only when at least one PhotoMapper photo was
            // found locally.
            if (hasImages)
            {
                string imageDir = Path.Combine(dirRecipes.FullName, "Images");
                string demoArchive = Path.Combine(imageDir, "Readme.txt");
                AppPaths.ExtractResourceArchive("a.readme.txt", demoArchive);
            }

            return this.Processed;
        }

    }
}
