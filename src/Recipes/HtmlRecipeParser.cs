/*
 * Imports recipes from a zip archive whose entries are HTML pages. Parse opens the archive and
 * keeps it in a field. For each entry whose extension matches a looked-up value, it parses the
 * page with AngleSharp and selects the recipe elements. ImportRecipeElement reads each element's
 * fields by CSS selector, fills a Recipe4, attaches at most one image through AddImageFromArchive
 * and passes the recipe to the base NormalizeRecipe to be saved. AddImageFromArchive reads from
 * the archive field, so it works only while Parse's using block still holds the archive open.
 */
namespace Recipes {
    internal class HtmlRecipeParser : RecipeImporter {
        /// <summary>
        /// Set by Parse and read by AddImageFromArchive. The archive is disposed when Parse's using
        /// block ends, so the field can be used only during Parse.
        /// </summary>
        private System.IO.Compression.ZipArchive archive;
        
        public override int Parse(System.IO.Stream stream) {
            using (System.IO.Compression.ZipArchive archive = this.archive = new System.IO.Compression.ZipArchive(stream, System.IO.Compression.ZipArchiveMode.Read)) {
                foreach (System.IO.Compression.ZipArchiveEntry entry in this.archive.Entries) {
                    // The extension is lower-cased and its leading dot removed before the
                    // comparison, so an entry named "A.XYZ" is compared as "xyz".
                    if (System.IO.Path.GetExtension(entry.Name).ToLower().TrimStart('.') != ResourceStrings.Lookup(16213)) {
                        continue;
                    }
                    using (System.IO.Stream entryStream = entry.Open()) {
                        AngleSharp.Dom.IHtmlCollection<AngleSharp.Dom.IElement> recipeElements = ((AngleSharp.Dom.IParentNode)AngleSharp.BrowsingContext.New(AngleSharp.Configuration.Default).GetService<AngleSharp.Html.Parser.IHtmlParser>().ParseDocument(entryStream)).QuerySelectorAll(ResourceStrings.Lookup(16244));
                        // The TotalCount setter notifies the progress reporter. It is given the
                        // element count of the entry being parsed.
                        this.TotalCount = new int?(recipeElements.Length);
                        foreach (AngleSharp.Dom.IElement recipeElement in recipeElements) {
                            this.ImportRecipeElement(recipeElement);
                        }
                    }
                }
            }
            // ImportRecipeElement increments ImportedCount once per element, so this is the number
            // of elements imported across all matching entries.
            return this.ImportedCount;
        }
        
        protected void ImportRecipeElement(AngleSharp.Dom.IElement element) {
            // Cancellation and the quota check run before any field is read. CheckLimit throws
            // ImportCanceledException, carrying the counts so far, when the limit check refuses
            // one more recipe.
            this.ThrowIfCancelled();
            this.CheckLimit(1);
            // QuerySelector returns null when nothing matches, so name and servings can stay null
            // here. NormalizeRecipe later turns null into an empty string.
            string name = ((AngleSharp.Dom.INode)((AngleSharp.Dom.IParentNode)element).QuerySelector(ResourceStrings.Lookup(16339)))?.TextContent;
            string servings = ((AngleSharp.Dom.INode)((AngleSharp.Dom.IParentNode)element).QuerySelector(ResourceStrings.Lookup(13455)))?.TextContent;
            string ingredients = "";
            foreach (AngleSharp.Dom.IElement item in ((AngleSharp.Dom.IParentNode)element).QuerySelectorAll(ResourceStrings.Lookup(13440))) {
                // Each item's trimmed text is prefixed with a looked-up separator. The joined
                // string is trimmed when it is assigned, which removes surrounding whitespace
                // only.
                ingredients = ingredients + ResourceStrings.Lookup(13145) + ((AngleSharp.Dom.INode)item).TextContent.Trim();
            }
            string directions = "";
            foreach (AngleSharp.Dom.IElement item in ((AngleSharp.Dom.IParentNode)element).QuerySelectorAll(ResourceStrings.Lookup(12927))) {
                // Directions and notes use the same looked-up separator, which is a different
                // lookup from the one used for ingredients.
                directions = directions + ResourceStrings.Lookup(12912) + ((AngleSharp.Dom.INode)item).TextContent.Trim();
            }
            string notes = "";
            foreach (AngleSharp.Dom.IElement item in ((AngleSharp.Dom.IParentNode)element).QuerySelectorAll(ResourceStrings.Lookup(12911))) {
                notes = notes + ResourceStrings.Lookup(12912) + ((AngleSharp.Dom.INode)item).TextContent.Trim();
            }
            string url = ((AngleSharp.Dom.INode)((AngleSharp.Dom.IParentNode)element).QuerySelector(ResourceStrings.Lookup(12899)))?.TextContent.Trim();
            string author = ((AngleSharp.Dom.INode)((AngleSharp.Dom.IParentNode)element).QuerySelector(ResourceStrings.Lookup(12818)))?.TextContent.Trim();
            Recipe4 recipe = new Recipe4();
            // The Uid is generated before the image step because AddImage stamps each photo with
            // recipe.Uid and saves the photo's file under it.
            recipe.Uid = recipe.GenerateUid();
            recipe.Name = name;
            recipe.Servings = servings;
            recipe.Ingredients = ingredients.Trim();
            recipe.Directions = directions.Trim();
            recipe.Notes = notes.Trim();
            // Non-empty URL text takes precedence: it sets SourceUrl, and Source becomes its host.
            // The author is used as Source only when there is no URL text.
            if (url != null && StringExtensions.HasContent(url)) {
                recipe.SourceUrl = url;
                recipe.Source = StringExtensions.ExtractHost(url);
            } else if (author != null && StringExtensions.HasContent(author)) {
                recipe.Source = author;
            }
            // The image is attached before NormalizeRecipe, which checks recipe.Photo and computes
            // the sync hash. This way the recipe is saved with its image state already in place.
            this.AddImageFromArchive(element, recipe);
            this.NormalizeRecipe(recipe, true);
            // The increment goes through the ImportedCount setter, which reports progress.
            this.ImportedCount++;
        }
        
        /// <summary>
        /// Image failures, including an entry that is not in the archive, are logged and swallowed
        /// so that the recipe is still imported.
        /// </summary>
        protected void AddImageFromArchive(AngleSharp.Dom.IElement element, Recipe4 recipe) {
            // The first element that matches a looked-up selector supplies an attribute value,
            // which is used as an archive entry name. When no element matches or the value is
            // empty, no image is added.
            string source = ((AngleSharp.Dom.IParentNode)element).QuerySelector(ResourceStrings.Lookup(12808))?.GetAttribute(ResourceStrings.Lookup(12861));
            if (!string.IsNullOrEmpty(source)) {
                try {
                    using (System.IO.Stream entryStream = this.archive.GetEntry(source).Open()) {
                        byte[] data = StreamExtensions.ToByteArray(entryStream);
                        System.Collections.Generic.List<RecipePhoto> photos = new System.Collections.Generic.List<RecipePhoto>();
                        // Because the list is new, this photo gets order flag 0 and name "1".
                        // SaveImages then commits it and stores it.
                        this.AddImage(data, recipe, photos, ImageService.ExifOrientation.Normal, false);
                        this.SaveImages(photos);
                    }
                } catch (System.Exception ex) {
                    TraceLog.LogError(ResourceStrings.Lookup(12857), ex);
                }
            }
        }
    }
}
