/*
 * Holds one lazily built, process-wide engine that loads a manifest, a tokenizer, an ONNX model
 * and a food database from the application's base folder. It wires them into a parser, a food
 * index and a recipe analyzer. If any load step throws, the error is logged and the engine stays
 * unavailable, so MatchIngredient returns null and SuggestIngredients returns an empty list. Calls
 * into the analyzer or the index run under one shared lock. ComputeNutrition and ParseFdcId are
 * static helpers: one turns a linked recipe into rounded per-quantity nutrient values, and the
 * other reads a food id from text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Paprika.Shared.Nutrition;

namespace Recipes
{
    /// <summary>
    /// The loaded ingredient-linking model, shared as a single instance. When the model or its
    /// files can't be loaded the engine stays unavailable: every lookup below then returns
    /// nothing, so editing still works, just without nutrition for those ingredients.
    /// </summary>
    public sealed class NutritionEngine
    {
        private const string ManifestFileName = "model-manifest.json";
        private const string VocabFileName = "vocab.txt";
        private const string TokenizerFileName = "tokenizer.json";
        private const string ModelFileName = "paprika-ingredient-v5-int8.onnx";
        private const string DatabaseFileName = "paprika-usda.sqlite";

        /// <summary>
        /// ExecutionAndPublication runs the constructor at most once, even when several threads ask
        /// for the instance at the same time. Because the constructor catches its own failures, an
        /// unavailable engine is cached and loading is not retried.
        /// </summary>
        private static readonly Lazy<NutritionEngine> LazyInstance =
            new Lazy<NutritionEngine>(() => new NutritionEngine(), LazyThreadSafetyMode.ExecutionAndPublication);

        // Food item codes mapped to the nutrient they carry.
        private static readonly Dictionary<string, NutritionField> FieldsByCode = new Dictionary<string, NutritionField>
        {
            [ResourceStrings.Lookup(51340)] = NutritionField.Calories,
            [ResourceStrings.Lookup(51386)] = NutritionField.TotalFat,
            [ResourceStrings.Lookup(50708)] = NutritionField.SaturatedFat,
            [ResourceStrings.Lookup(56186)] = NutritionField.TransFat,
            [ResourceStrings.Lookup(56171)] = NutritionField.Fiber,
            [ResourceStrings.Lookup(56093)] = NutritionField.Sugar,
            [ResourceStrings.Lookup(56082)] = NutritionField.Protein,
            [ResourceStrings.Lookup(56065)] = NutritionField.VitaminA,
            [ResourceStrings.Lookup(56115)] = NutritionField.VitaminC,
            [ResourceStrings.Lookup(56100)] = NutritionField.Calcium,
            [ResourceStrings.Lookup(56281)] = NutritionField.Iron,
            [ResourceStrings.Lookup(56270)] = NutritionField.Potassium,
            [ResourceStrings.Lookup(56257)] = NutritionField.Magnesium,
            [ResourceStrings.Lookup(55978)] = NutritionField.Zinc,
            [ResourceStrings.Lookup(55623)] = NutritionField.Water,
        };

        private readonly FoodIndex _index;
        private readonly RecipeAnalyzer _analyzer;
        /// <summary>
        /// Serialises every use of the analyzer and the index, because all callers share the single
        /// instance.
        /// </summary>
        private readonly object _modelLock = new object();

        public static NutritionEngine Instance => LazyInstance.Value;

        /// <summary>True when the ingredient-linking model loaded (every lookup below no-ops otherwise).</summary>
        public bool IsAvailable => _analyzer != null;

        private NutritionEngine()
        {
            // Every file is resolved inside ModelFolder, and the tokenizer, model and parser are
            // all built from the same manifest.
            try
            {
                string dir = ModelFolder();
                ModelManifest manifest = ModelManifest.Load(Path.Combine(dir, ManifestFileName));
                WordPieceTokenizer tokenizer = WordPieceTokenizer.LoadFromPaths(
                    Path.Combine(dir, VocabFileName),
                    Path.Combine(dir, TokenizerFileName),
                    manifest);
                OnnxNutritionModel model = new OnnxNutritionModel(
                    Path.Combine(dir, ModelFileName),
                    manifest);
                NutritionLineParser parser = new NutritionLineParser(tokenizer, model, manifest);
                _index = new FoodIndex(Path.Combine(dir, DatabaseFileName), 0.64f, 0.08f, 100, "Ingredient nutrition linker");
                _analyzer = new RecipeAnalyzer(parser, _index, null, 10);
            }
            catch (Exception ex)
            {
                TraceLog.LogError("RecipeEditor: nutrition linking unavailable", ex);
                // Both fields are cleared, because IsAvailable and MatchIngredient test _analyzer
                // while SuggestIngredients tests _index.
                _index = null;
                _analyzer = null;
            }
        }

        /// <summary>
        /// Links one ingredient line under the user's current overrides. Null when
        /// the ingredient doesn't link or the model isn't ready.
        /// </summary>
        public RecipeAnalysisResult MatchIngredient(string ingredientText, double quantity, RecipeOverrideState overrides = null)
        {
            if (_analyzer == null || string.IsNullOrWhiteSpace(ingredientText))
            {
                return null;
            }

            // The input is converted to plain text first; if nothing but whitespace is left, the
            // method returns null without touching the model.
            string normalized = new DocumentRenderer().ToPlainText(ingredientText, RecipeField.Title, true, true);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return null;
            }

            // A zero or negative quantity is treated as 1, so -2 becomes 1.0m in the draft.
            RecipeDraft draft = new RecipeDraft(normalized, (decimal)(quantity > 0 ? quantity : 1.0), null, overrides);
            try
            {
                lock (_modelLock)
                {
                    return _analyzer.Analyze(draft);
                }
            }
            catch (Exception ex)
            {
                // Analysis failures are logged and reported as "no link" instead of propagating to
                // the editor.
                TraceLog.LogError("RecipeEditor: ingredient link failed", ex);
                return null;
            }
        }

        /// <summary>
        /// Builds the per-serving nutrient values from a linked recipe, taking the midpoint of each
        /// item's range. Null when no item carries a known nutrient. Calories are rounded to whole
        /// numbers, everything else to 2 dp.
        /// </summary>
        public static NutrientSet ComputeNutrition(Recipe recipe, double quantity)
        {
            if (recipe == null)
            {
                return null;
            }

            // Same clamp as MatchIngredient: a non-positive quantity divides by 1.
            decimal q = (decimal)(quantity > 0 ? quantity : 1.0);
            NutrientSet result = new NutrientSet();
            foreach (FoodItem item in recipe.Ingredients)
            {
                // Items whose code has no mapped nutrient are skipped rather than rejected.
                if (!FieldsByCode.TryGetValue(item.Code, out NutritionField field))
                {
                    continue;
                }

                double raw = (double)((item.Calories + item.Protein) / 2m / q);
                // Calories round to whole numbers and other fields to 2 dp, halves away from zero:
                // a raw 123.455 gives 123 for calories and 123.46 for any other field.
                result.SetValue(field, field == NutritionField.Calories
                    ? Math.Round(raw, MidpointRounding.AwayFromZero)
                    : Math.Round(raw * 100, MidpointRounding.AwayFromZero) / 100);
            }

            // Returns null rather than an empty set when no item mapped to a nutrient.
            return result.NutrientValues.Count != 0 ? result : null;
        }

        /// <summary>
        /// Like-ingredient suggestions for the "suggest another" menu.
        /// </summary>
        public IReadOnlyList<Food> SuggestIngredients(string ingredientText, int limit = 25)
        {
            string clean = ingredientText?.Trim();
            // Null or whitespace-only text trims to null or empty and returns no suggestions.
            if (_index == null || string.IsNullOrEmpty(clean))
            {
                return Array.Empty<Food>();
            }

            Ingredient2 probe = new Ingredient2(0, clean, Array.Empty<int>(), Array.Empty<MeasuredItem>(), Array.Empty<IngredientSpan>(), Array.Empty<IngredientSpan>(), Array.Empty<IngredientSpan>(), 1.0f);
            try
            {
                lock (_modelLock)
                {
                    // The limit is clamped to 1..50, so 0 asks for 1 match and 80 asks for 50.
                    return _index
                        .Link(probe, Math.Min(Math.Max(limit, 1), 50))
                        .Matches
                        .Select(candidate => candidate.Food)
                        .ToList();
                }
            }
            catch (Exception ex)
            {
                TraceLog.LogError("RecipeEditor: ingredient suggestions failed", ex);
                return Array.Empty<Food>();
            }
        }

        /// <summary>
        /// Parses a food id, with or without its prefix. Null when absent or unparseable.
        /// </summary>
        public static int? ParseFdcId(string annotation)
        {
            if (annotation == null)
            {
                return null;
            }

            string prefix = ResourceStrings.Lookup(38084);
            // When the text starts with the prefix, the first four characters are dropped;
            // otherwise the whole text is parsed.
            string token = annotation.StartsWith(prefix, StringComparison.Ordinal) ? annotation.Substring(4) : annotation;
            // NumberStyles.None accepts digits only, so "-5", " 12" and "1,000" return null, as do
            // values beyond int range.
            return int.TryParse(token, NumberStyles.None, CultureInfo.InvariantCulture, out int id) ? id : (int?)null;
        }

        private static string ModelFolder()
        {
            // All model and database files are read directly from the application's base path.
            return AppPaths.BaseFilePath;
        }
    }
}
