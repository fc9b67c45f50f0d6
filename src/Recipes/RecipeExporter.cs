/*
 * Builds recipe export text by filling templates read from application resources. It either
 * renders compiled Mustache templates from dictionary models or does direct string replacement and
 * concatenation. Three static caches hold raw resource text, compiled templates and a lazily
 * loaded set of partials, and most rendering paths go through them. TemplateModel turns one recipe
 * plus settings into a model dictionary; RenderRecipeList, RenderPrintableRecipes and
 * RenderRecipeEmail render each recipe on its own, and the list methods then embed the joined
 * output in an outer template. BuildRecipeBody and BuildDetailsSection assemble fragments with
 * Div, Field and Header and pass them through WrapSection.
 */
using Mustache;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace Recipes
{
    public static class RecipeExporter
    {
        /// <summary>
        /// Raw resource text keyed by resource name and filled by GetTemplate. An entry is stored
        /// on first read and reused after that, so later changes to the resource are not seen while
        /// the process runs.
        /// </summary>
        static Dictionary<string, string> cache = new Dictionary<string, string>();
        /// <summary>
        /// Compiled templates keyed by the bare template name given to RenderTemplate, not by the
        /// full resource path built from that name.
        /// </summary>
        static Dictionary<string, Template> rendererCache = new Dictionary<string, Template>();
        /// <summary>
        /// Partials shared by the list and printable renderers. It stays null until LoadPartials
        /// first runs and is then reused for every later call.
        /// </summary>
        static Dictionary<string, string> partialTemplates;

        /// <summary>
        /// Looks up the compiled template under the bare name. On a miss it reads the resource at a
        /// fixed prefix plus that name, compiles it and stores it, so later calls with the same
        /// name skip reading and compiling. The partials argument may be null and is handed
        /// straight to Render.
        /// </summary>
        public static string RenderTemplate(string template, Dictionary<string, object> model, Dictionary<string, string> partials = null)
        {
            var renderer = rendererCache.GetValueOrDefault(template);
            if (renderer == null)
            {
                renderer = Template.Compile(AppPaths.ReadResourceText(ResourceStrings.Lookup(1853) + template));
                rendererCache[template] = renderer;
            }
            return renderer.Render(model, partials);
        }

        static string GetTemplate(string name)
        {
            // GetValueOrDefault returns null for a missing key, and a stored null looks the same.
            // A resource that reads as null is therefore read again on every call.
            var result = cache.GetValueOrDefault(name);
            if (result == null)
            {
                result = AppPaths.ReadResourceText(name);
                cache[name] = result;
            }
            return result;
        }

        public static string WrapSection(RecipeField field, string content)
        {
            // All three templates come from the cache. The third is the outer page, and the first
            // two are pasted into it by the replacements below.
            var first = GetTemplate(ResourceStrings.Lookup(5490));
            var second = GetTemplate(ResourceStrings.Lookup(5393));
            var page = GetTemplate(ResourceStrings.Lookup(5421));
            // The line height of the font named by the settings' font size is used as one width.
            // The second width is derived from it.
            double lhsWidth = FontFamilyExtensions.GetLineHeight(FontFamilyExtensions.FromName(AppSettings2.FontSize2));
            var author = ResourceStrings.Lookup(10544);
            // Scales the first width by 0.85 and rounds to a whole number: 20 gives 17, and 18
            // gives 15.3, which becomes 15. Math.Round rounds halves to even by default, so 10
            // gives 8.5, which becomes 8.
            double rhsWidth = Math.Round(lhsWidth * 0.85);
            var firstValue = ResourceStrings.Lookup(16235);
            var secondValue = ResourceStrings.Lookup(13614);
            // Description gets 12 columns and other fields get 6. The default value and Servings
            // are then forced to 0, and because that check runs second it wins over the first
            // rule.
            int columns = field == RecipeField.Description ? 12 : 6;
            if (field == default(RecipeField) || field == RecipeField.Servings)
            {
                columns = 0;
            }
            // Title and Servings get a thumbnail column width of 0; every other field gets 6.
            int thumbnailColumnWidth = (field == RecipeField.Title || field == RecipeField.Servings) ? 0 : 6;

            // Each Replace scans the whole current page, including text inserted by earlier steps.
            // Placeholders inside the two pasted templates and inside content are therefore also
            // filled by the later calls. The templates go in first so their own placeholders are
            // still present when those calls run.
            page = page.Replace(ResourceStrings.Lookup(13607), second);
            page = page.Replace(ResourceStrings.Lookup(13760), first);
            page = page.Replace(ResourceStrings.Lookup(13815), content);
            // The default field gets NameLabelText; every other field gets NamePlaceholderText.
            page = page.Replace(ResourceStrings.Lookup(13796), field == default(RecipeField) ? Strings.NameLabelText : Strings.NamePlaceholderText);
            // The current UI culture's name, for example en-US, is written into the page.
            page = page.Replace(ResourceStrings.Lookup(13720), Thread.CurrentThread.CurrentUICulture.Name);
            page = page.Replace(ResourceStrings.Lookup(13711), firstValue);
            // The width is formatted with the invariant culture, so a fractional value always uses
            // a point as the decimal separator.
            page = page.Replace(ResourceStrings.Lookup(18995), InvariantFormat(lhsWidth));
            page = page.Replace(ResourceStrings.Lookup(19129), secondValue);
            // rhsWidth was rounded to a whole number, so its text has no fractional part (for
            // example 17) even with the current culture's formatting.
            page = page.Replace(ResourceStrings.Lookup(18779), rhsWidth.ToString());
            page = page.Replace(ResourceStrings.Lookup(18761), author);
            page = page.Replace(ResourceStrings.Lookup(18805), columns.ToString());
            page = page.Replace(ResourceStrings.Lookup(18442), thumbnailColumnWidth.ToString());
            // The same token gets a different replacement for the default field and for
            // Description. For any other field this step leaves the token in place.
            if (field == default(RecipeField))
            {
                page = page.Replace(ResourceStrings.Lookup(18495), ResourceStrings.Lookup(18473));
            }
            else if (field == RecipeField.Description)
            {
                page = page.Replace(ResourceStrings.Lookup(18495), ResourceStrings.Lookup(18666));
            }

            // Fourteen pairs of resource ids: the text looked up for each key is replaced by the
            // text looked up for its value. They are applied in the listed order, so a value that
            // contains a later key's text is itself replaced by that later pair.
            var replacements = new[]
            {
                (22611, 22971), (22591, 22955), (21791, 22947), (21761, 22619),
                (32366, 22931), (31553, 22923), (31519, 22963), (31523, 18575),
                (31685, 22915), (31636, 18567), (31668, 18196), (31653, 23662),
                (31312, 22931), (31353, 22923),
            };
            foreach (var (key, value) in replacements)
            {
                page = page.Replace(ResourceStrings.Lookup(key), ResourceStrings.Lookup(value));
            }
            return page;
        }

        /// <summary>
        /// Joins six values with a separator between each, then wraps them in a fixed prefix and
        /// suffix. The three strings go through ToJsonString, so each becomes a quoted JSON literal
        /// with quotes and backslashes escaped; a null uid, file name or label becomes an empty
        /// quoted string. The three flags become the two fixed literals from BoolToLiteral.
        /// </summary>
        public static string BuildIngredientData(RecipePhoto photo, string label, bool first, bool second, bool third)
        {
            string separator = ResourceStrings.Lookup(31023);
            return ResourceStrings.Lookup(31075)
                + ToJsonString(photo.Uid) + separator
                + ToJsonString(photo.FileName) + separator
                + ToJsonString(label) + separator
                + BoolToLiteral(first) + separator
                + BoolToLiteral(second) + separator
                + BoolToLiteral(third)
                + ResourceStrings.Lookup(31148);
        }

        /// <summary>
        /// Places the text between two fixed strings without encoding it, so callers pass text that
        /// is already in the target format.
        /// </summary>
        static string Header(string x)
        {
            return ResourceStrings.Lookup(31146) + x + ResourceStrings.Lookup(30869);
        }

        /// <summary>
        /// The class name appears four times, twice before the name and twice after it. Name and
        /// content are inserted as given, so content must already be finished markup, such as the
        /// output of DocumentRenderer.ToHtml.
        /// </summary>
        static string Div(string name, string className, string content)
        {
            return ResourceStrings.Lookup(30863) + className
                + ResourceStrings.Lookup(28728) + className
                + ResourceStrings.Lookup(28877) + name
                + ResourceStrings.Lookup(100552)
                + ResourceStrings.Lookup(100546) + className
                + ResourceStrings.Lookup(100580) + className
                + ResourceStrings.Lookup(100530) + content
                + ResourceStrings.Lookup(100181);
        }

        /// <summary>
        /// Puts the name and content between three fixed strings, unencoded, like Div but without a
        /// class name.
        /// </summary>
        static string Field(string name, string content)
        {
            return ResourceStrings.Lookup(100172) + name
                + ResourceStrings.Lookup(100207) + content
                + ResourceStrings.Lookup(100202);
        }

        /// <summary>
        /// Builds the ingredients field and an optional notes block, then wraps the result with
        /// WrapSection. A missing ingredients text leaves out the ingredients field. If neither
        /// nutrition data nor nutritional-info text is present, the body has no notes block at all.
        /// </summary>
        public static string BuildRecipeBody(
            Recipe4 recipe,
            bool showDescription,
            ImportMode? multiplier,
            List<RecipePhoto> recipeImages,
            NutrientSet nutrients)
        {
            // One renderer with the recipe's photos attached is shared by both conversions below.
            DocumentRenderer converter = new DocumentRenderer();
            converter.References = recipeImages;

            StringBuilder core = new StringBuilder();
            if (!string.IsNullOrEmpty(recipe.Ingredients))
            {
                // The ingredients are scaled with the given multiplier before conversion, so the
                // exported list shows scaled amounts, not the stored text.
                string scaled = recipe.ScaledIngredients(multiplier);
                string ingredients = converter.ToHtml(scaled, RecipeField.Title, false);
                core.Append(Field(Strings.NameLabelText, ingredients));
            }

            // A null means the item is absent. Nutrition data counts as absent when the set is
            // null or reports IsEmpty.
            string nutritionHtml = nutrients != null && !nutrients.IsEmpty ? RenderNutritionLabel(nutrients) : null;
            string cooksNotes = !string.IsNullOrEmpty(recipe.NutritionalInfo)
                ? converter.ToHtml(recipe.NutritionalInfo, RecipeField.Servings, false)
                : null;
            if (nutritionHtml != null || cooksNotes != null)
            {
                // With only one of the two present, that one is used directly, for example the
                // nutrition label alone. With both present they are shown as two tabs, the
                // nutrition label first.
                string content = (nutritionHtml == null || cooksNotes == null)
                    ? nutritionHtml ?? cooksNotes
                    : TabbedPanels(nutritionHtml, cooksNotes);
                core.Append(Div(Strings.NotesLabelText, ResourceStrings.Lookup(106278), content));
            }
            // Passing Title makes WrapSection use a thumbnail column width of 0.
            return WrapSection(RecipeField.Title, core.ToString());
        }

        /// <summary>
        /// Renders the nutrition template with the model built by DirectionToDictionary and no
        /// partials.
        /// </summary>
        public static string RenderNutritionLabel(NutrientSet model)
        {
            return RenderTemplate(ResourceStrings.Lookup(108070), DirectionToDictionary(model), null);
        }

        /// <summary>
        /// Flattens a nutrient set into a template model. Optional parts (servings, serving size,
        /// calories, each nutrient's percent) get keys only when a value exists, so the template's
        /// sections for absent data stay empty. The nutrient list key is always set, possibly to an
        /// empty list.
        /// </summary>
        static Dictionary<string, object> DirectionToDictionary(NutrientSet model)
        {
            var result = new Dictionary<string, object>();
            result[ResourceStrings.Lookup(108237)] = Strings.NotesPlaceholderText;

            // A plural suffix is added unless servings is exactly 1: 1 gives the number without
            // it, and 2 or 0.5 gets it.
            if (model.Servings.HasValue)
            {
                double servings = model.Servings.GetValueOrDefault();
                result[ResourceStrings.Lookup(108279)] = IngredientUnits.FormatNumber(servings, null)
                    + ResourceStrings.Lookup(108258)
                    + ((servings == 1) ? "" : ResourceStrings.Lookup(108187))
                    + ResourceStrings.Lookup(108185);
            }

            // A serving size given as text takes precedence. A gram amount is used only when that
            // text is null or whitespace.
            if (!string.IsNullOrWhiteSpace(model.ServingSize))
            {
                result[ResourceStrings.Lookup(108173)] = model.ServingSize;
            }
            else if (model.ServingGrams.HasValue)
            {
                double servingsAmount = model.ServingGrams.GetValueOrDefault();
                result[ResourceStrings.Lookup(108173)] = IngredientUnits.FormatNumber(servingsAmount, null) + ResourceStrings.Lookup(108212);
            }

            // Calories gets a flag plus a formatted amount at the top level, separate from the
            // per-nutrient list below.
            double? calories = model.GetValue(NutritionField.Calories);
            if (calories.HasValue)
            {
                double total = calories.GetValueOrDefault();
                result[ResourceStrings.Lookup(108211)] = true;
                result[ResourceStrings.Lookup(108196)] = IngredientUnits.FormatAmount(NutritionField.Calories, total, null);
            }

            var nutrients = new List<Dictionary<string, object>>();
            // Every unit from IngredientUnits.AllUnits is tried in its listed order, and the
            // default value is skipped. A nutrient without a value adds no row.
            foreach (NutritionField field in IngredientUnits.AllUnits)
            {
                if (field == default(NutritionField))
                {
                    continue;
                }

                double? value = model.GetValue(field);
                if (value.HasValue)
                {
                    double amount = value.GetValueOrDefault();

                    var item = new Dictionary<string, object>
                    {
                        [ResourceStrings.Lookup(107885)] = IngredientUnits.GetUnitSymbol(field),
                        [ResourceStrings.Lookup(116525)] = IngredientUnits.FormatAmount(field, amount, null),
                        [ResourceStrings.Lookup(116705)] = IngredientUnits.IsVolumeLike(field),
                        [ResourceStrings.Lookup(130063)] = IngredientUnits.IsWeightLike(field),
                    };
                    // The percent entry is optional. A step of 25 is stored as 25 followed by a
                    // fixed suffix, and a null step leaves the key out of that row.
                    int? percent = IngredientUnits.GetRoundedPercentStep(field, amount);
                    if (percent.HasValue)
                    {
                        int adjusted = percent.GetValueOrDefault();
                        item[ResourceStrings.Lookup(130056)] = adjusted + ResourceStrings.Lookup(129285);
                    }

                    nutrients.Add(item);
                }
            }
            result[ResourceStrings.Lookup(129443)] = nutrients;
            return result;
        }

        /// <summary>
        /// Builds two tabs with fixed titles. The first argument fills the first panel and the
        /// second fills the second, so the argument order decides which content sits under which
        /// title.
        /// </summary>
        static string TabbedPanels(string first, string second)
        {
            return ResourceStrings.Lookup(129071) + Strings.DescriptionText
                + ResourceStrings.Lookup(127909) + Strings.InstructionsText
                + ResourceStrings.Lookup(127523) + first
                + ResourceStrings.Lookup(127666) + second
                + ResourceStrings.Lookup(127337);
        }

        /// <summary>
        /// Builds the description, directions and notes blocks, then wraps them with WrapSection
        /// using Description, which gives 12 columns. hasPreviousSection tells whether something is
        /// already shown before this section, which decides whether the directions get a header.
        /// </summary>
        public static string BuildDetailsSection(
            Recipe4 recipe,
            bool hasPreviousSection,
            bool omitBlurb,
            List<RecipePhoto> recipeImages,
            string sourceUrl = null)
        {
            DocumentRenderer converter = new DocumentRenderer();
            converter.References = recipeImages;

            StringBuilder core = new StringBuilder();
            // Starts as true when an earlier section exists and becomes true once a description is
            // added. The directions header appears only when one of these holds.
            bool hasContent = hasPreviousSection;
            if (!string.IsNullOrEmpty(recipe.Description))
            {
                string description = converter.ToHtml(recipe.Description, RecipeField.Source, false);
                core.Append(Div(Strings.ReheatText, ResourceStrings.Lookup(127256), description));
                hasContent = true;
            }

            if (!string.IsNullOrEmpty(recipe.Directions))
            {
                string directions = converter.ToHtml(recipe.Directions, RecipeField.Description, omitBlurb);
                // With no preceding content the directions have no header. Example: no previous
                // section and no description gives a null header.
                string header = hasContent ? Header(Strings.NamePlaceholderText) : null;
                // When an earlier section exists and a source URL is given, the header and the
                // link share one wrapper. Otherwise the header stands alone and the link gets a
                // different opening string with the same closing one.
                if (sourceUrl != null && hasPreviousSection && header != null)
                {
                    core.Append(ResourceStrings.Lookup(127244));
                    core.Append(header);
                    core.Append(SourceLink(sourceUrl));
                    core.Append(ResourceStrings.Lookup(127272));
                }
                else
                {
                    if (header != null)
                        core.Append(header);
                    // This branch can add the link without any header. Example: no previous
                    // section, no description and a URL gives just the wrapped link before the
                    // directions.
                    if (sourceUrl != null)
                    {
                        core.Append(ResourceStrings.Lookup(127267));
                        core.Append(SourceLink(sourceUrl));
                        core.Append(ResourceStrings.Lookup(127272));
                    }
                }
                core.Append(Field(Strings.NamePlaceholderText, directions));
            }

            // Notes are added last, so they always follow the directions block.
            if (!string.IsNullOrEmpty(recipe.Notes))
            {
                string notes = converter.ToHtml(recipe.Notes, RecipeField.Notes, false);
                core.Append(Div(Strings.Notes, ResourceStrings.Lookup(127486), notes));
            }
            return WrapSection(RecipeField.Description, core.ToString());
        }

        /// <summary>
        /// The URL is HTML-encoded before insertion, so an ampersand becomes &amp;amp; and a quote
        /// becomes &amp;quot;. The text after the fixed prefix is therefore the encoded URL.
        /// </summary>
        static string SourceLink(string url)
        {
            string prefix = ResourceStrings.Lookup(127479);
            return ResourceStrings.Lookup(127401) + prefix + WebUtility.HtmlEncode(url) + ResourceStrings.Lookup(127097);
        }

        /// <summary>
        /// Builds the model for one recipe template. ShareMethod (model.Alignment) picks the mode:
        /// Airdrop uses a base URL for image paths, unscaled ingredients and stored servings, plus
        /// serialized image data. Email embeds the hero image as Base64. The default value resolves
        /// local photo files. emailStyle switches field rendering from HTML to plain text, and
        /// elementId is stored last under a fixed key.
        /// </summary>
        static Dictionary<string, object> TemplateModel(Recipe4 source, AppSettings model, string elementId = null, bool emailStyle = false)
        {
            var result = new Dictionary<string, object>();

            // Two flags come from Display: any non-default value sets the first, and only Weekly
            // sets the second.
            result[ResourceStrings.Lookup(127087)] = model.Display != default(ReminderMode);
            result[ResourceStrings.Lookup(127005)] = model.Display == ReminderMode.Weekly;
            result[ResourceStrings.Lookup(126990)] = model.ShowImages;
            result[ResourceStrings.Lookup(126980)] = model.ShowNotes;
            result[ResourceStrings.Lookup(127035)] = model.ShowHeader;
            result[ResourceStrings.Lookup(127018)] = source.DisplayName;
            result[ResourceStrings.Lookup(127015)] = source.Rating;
            // Repeats one fixed string once per whole unit of the rating after the int cast, so a
            // rating of 3 gives three copies and 0 gives an empty string. A negative count makes
            // Enumerable.Repeat throw.
            result[ResourceStrings.Lookup(127192)] = string.Concat(Enumerable.Repeat(ResourceStrings.Lookup(127181), (int)source.Rating));
            // Both category keys are set only when at least one category exists, so the template
            // sees no category section for an uncategorised recipe.
            var categories = Stores.RecipeCategories.GetCategoriesForIngredient(source).ToList();
            if (categories.Count > 0)
            {
                result[ResourceStrings.Lookup(127177)] = true;
                result[ResourceStrings.Lookup(127224)] = RecipeCategory.JoinDisplayNames(categories);
            }

            string nameKey = ResourceStrings.Lookup(127215);
            string classKey = ResourceStrings.Lookup(127209);
            string valueKey = ResourceStrings.Lookup(127142);
            var quickInfo = new List<Dictionary<string, object>>();
            // Each quick-info row carries a label, a class and a value, and is added only when its
            // text has content. The rows stay in this fixed order: prep, cook, total, difficulty,
            // servings.
            if (StringExtensions.HasContent(source.PrepTime))
                quickInfo.Add(new Dictionary<string, object> { [nameKey] = Strings.FreezeText, [classKey] = ResourceStrings.Lookup(127113), [valueKey] = source.PrepTime });
            if (StringExtensions.HasContent(source.CookTime))
                quickInfo.Add(new Dictionary<string, object> { [nameKey] = Strings.ThawText, [classKey] = ResourceStrings.Lookup(127136), [valueKey] = source.CookTime });
            if (StringExtensions.HasContent(source.TotalTime))
                quickInfo.Add(new Dictionary<string, object> { [nameKey] = Strings.TotalTime, [classKey] = ResourceStrings.Lookup(69465), [valueKey] = source.TotalTime });
            if (StringExtensions.HasContent(source.Difficulty))
            {
                string difficulty = Strings.MapSpecialValueToKey(source.Difficulty);
                quickInfo.Add(new Dictionary<string, object> { [nameKey] = Strings.Difficulty, [classKey] = ResourceStrings.Lookup(69445), [valueKey] = difficulty });
            }

            // Airdrop exports the stored servings text; every other mode uses the scaled servings.
            string yield = (model.Alignment == ShareMethod.Airdrop) ? source.Servings : source.ScaledServings(true);
            if (StringExtensions.HasContent(yield))
                quickInfo.Add(new Dictionary<string, object> { [nameKey] = Strings.Servings, [classKey] = ResourceStrings.Lookup(68869), [valueKey] = yield });

            // Flags every row except the last, so three rows flag the first two and a single row
            // flags none.
            if (quickInfo.Count > 1)
            {
                for (int i = 0; i < quickInfo.Count - 1; i++)
                {
                    quickInfo[i][ResourceStrings.Lookup(69114)] = true;
                }
            }

            if (quickInfo.Count > 0)
            {
                result[ResourceStrings.Lookup(68675)] = true;
            }
            result[ResourceStrings.Lookup(68660)] = quickInfo;

            // The display text prefers the Source field and falls back to the host extracted from
            // SourceUrl.
            if (StringExtensions.HasContent(source.Source) || StringExtensions.HasContent(source.SourceUrl))
            {
                result[ResourceStrings.Lookup(68425)] = true;
                result[ResourceStrings.Lookup(68476)] = Strings.Source;
                result[ResourceStrings.Lookup(68465)] = StringExtensions.HasContent(source.Source) ? source.Source : StringExtensions.ExtractHost(source.SourceUrl);
                // A link URL is stored only outside the default mode, and only when the normalized
                // URL parses as absolute with an http or https scheme. A relative or ftp URL
                // leaves the key unset.
                if (model.Alignment != default(ShareMethod))
                {
                    string rawSourceUrl = StringExtensions.NormalizeUrl(source.SourceUrl);
                    if (rawSourceUrl != null && Uri.TryCreate(rawSourceUrl, UriKind.Absolute, out var parsedSourceUrl))
                    {
                        if (parsedSourceUrl.Scheme == Uri.UriSchemeHttp || parsedSourceUrl.Scheme == Uri.UriSchemeHttps)
                        {
                            result[ResourceStrings.Lookup(68453)] = rawSourceUrl;
                        }
                    }
                }
            }

            // The recipe's photos, looked up by its uid. They feed the Airdrop image list, the
            // local photo lookup and the field renderer below.
            var recipeImages = Stores.PhotoMapper.GetItemsByName(source.Uid).ToList();
            // Empty except for Airdrop, so image paths in other modes are just uid, separator and
            // file name.
            var imageBaseUrl = "";
            if (model.Alignment == ShareMethod.Airdrop)
            {
                imageBaseUrl = ResourceStrings.Lookup(68376);
            }

            string imageKey = ResourceStrings.Lookup(68404);
            string imagePathKey = ResourceStrings.Lookup(68394);
            string separator = ResourceStrings.Lookup(68264);
            string photo = source.Photo;
            // No image keys are set when the recipe has no photo or thumbnails are turned off.
            if (photo != null && model.Thumbnails != ImageSize.None)
            {
                if (model.Alignment == ShareMethod.Airdrop)
                {
                    result[imageKey] = true;
                    result[imagePathKey] = imageBaseUrl + source.Uid + separator + photo;
                    // With extra photos, the second pair of keys gets a fixed value. Otherwise it
                    // gets the absolute image URL, but only if that URL parses with an http or
                    // https scheme.
                    if (recipeImages.Count > 0)
                    {
                        result[ResourceStrings.Lookup(68262)] = true;
                        result[ResourceStrings.Lookup(67928)] = ResourceStrings.Lookup(67958);
                    }
                    else
                    {
                        if (Uri.TryCreate(source.ImageUrl, UriKind.Absolute, out var parsedImageUrl)
                            && (parsedImageUrl.Scheme == Uri.UriSchemeHttp || parsedImageUrl.Scheme == Uri.UriSchemeHttps))
                        {
                            result[ResourceStrings.Lookup(68262)] = true;
                            result[ResourceStrings.Lookup(67928)] = parsedImageUrl.AbsoluteUri;
                        }
                    }
                }
                else if (model.Alignment == ShareMethod.Email)
                {
                    // The photo's bytes are embedded as Base64 after a fixed prefix. If no bytes
                    // are returned, no image keys are set.
                    byte[] heroBytes = ImageService.Instance.ReadSourceBytes(source, false);
                    if (heroBytes != null)
                    {
                        result[imageKey] = true;
                        result[imagePathKey] = ResourceStrings.Lookup(67956) + Convert.ToBase64String(heroBytes);
                    }
                }
                else if (model.Alignment == default(ShareMethod) && model.Thumbnails != ImageSize.None)
                {
                    // The large photo is used only when it exists among the recipe's photos and
                    // has a local file. Otherwise the regular photo is used if its source file is
                    // found.
                    RecipePhoto largePhoto = source.PhotoLarge != null
                        ? recipeImages.FirstOrDefault(p => p.FileName == source.PhotoLarge)
                        : null;
                    if (largePhoto != null && ImageService.Instance.FindLocalFilePath(largePhoto) != null)
                    {
                        result[imageKey] = true;
                        result[imagePathKey] = imageBaseUrl + source.Uid + separator + source.PhotoLarge;
                    }
                    else if (source.Photo != null && ImageService.Instance.FindSourceFilePath(source, false) != null)
                    {
                        result[imageKey] = true;
                        result[imagePathKey] = imageBaseUrl + source.Uid + separator + source.Photo;
                    }
                }
            }

            // This flag is false only when ThumbnailPosition is On and Display has its default
            // value.
            result[ResourceStrings.Lookup(70362)] = model.ThumbnailPosition != SyncMode.On || model.Display != default(ReminderMode);

            // In Airdrop mode each photo becomes a dictionary with its path (stored under two
            // keys), width, height and name, with a null name becoming an empty string. Other
            // modes get only a false flag for that key.
            if (model.Alignment == ShareMethod.Airdrop)
            {
                var directionImages = new List<object>();
                foreach (var img in recipeImages)
                {
                    var (width, height) = img.Dimensions;
                    var path = imageBaseUrl + img.RecipeUid + separator + img.FileName;
                    directionImages.Add(new Dictionary<string, object>
                    {
                        [ResourceStrings.Lookup(70303)] = path,
                        [ResourceStrings.Lookup(70296)] = path,
                        [ResourceStrings.Lookup(69844)] = width,
                        [ResourceStrings.Lookup(69842)] = height,
                        [ResourceStrings.Lookup(69863)] = img.Name ?? "",
                    });
                }
                result[ResourceStrings.Lookup(69791)] = JsonConvert.SerializeObject(
                    directionImages,
                    new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeHtml });
                result[ResourceStrings.Lookup(88062)] = recipeImages.Count > 0;
                result[ResourceStrings.Lookup(87946)] = Strings.PostalCodeText;
                result[ResourceStrings.Lookup(93568)] = Strings.TwitterText;
                result[ResourceStrings.Lookup(93615)] = Strings.FacebookText;
            }
            else
            {
                result[ResourceStrings.Lookup(88062)] = false;
            }

            // Auto-linking is on for Airdrop, and for the default mode only with medium
            // thumbnails. Typographic output is on for the default and Airdrop modes.
            var renderer = new DocumentRenderer();
            renderer.AutoLinks = model.Alignment == ShareMethod.Airdrop
                || (model.Alignment == default(ShareMethod) && model.Thumbnails == ImageSize.Medium);
            renderer.Typographic = model.Alignment == default(ShareMethod) || model.Alignment == ShareMethod.Airdrop;
            renderer.Attributes = model.Sections;
            renderer.References = recipeImages;
            renderer.Prefix = imageBaseUrl;

            // Every field below goes through this function, so emailStyle decides plain text or
            // HTML for all of them in one place.
            string RenderField(string text, RecipeField field)
            {
                return emailStyle
                    ? renderer.ToPlainText(text, field, false, false)
                    : renderer.ToHtml(text, field, false);
            }

            if (StringExtensions.HasContent(source.Ingredients))
            {
                result[ResourceStrings.Lookup(93278)] = true;
                result[ResourceStrings.Lookup(93436)] = Strings.NameLabelText;
                // Airdrop keeps the stored ingredients, and other modes scale them by model.Score.
                string raw = (model.Alignment == ShareMethod.Airdrop) ? source.Ingredients : source.ScaledIngredients(model.Score);
                result[ResourceStrings.Lookup(93337)] = RenderField(raw, RecipeField.Title);
            }

            if (StringExtensions.HasContent(source.Description))
            {
                result[ResourceStrings.Lookup(92491)] = true;
                result[ResourceStrings.Lookup(92203)] = Strings.ReheatText;
                result[ResourceStrings.Lookup(92377)] = RenderField(source.Description, RecipeField.Source);
            }

            if (StringExtensions.HasContent(source.Directions))
            {
                result[ResourceStrings.Lookup(91733)] = true;
                result[ResourceStrings.Lookup(95411)] = Strings.NamePlaceholderText;
                result[ResourceStrings.Lookup(95097)] = RenderField(source.Directions, RecipeField.Description);
            }

            if (StringExtensions.HasContent(source.Notes))
            {
                result[ResourceStrings.Lookup(172198)] = true;
                result[ResourceStrings.Lookup(180046)] = Strings.Notes;
                result[ResourceStrings.Lookup(180066)] = RenderField(source.Notes, RecipeField.Notes);
            }

            if (StringExtensions.HasContent(source.NutritionalInfo))
            {
                result[ResourceStrings.Lookup(179758)] = true;
                result[ResourceStrings.Lookup(176249)] = Strings.NotesLabelText;
                result[ResourceStrings.Lookup(184165)] = RenderField(source.NutritionalInfo, RecipeField.Servings);
            }

            // Stored nutrition data, looked up by the recipe uid, adds a flag. Its
            // DirectionToDictionary keys are then copied in, replacing any key already set with
            // the same name.
            var nutrients = Stores.Settings.GetSettingValue(source.Uid);
            if (nutrients != null)
            {
                result[ResourceStrings.Lookup(183374)] = true;
                foreach (var kvp in DirectionToDictionary(nutrients))
                {
                    result[kvp.Key] = kvp.Value;
                }
            }

            // The key is always present; a null elementId stores null, as RenderRecipeList and
            // RenderRecipeEmail pass.
            result[ResourceStrings.Lookup(181973)] = elementId;
            return result;
        }

        /// <summary>
        /// Formats with the invariant culture, so 12.5 is written as 12.5 even under a culture that
        /// uses a comma.
        /// </summary>
        static string InvariantFormat(System.IFormattable value) => value.ToString(null, CultureInfo.InvariantCulture);

        /// <summary>
        /// Sets page-level values, then renders each recipe with the per-recipe template and the
        /// shared partials. The concatenated output is embedded into the outer page template, which
        /// is rendered last with the same partials.
        /// </summary>
        public static string RenderRecipeList(long[] recipeIds, AppSettings model)
        {
            var data = new Dictionary<string, object>();
            data[ResourceStrings.Lookup(187804)] = model.Display != default(ReminderMode);
            data[ResourceStrings.Lookup(187786)] = model.Display == ReminderMode.Weekly;
            data[ResourceStrings.Lookup(187839)] = InvariantFormat(model.Spacing);
            // The second spacing value equals Spacing outside the default mode and 0 inside it.
            data[ResourceStrings.Lookup(187824)] = InvariantFormat(model.Alignment != default(ShareMethod) ? model.Spacing : 0.0m);
            data[ResourceStrings.Lookup(187813)] = MeasureExtensions.FormatLabel(model.Orientation, model.LabelStyle);
            data[ResourceStrings.Lookup(187483)] = GetTemplate(ResourceStrings.Lookup(187467));
            // Derives three sizes from the font: for 14 they are 14, 12 and 16.
            double fontSize = FontFamilyExtensions.GetFontSize(model.Font);
            data[ResourceStrings.Lookup(187501)] = InvariantFormat(fontSize);
            data[ResourceStrings.Lookup(187491)] = InvariantFormat(fontSize - 2d);
            data[ResourceStrings.Lookup(187414)] = InvariantFormat(fontSize + 2d);
            // Exactly one of these two keys is set, depending on whether Colors has its default
            // value.
            if (model.Colors == default)
            {
                data[ResourceStrings.Lookup(187405)] = true;
            }
            else
            {
                data[ResourceStrings.Lookup(187440)] = true;
            }
            data[ResourceStrings.Lookup(187605)] = model.ThumbnailPosition == SyncMode.Off;
            data[ResourceStrings.Lookup(187587)] = InvariantFormat(ThumbnailSizeExtensions.GetPixelWidth(model.ThumbnailSize));
            data[ResourceStrings.Lookup(187634)] = ThumbnailLayoutExtensions.GetCssClass(model.Layout);

            var partials = LoadPartials();
            var template = new StringBuilder();
            foreach (long recipeId in recipeIds)
            {
                // Recipes are rendered in the order of recipeIds and with no element id. A
                // repeated id renders that recipe twice.
                Dictionary<string, object> recipeData = TemplateModel(
                    Stores.MealGroupService.GetById(recipeId), model, null, false);
                var result = RenderTemplate(ResourceStrings.Lookup(187625), recipeData, partials);
                template.Append(result);
            }
            data[ResourceStrings.Lookup(187541)] = template.ToString();

            return RenderTemplate(ResourceStrings.Lookup(187533), data, partials);
        }

        /// <summary>
        /// Uses fresh settings with thumbnails off and email mode, and renders fields as plain text
        /// through the emailStyle flag.
        /// </summary>
        public static string RenderRecipeEmail(Recipe4 recipe)
        {
            AppSettings settings = new AppSettings();
            settings.Thumbnails = ImageSize.None;
            settings.Alignment = ShareMethod.Email;
            Dictionary<string, object> model = TemplateModel(recipe, settings, null, true);
            return RenderTemplate(ResourceStrings.Lookup(187579), model, null);
        }

        public static string RenderPrintableRecipes(long[] recipeIds, AppSettings model)
        {
            // This changes the caller's settings object, and the change remains after the call
            // returns.
            model.Thumbnails = ImageSize.None;
            var data = new Dictionary<string, object>();
            // The range's max and min are written separately. For Url measurement they are also
            // joined into one value between fixed strings, and in that mode the spacing key gets a
            // fixed string instead of the spacing number.
            var (min, max) = PortionSizeExtensions.GetRange(model.Portion);
            data[ResourceStrings.Lookup(187563)] = InvariantFormat(max);
            data[ResourceStrings.Lookup(187230)] = InvariantFormat(min);
            data[ResourceStrings.Lookup(187218)] = InvariantFormat(model.Padding);
            data[ResourceStrings.Lookup(187207)] = model.Measure == ImportSource.Clipboard;
            if (model.Measure == ImportSource.Url)
            {
                data[ResourceStrings.Lookup(184365)] = InvariantFormat(max) + ResourceStrings.Lookup(184515) + InvariantFormat(min) + ResourceStrings.Lookup(184575);
                data[ResourceStrings.Lookup(184458)] = ResourceStrings.Lookup(184511);
            }
            else
            {
                data[ResourceStrings.Lookup(184365)] = MeasureExtensions.FormatLabel(model.Orientation, model.LabelStyle);
                data[ResourceStrings.Lookup(184458)] = InvariantFormat(model.Spacing);
            }
            double fontSize = FontFamilyExtensions.GetFontSize(model.Font);
            data[ResourceStrings.Lookup(192268)] = InvariantFormat(fontSize);
            data[ResourceStrings.Lookup(192258)] = InvariantFormat(fontSize - 2d);
            data[ResourceStrings.Lookup(192477)] = InvariantFormat(fontSize + 2d);
            data[ResourceStrings.Lookup(190244)] = true;
            data[ResourceStrings.Lookup(190430)] = GetTemplate(ResourceStrings.Lookup(190429));
            data[ResourceStrings.Lookup(190452)] = GetTemplate(ResourceStrings.Lookup(190436));

            var partials = LoadPartials();
            var templateContent = new StringBuilder();
            for (int i = 0; i < recipeIds.Length; i++)
            {
                long recipeId = recipeIds[i];
                // Each recipe gets an element id of a fixed prefix plus its zero-based position,
                // so the first recipe gets the prefix followed by 0. Ids stay unique even when a
                // recipe id repeats.
                Dictionary<string, object> recipeData = TemplateModel(
                    Stores.MealGroupService.GetById(recipeId), model, ResourceStrings.Lookup(190342) + i.ToString(), false);
                var result = RenderTemplate(ResourceStrings.Lookup(190339), recipeData, partials);
                templateContent.Append(result);
            }
            data[ResourceStrings.Lookup(190383)] = templateContent.ToString();

            return RenderTemplate(ResourceStrings.Lookup(190375), data, partials);
        }

        /// <summary>
        /// On first use reads four partials, each from the fixed prefix, its name and a fixed
        /// suffix, and stores them under the bare name. Later calls return the same dictionary
        /// without reading again.
        /// </summary>
        static Dictionary<string, string> LoadPartials()
        {
            if (partialTemplates == null)
            {
                partialTemplates = new Dictionary<string, string>();
                var names = new List<string>
                {
                    ResourceStrings.Lookup(190008),
                    ResourceStrings.Lookup(189989),
                    ResourceStrings.Lookup(190171),
                    ResourceStrings.Lookup(190155),
                };
                foreach (string name in names)
                {
                    partialTemplates[name] = AppPaths.ReadResourceText(ResourceStrings.Lookup(190205) + name + ResourceStrings.Lookup(190192));
                }
            }
            return partialTemplates;
        }

        /// <summary>
        /// Passes the items straight to the template along with their count and a fixed label.
        /// </summary>
        public static string RenderGroupedList(List<Dictionary<string, string>> items)
        {
            var data = new Dictionary<string, object>
            {
                [ResourceStrings.Lookup(190186)] = Strings.OtherText,
                [ResourceStrings.Lookup(190180)] = items.Count,
                [ResourceStrings.Lookup(190104)] = items,
            };
            return RenderTemplate(ResourceStrings.Lookup(190096), data, null);
        }

        /// <summary>
        /// Flattens groups into one row list: a header row flagged true with the group name, then
        /// one row per item flagged false with its flag and name. The compact flag chooses between
        /// two templates.
        /// </summary>
        public static string RenderIngredientGroups(List<Group3> groups, string title, bool compact)
        {
            var data = new Dictionary<string, object>
            {
                [ResourceStrings.Lookup(190137)] = title,
                [ResourceStrings.Lookup(190131)] = true,
            };
            string groupKey = ResourceStrings.Lookup(190127);
            string nameKey = ResourceStrings.Lookup(189762);
            var rows = new List<Dictionary<string, object>>();
            foreach (Group3 group in groups)
            {
                rows.Add(new Dictionary<string, object> { [groupKey] = true, [nameKey] = group.Name });
                foreach (object entry in group.Items)
                {
                    var item = entry as IngredientGroup2<RecipeItem>;
                    rows.Add(new Dictionary<string, object>
                    {
                        [groupKey] = false,
                        [ResourceStrings.Lookup(189823)] = item.IsFlagged,
                        [nameKey] = item.Name,
                    });
                }
            }
            data[ResourceStrings.Lookup(189655)] = rows;
            return RenderTemplate(compact ? ResourceStrings.Lookup(189689) : ResourceStrings.Lookup(189649), data, null);
        }

        /// <summary>
        /// Only entries of the ingredient group type are kept, and names that are null or
        /// whitespace are dropped. Names salt, blank and pepper give salt and pepper joined by the
        /// fixed separator.
        /// </summary>
        public static string JoinIngredientNames(List<Group3> groups)
        {
            var names = groups
                .SelectMany<Group3, object>(g => g.Items)
                .OfType<IngredientGroup2<RecipeItem>>()
                .Select(i => i.Name)
                .Where(n => !string.IsNullOrWhiteSpace(n));
            return string.Join(ResourceStrings.Lookup(189574), names);
        }

        /// <summary>
        /// Builds the column titles, then one header row per group followed by item rows. The
        /// out-of-stock value is the inverse of InStock.
        /// </summary>
        public static string RenderIngredientsTable(List<Group3> groups, bool compact)
        {
            var data = new Dictionary<string, object>
            {
                [ResourceStrings.Lookup(189626)] = Strings.AddressText,
                [ResourceStrings.Lookup(189238)] = Strings.Quantity,
                [ResourceStrings.Lookup(189225)] = Strings.TitlePlaceholderText,
                [ResourceStrings.Lookup(189398)] = Strings.Notes,
                [ResourceStrings.Lookup(189386)] = Strings.OutOfStockText,
                [ResourceStrings.Lookup(189433)] = Strings.ShelfLifeText,
                [ResourceStrings.Lookup(189419)] = Strings.CreditsText,
            };
            string groupKey = ResourceStrings.Lookup(189409);
            var rows = new List<Dictionary<string, object>>();
            foreach (Group3 group in groups)
            {
                rows.Add(new Dictionary<string, object> { [groupKey] = true, [ResourceStrings.Lookup(189332)] = group.Name });
                foreach (object entry in group.Items)
                {
                    var item = entry as PantryItem;
                    var row = new Dictionary<string, object>
                    {
                        [groupKey] = false,
                        [ResourceStrings.Lookup(189006)] = item.Ingredient,
                        [ResourceStrings.Lookup(189050)] = item.Quantity,
                        [ResourceStrings.Lookup(189037)] = item.Notes,
                        [ResourceStrings.Lookup(188954)] = !item.InStock,
                    };
                    // The expiration date is formatted with the current culture's short date
                    // pattern. Items without a date have no such key.
                    if (item.ExpirationDate.HasValue)
                    {
                        row[ResourceStrings.Lookup(188943)] = item.ExpirationDate.Value.ToShortDateString();
                    }
                    rows.Add(row);
                }
            }
            data[ResourceStrings.Lookup(188980)] = rows;
            return RenderTemplate(compact ? ResourceStrings.Lookup(189144) : ResourceStrings.Lookup(188974), data, null);
        }

        public static string JoinIngredientLabels(List<Group3> groups)
        {
            var names = groups
                .SelectMany<Group3, object>(g => g.Items)
                .OfType<PantryItem>()
                .Select(i => i.Ingredient)
                .Where(n => !string.IsNullOrWhiteSpace(n));
            return string.Join(ResourceStrings.Lookup(189173), names);
        }

        /// <summary>
        /// The title joins a fixed label and the formatted date range between fixed strings. Each
        /// date becomes a day with its long date string and one meal row per category listing the
        /// names of that category's entries.
        /// </summary>
        public static string RenderMealPlan(List<MealPlanEntry> entries, bool compact)
        {
            var data = new Dictionary<string, object>
            {
                [ResourceStrings.Lookup(189171)] = Strings.BatterText + ResourceStrings.Lookup(189165) + MealPlanEntry.FormatDateRange(entries) + ResourceStrings.Lookup(189160),
            };
            var days = new List<Dictionary<string, object>>();
            // The casts expect DateTime keys whose values are ordered dictionaries mapping
            // categories to entry lists, and they throw InvalidCastException for any other shape.
            // Days and categories follow the registry's enumeration order.
            foreach (DictionaryEntry dayEntry in CategoryRegistry.Instance.GroupByDateAndCategory(entries))
            {
                DateTime date = (DateTime)dayEntry.Key;
                var byCategory = (OrderedDictionary)dayEntry.Value;
                var day = new Dictionary<string, object> { [ResourceStrings.Lookup(189158)] = date.ToLongDateString() };
                var meals = new List<Dictionary<string, object>>();
                foreach (DictionaryEntry mealEntry in byCategory)
                {
                    var category = (ApiResponse)mealEntry.Key;
                    var mealEntries = (List<MealPlanEntry>)mealEntry.Value;
                    meals.Add(new Dictionary<string, object>
                    {
                        [ResourceStrings.Lookup(189155)] = category.DisplayName,
                        [ResourceStrings.Lookup(189084)] = MealPlanEntry.JoinDisplayNames(mealEntries),
                    });
                }
                day[ResourceStrings.Lookup(189076)] = meals;
                days.Add(day);
            }
            data[ResourceStrings.Lookup(189067)] = days;
            return RenderTemplate(compact ? ResourceStrings.Lookup(189115) : ResourceStrings.Lookup(189060), data, null);
        }

        /// <summary>
        /// Each group becomes one numbered step holding its entries. An entry whose category does
        /// not resolve shows Strings.None as its category name.
        /// </summary>
        public static string RenderInstructionSteps(MealPlan plan, List<Group3> groups, bool compact)
        {
            var data = new Dictionary<string, object>
            {
                [ResourceStrings.Lookup(189093)] = plan.Name,
                [ResourceStrings.Lookup(188757)] = plan.Notes,
            };
            var steps = new List<Dictionary<string, object>>();
            for (int i = 0; i < groups.Count; i++)
            {
                Group3 group = groups[i];
                var step = new Dictionary<string, object>();
                // Step numbers start at 1, so the first group is formatted with 1.
                step[ResourceStrings.Lookup(188745)] = string.Format(Strings.CityText, i + 1);
                var items = new List<Dictionary<string, object>>();
                foreach (object entry in group.Items)
                {
                    var planEntry = entry as MealPlanEntry2;
                    ApiResponse category = CategoryRegistry.Instance.ResolveCategory(planEntry);
                    items.Add(new Dictionary<string, object>
                    {
                        [ResourceStrings.Lookup(188741)] = category?.DisplayName ?? Strings.None,
                        [ResourceStrings.Lookup(188798)] = planEntry.DisplayName,
                    });
                }
                step[ResourceStrings.Lookup(188795)] = items;
                steps.Add(step);
            }
            data[ResourceStrings.Lookup(188782)] = steps;
            return RenderTemplate(compact ? ResourceStrings.Lookup(188698) : ResourceStrings.Lookup(188772), data, null);
        }

        /// <summary>
        /// JsonConvert.ToString yields a quoted, escaped JSON string literal; null is mapped to an
        /// empty string first, so it becomes a pair of quotes instead of null.
        /// </summary>
        internal static string ToJsonString(string value)
        {
            return JsonConvert.ToString(value ?? "");
        }

        /// <summary>
        /// Returns one of two fixed strings, the first for false and the second for true.
        /// </summary>
        internal static string BoolToLiteral(bool value)
        {
            if (!value)
            {
                return ResourceStrings.Lookup(188674);
            }
            return ResourceStrings.Lookup(188720);
        }
    }
}
