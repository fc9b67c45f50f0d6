/*
 * Imports recipes from a zip archive that holds several delimited text tables. Parse keeps the
 * archive open while LoadTables reads seven entries into lists of rows, where each row is a
 * dictionary from header name to cell text. ImportRecipes then walks the entry table and joins it
 * to the other tables by string matching. For each row, fields come from the entry row and its
 * matching recipe row, ingredients are assembled from the ingredient, measurement and unit rows
 * and then sorted, a category is assigned, photos are read from the archive, and NormalizeRecipe
 * saves the result. Every join goes through FilterRows, a linear scan.
 */
namespace Recipes {
    internal class ZipRecipeParser : RecipeImporter {
        /// <summary>
        /// Set by Parse and used by LoadTable and ImportPhotos. Both run inside Parse's using
        /// block, before the archive is disposed.
        /// </summary>
        private System.IO.Compression.ZipArchive archive;
        /// <summary>
        /// Filled by LoadTables. A table whose entry is absent stays an empty list.
        /// </summary>
        private System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, string>> entryRows;
        private System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, string>> recipeRows;
        private System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, string>> ingredientRows;
        private System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, string>> unitRows;
        private System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, string>> measurementRows;
        private System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, string>> categoryRows;
        private System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, string>> photoRows;
        
        public override int Parse(System.IO.Stream stream) {
            using (this.archive = new System.IO.Compression.ZipArchive(stream, System.IO.Compression.ZipArchiveMode.Read)) {
                this.LoadTables();
                this.ImportRecipes();
            }
            return this.ImportedCount;
        }
        
        private void LoadTables() {
            this.entryRows = this.LoadTable(ResourceStrings.Lookup(8285));
            this.recipeRows = this.LoadTable(ResourceStrings.Lookup(8299));
            this.ingredientRows = this.LoadTable(ResourceStrings.Lookup(15549));
            this.unitRows = this.LoadTable(ResourceStrings.Lookup(15529));
            this.measurementRows = this.LoadTable(ResourceStrings.Lookup(14500));
            this.categoryRows = this.LoadTable(ResourceStrings.Lookup(14166));
            this.photoRows = this.LoadTable(ResourceStrings.Lookup(14151));
        }
        
        private string TrimOrEmpty(string value) {
            // Null becomes an empty string; any other value has its surrounding whitespace
            // removed.
            return value?.Trim() ?? "";
        }
        
        private void ImportRecipes() {
            // Cancellation and the limit are checked for every entry row, before it is known
            // whether the row has a matching recipe row.
            foreach (System.Collections.Generic.Dictionary<string, string> row in this.entryRows) {
                this.ThrowIfCancelled();
                this.CheckLimit(1);
                // The indexer throws KeyNotFoundException when the column is absent. A row whose
                // uid has no match in the recipe table is skipped without being counted.
                string recipeUid = row[ResourceStrings.Lookup(14198)];
                if (recipeUid != null) {
                    System.Collections.Generic.Dictionary<string, string> recipeRow = System.Linq.Enumerable.FirstOrDefault<System.Collections.Generic.Dictionary<string, string>>(this.FilterRows(this.recipeRows, ResourceStrings.Lookup(14198), recipeUid));
                    if (recipeRow != null) {
                        Recipe4 recipe = new Recipe4();
                        // Name and description come from the recipe row. Directions, servings and
                        // times come from the entry row itself.
                        recipe.Name = this.TrimOrEmpty(recipeRow[ResourceStrings.Lookup(14197)]);
                        recipe.Description = StringExtensions.NormalizeLineBreaks(this.TrimOrEmpty(recipeRow[ResourceStrings.Lookup(14191)]));
                        recipe.Directions = StringExtensions.NormalizeLineBreaks(this.TrimOrEmpty(row[ResourceStrings.Lookup(14111)]));
                        recipe.Servings = this.TrimOrEmpty(row[ResourceStrings.Lookup(14087)]);
                        recipe.PrepTime = this.TrimOrEmpty(row[ResourceStrings.Lookup(14142)]);
                        recipe.CookTime = this.TrimOrEmpty(row[ResourceStrings.Lookup(14126)]);
                        recipe.Ingredients = this.CombineIngredients(recipeUid);
                        // The category key is matched against the category table's column read
                        // with the same lookup as the recipe uid, and only the first match is
                        // used. An empty category name assigns nothing.
                        string categoryKey = recipeRow[ResourceStrings.Lookup(14302)];
                        if (categoryKey != null) {
                            System.Collections.Generic.Dictionary<string, string> categoryRow = System.Linq.Enumerable.FirstOrDefault<System.Collections.Generic.Dictionary<string, string>>(this.FilterRows(this.categoryRows, ResourceStrings.Lookup(14198), categoryKey));
                            if (categoryRow != null) {
                                string categoryName = categoryRow[ResourceStrings.Lookup(14197)];
                                if (categoryName.Length > 0) {
                                    this.AssignCategory(categoryName, recipe);
                                }
                            }
                        }
                        // Photos and the category are handled before NormalizeRecipe, which saves
                        // the recipe and computes its sync hash.
                        System.Collections.Generic.List<RecipePhoto> photos = this.ImportPhotos(recipeUid, recipe);
                        this.SaveImages(photos);
                        this.NormalizeRecipe(recipe, true);
                        this.ImportedCount++;
                    }
                }
            }
        }
        
        /// <summary>
        /// Any number of photo rows may match one recipe. GetEntry returns null for a name that is
        /// not in the archive, and such rows are skipped.
        /// </summary>
        private System.Collections.Generic.List<RecipePhoto> ImportPhotos(string recipeUid, Recipe4 recipe) {
            // A new list per recipe numbers its photos 0, 1, 2 with names "1", "2", "3", in table
            // order.
            System.Collections.Generic.List<RecipePhoto> photos = new System.Collections.Generic.List<RecipePhoto>();
            foreach (System.Collections.Generic.Dictionary<string, string> row in this.FilterRows(this.photoRows, ResourceStrings.Lookup(14233), recipeUid)) {
                string entryName = row[ResourceStrings.Lookup(13655)];
                System.IO.Compression.ZipArchiveEntry photoEntry = entryName != null ? this.archive.GetEntry(entryName) : null;
                if (photoEntry != null) {
                    using (System.IO.Stream entryStream = photoEntry.Open()) {
                        byte[] data = StreamExtensions.ToByteArray(entryStream);
                        this.AddImage(data, recipe, photos, ImageService.ExifOrientation.Normal, false);
                    }
                }
            }
            return photos;
        }
        
        private string CombineIngredients(string recipeUid) {
            // Ingredient rows are matched to the recipe by its uid, and each row is turned into
            // text plus a sort key.
            System.Collections.Generic.IEnumerable<System.Collections.Generic.Dictionary<string, string>> rows = this.FilterRows(this.ingredientRows, ResourceStrings.Lookup(13582), recipeUid);
            System.Collections.Generic.List<System.ValueTuple<string, int>> lines = new System.Collections.Generic.List<System.ValueTuple<string, int>>();
            foreach (System.Collections.Generic.Dictionary<string, string> row in rows) {
                System.ValueTuple<string, int> line = this.ParseIngredient(row);
                lines.Add(line);
            }
            // OrderBy is a stable sort, so rows with equal keys keep their table order. Example:
            // rows A, B, C with keys 2, 0, 0 come out as B, C, A.
            System.Collections.Generic.IEnumerable<string> texts = System.Linq.Enumerable.Select<System.ValueTuple<string, int>, string>(System.Linq.Enumerable.OrderBy<System.ValueTuple<string, int>, int>(lines, (System.ValueTuple<string, int> entry) => {
                return entry.Item2;
            }), (System.ValueTuple<string, int> entry) => {
                return entry.Item1;
            });
            // The lines are joined with a looked-up separator. No matching rows gives an empty
            // string.
            return string.Join(ResourceStrings.Lookup(13570), texts);
        }
        
        private System.ValueTuple<string, int> ParseIngredient(System.Collections.Generic.Dictionary<string, string> row) {
            // Pieces are appended in a fixed order (amount, measurement, ingredient name, unit,
            // unit text), each followed by a looked-up separator. The result is then trimmed.
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            string amount = row[ResourceStrings.Lookup(13568)];
            // An empty amount is left out, and so is an amount equal to a looked-up marker value.
            if (amount != null && amount.Length > 0 && amount != ResourceStrings.Lookup(13609)) {
                builder.Append(amount + ResourceStrings.Lookup(13775));
            }
            bool plural = true;
            string quantity = row[ResourceStrings.Lookup(13773)];
            if (quantity != null && quantity.Length > 0 && System.Convert.ToDouble(quantity) <= 1) {
                plural = false;
            }
            string measurementUid = row[ResourceStrings.Lookup(13757)];
            if (measurementUid != null && measurementUid.Length > 0) {
                // Measurement rows and unit rows sit in different tables but are looked up by the
                // same id column. Only the first match is used, and a missing match adds nothing.
                System.Collections.Generic.Dictionary<string, string> measurementRow = System.Linq.Enumerable.FirstOrDefault<System.Collections.Generic.Dictionary<string, string>>(this.FilterRows(this.measurementRows, ResourceStrings.Lookup(13745), measurementUid));
                if (measurementRow != null) {
                    string singularName = measurementRow[ResourceStrings.Lookup(13740)];
                    string pluralName = measurementRow[ResourceStrings.Lookup(13737)];
                    // The plural name is used only when plural is set and the name is non-empty.
                    // Otherwise the singular name is used, even if it is empty.
                    string measurementName = plural && pluralName.Length > 0 ? pluralName : singularName;
                    builder.Append(measurementName + ResourceStrings.Lookup(13775));
                }
            }
            string ingredient = row[ResourceStrings.Lookup(13405)];
            if (ingredient != null && ingredient.Length > 0) {
                builder.Append(ingredient + ResourceStrings.Lookup(13775));
            }
            string unitUid = row[ResourceStrings.Lookup(13391)];
            if (unitUid != null && unitUid.Length > 0) {
                System.Collections.Generic.Dictionary<string, string> unitRow = System.Linq.Enumerable.FirstOrDefault<System.Collections.Generic.Dictionary<string, string>>(this.FilterRows(this.unitRows, ResourceStrings.Lookup(13745), unitUid));
                if (unitRow != null) {
                    string singularUnit = unitRow[ResourceStrings.Lookup(13740)];
                    string pluralUnit = unitRow[ResourceStrings.Lookup(13737)];
                    string unitName = plural && pluralUnit.Length > 0 ? pluralUnit : singularUnit;
                    builder.Append(unitName + ResourceStrings.Lookup(13775));
                }
            }
            string unitText = row[ResourceStrings.Lookup(13434)];
            if (unitText != null && unitText.Length > 0) {
                builder.Append(unitText + ResourceStrings.Lookup(13775));
            }
            int order = 0;
            string sorting = row[ResourceStrings.Lookup(13421)];
            if (sorting != null && sorting.Length > 0) {
                // Convert.ToInt32 throws FormatException for non-numeric text; an empty cell
                // keeps the order at 0.
                order = System.Convert.ToInt32(sorting);
            }
            return new System.ValueTuple<string, int>(builder.ToString().Trim(), order);
        }
        
        private System.Collections.Generic.IEnumerable<System.Collections.Generic.Dictionary<string, string>> FilterRows(System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, string>> rows, string columnName, string value) {
            // Evaluated lazily, so the filter runs each time the result is enumerated. The
            // comparison is ordinal string equality, and a row without the column throws
            // KeyNotFoundException.
            return System.Linq.Enumerable.Where<System.Collections.Generic.Dictionary<string, string>>(rows, (System.Collections.Generic.Dictionary<string, string> row) => {
                return row[columnName] == value;
            });
        }
        
        private System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, string>> LoadTable(string entryName) {
            System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, string>> rows = new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, string>>();
            // A missing entry gives an empty table rather than an error.
            System.IO.Compression.ZipArchiveEntry entry = this.archive.GetEntry(entryName);
            if (entry != null) {
                using (System.IO.Stream entryStream = entry.Open()) {
                    // The encoding is chosen by a looked-up name passed to Encoding.GetEncoding,
                    // which throws if that name is not supported.
                    using (System.IO.StreamReader reader = new System.IO.StreamReader(entryStream, System.Text.Encoding.GetEncoding(ResourceStrings.Lookup(13535)))) {
                        // Lines are split on a looked-up separator with empty pieces kept. Empty
                        // lines are then skipped, so blank lines anywhere produce no rows.
                        string[] lines = reader.ReadToEnd().Split(ResourceStrings.Lookup(13509), System.StringSplitOptions.None);
                        System.Collections.Generic.Dictionary<int, string> headers = new System.Collections.Generic.Dictionary<int, string>();
                        for (int lineIndex = 0; lineIndex < lines.Length; lineIndex++) {
                            string line = lines[lineIndex];
                            if (line.Length != 0) {
                                string[] cells = line.Split(ResourceStrings.Lookup(13561), System.StringSplitOptions.None);
                                System.Collections.Generic.Dictionary<string, string> row = new System.Collections.Generic.Dictionary<string, string>();
                                for (int cellIndex = 0; cellIndex < cells.Length; cellIndex++) {
                                    string cell = cells[cellIndex];
                                    // The first line (index 0) supplies the header names by cell
                                    // position. If that line is empty, no headers are set and the
                                    // first data cell throws KeyNotFoundException.
                                    if (lineIndex == 0) {
                                        headers[cellIndex] = cell;
                                    } else {
                                        // Each data cell is stored under the header at its
                                        // position. A data line with more cells than the header
                                        // throws KeyNotFoundException, and one with fewer cells
                                        // leaves those columns absent, so later lookups of them
                                        // throw. A cell equal to a looked-up marker is stored as
                                        // an empty string.
                                        row[headers[cellIndex]] = cell != ResourceStrings.Lookup(13467) ? cell : "";
                                    }
                                }
                                if (lineIndex > 0) {
                                    rows.Add(row);
                                }
                            }
                        }
                    }
                }
            }
            return rows;
        }
    }
}
