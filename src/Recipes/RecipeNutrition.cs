/*
 * Stores one recipe's nutrition as a flat row of nullable nutrient columns plus serving details
 * and a version, and converts it to and from other forms. GetNutrient and SetNutrient route a
 * NutritionField to its column with the same pairing. The Nutrients property loops over
 * IngredientUnits.AllUnits with these two methods to build or apply a NutrientSet, the dictionary
 * form that holds only fields with values. ToValueMap flattens the row into a map keyed by
 * IngredientUnits.GetName, and FromJson reads those same keys from a JSON object back into a
 * NutrientSet plus a separate version number. HasData, and through it ToValueMap, depends on
 * NutrientSet.IsEmpty.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json.Linq;

namespace Recipes
{
    public class RecipeNutrition : ModelBase
    {
        public const int SchemaVersion = 2;

        private string recipeUid;

        private double? calories;

        private double? totalFat;

        private double? saturatedFat;

        private double? transFat;

        private double? polyunsaturatedFat;

        private double? monounsaturatedFat;

        private double? cholesterol;

        private double? sodium;

        private double? totalCarbohydrate;

        private double? dietaryFiber;

        private double? totalSugars;

        private double? addedSugars;

        private double? protein;

        private double? vitaminD;

        private double? calcium;

        private double? iron;

        private double? potassium;

        private string servingSize;

        private double? servingGrams;

        private double? servings;

        private string overrides;

        /// <summary>
        /// Nullable version; ToValueMap writes 0 when it is null, and FromJson returns the version
        /// separately instead of storing it on a NutrientSet.
        /// </summary>
        private long? version;

        /// <summary>
        /// Stored in the recipe_uid column; neither Nutrients nor ToValueMap includes it.
        /// </summary>
        [Column("recipe_uid")]
        public string RecipeUid
        {
            get
            {
                return recipeUid;
            }
            set
            {
                recipeUid = value;
            }
        }

        /// <summary>
        /// Each nutrient column is nullable, and null means no value: the Nutrients getter turns it
        /// into an absent key rather than a zero.
        /// </summary>
        [Column("calories")]
        public double? Calories
        {
            get
            {
                return calories;
            }
            set
            {
                calories = value;
            }
        }

        [Column("total_fat")]
        public double? TotalFat
        {
            get
            {
                return totalFat;
            }
            set
            {
                totalFat = value;
            }
        }

        [Column("saturated_fat")]
        public double? SaturatedFat
        {
            get
            {
                return saturatedFat;
            }
            set
            {
                saturatedFat = value;
            }
        }

        [Column("trans_fat")]
        public double? TransFat
        {
            get
            {
                return transFat;
            }
            set
            {
                transFat = value;
            }
        }

        [Column("polyunsaturated_fat")]
        public double? PolyunsaturatedFat
        {
            get
            {
                return polyunsaturatedFat;
            }
            set
            {
                polyunsaturatedFat = value;
            }
        }

        [Column("monounsaturated_fat")]
        public double? MonounsaturatedFat
        {
            get
            {
                return monounsaturatedFat;
            }
            set
            {
                monounsaturatedFat = value;
            }
        }

        [Column("cholesterol")]
        public double? Cholesterol
        {
            get
            {
                return cholesterol;
            }
            set
            {
                cholesterol = value;
            }
        }

        [Column("sodium")]
        public double? Sodium
        {
            get
            {
                return sodium;
            }
            set
            {
                sodium = value;
            }
        }

        [Column("total_carbohydrate")]
        public double? TotalCarbohydrate
        {
            get
            {
                return totalCarbohydrate;
            }
            set
            {
                totalCarbohydrate = value;
            }
        }

        [Column("dietary_fiber")]
        public double? DietaryFiber
        {
            get
            {
                return dietaryFiber;
            }
            set
            {
                dietaryFiber = value;
            }
        }

        [Column("total_sugars")]
        public double? TotalSugars
        {
            get
            {
                return totalSugars;
            }
            set
            {
                totalSugars = value;
            }
        }

        [Column("added_sugars")]
        public double? AddedSugars
        {
            get
            {
                return addedSugars;
            }
            set
            {
                addedSugars = value;
            }
        }

        [Column("protein")]
        public double? Protein
        {
            get
            {
                return protein;
            }
            set
            {
                protein = value;
            }
        }

        [Column("vitamin_d")]
        public double? VitaminD
        {
            get
            {
                return vitaminD;
            }
            set
            {
                vitaminD = value;
            }
        }

        [Column("calcium")]
        public double? Calcium
        {
            get
            {
                return calcium;
            }
            set
            {
                calcium = value;
            }
        }

        [Column("iron")]
        public double? Iron
        {
            get
            {
                return iron;
            }
            set
            {
                iron = value;
            }
        }

        [Column("potassium")]
        public double? Potassium
        {
            get
            {
                return potassium;
            }
            set
            {
                potassium = value;
            }
        }

        /// <summary>
        /// Custom serving size text. A value of <see langword="null"/> indicates Paprika's auto-generated serving size will be displayed.
        /// </summary>
        [Column("serving_size")]
        public string ServingSize
        {
            get
            {
                return servingSize;
            }
            // No normalization happens here; only the Nutrients setter turns blank text into null
            // before storing it.
            set
            {
                servingSize = value;
            }
        }

        [Column("serving_grams")]
        public double? ServingGrams
        {
            get
            {
                return servingGrams;
            }
            set
            {
                servingGrams = value;
            }
        }

        /// <summary>
        /// The number of servings this recipe contains.
        /// </summary>
        [Column("servings")]
        public double? Servings
        {
            get
            {
                return servings;
            }
            set
            {
                servings = value;
            }
        }

        /// <summary>
        /// A JSON object property bag indicating serving size overrides to apply when this nutrition value is populated.<br/>
        /// Schema: {"serving_size": "value", "servings": number, "serving_grams": number}
        /// </summary>
        [Column("overrides")]
        public string Overrides
        {
            get
            {
                return this.overrides;
            }
            set
            {
                this.overrides = value;
            }
        }

        [Column("version")]
        public long? Version
        {
            get
            {
                return this.version;
            }
            set
            {
                this.version = value;
            }
        }

        /// <summary>
        /// Routes a NutritionField to its backing column; SetNutrient uses the same field-to-column
        /// pairing, so a value written through one is read back by the other.
        /// </summary>
        public double? GetNutrient(NutritionField field)
        {
            switch (field)
            {
                case NutritionField.Calories:
                    return Calories;

                case NutritionField.TotalFat:
                    return TotalFat;

                case NutritionField.SaturatedFat:
                    return SaturatedFat;

                case NutritionField.TransFat:
                    return TransFat;

                case NutritionField.Sodium:
                    return PolyunsaturatedFat;

                case NutritionField.Carbohydrates:
                    return MonounsaturatedFat;

                case NutritionField.Fiber:
                    return Cholesterol;

                case NutritionField.Sugar:
                    return Sodium;

                case NutritionField.Protein:
                    return TotalCarbohydrate;

                case NutritionField.VitaminA:
                    return DietaryFiber;

                case NutritionField.VitaminC:
                    return TotalSugars;

                case NutritionField.Calcium:
                    return AddedSugars;

                case NutritionField.Iron:
                    return Protein;

                case NutritionField.Potassium:
                    return VitaminD;

                case NutritionField.Magnesium:
                    return Calcium;

                case NutritionField.Zinc:
                    return Iron;

                case NutritionField.Water:
                    return Potassium;

                // A field outside the 17 listed cases throws ArgumentOutOfRangeException instead
                // of returning null.
                default:
                    throw new ArgumentOutOfRangeException(ResourceStrings.Lookup(405));
            }
        }

        /// <summary>
        /// Writing null clears the column, which is how the Nutrients setter removes a field that
        /// the incoming set lacks.
        /// </summary>
        public void SetNutrient(NutritionField field, double? value)
        {
            switch (field)
            {
                case NutritionField.Calories:
                    Calories = value;
                    break;

                case NutritionField.TotalFat:
                    TotalFat = value;
                    break;

                case NutritionField.SaturatedFat:
                    SaturatedFat = value;
                    break;

                case NutritionField.TransFat:
                    TransFat = value;
                    break;

                case NutritionField.Sodium:
                    PolyunsaturatedFat = value;
                    break;

                case NutritionField.Carbohydrates:
                    MonounsaturatedFat = value;
                    break;

                case NutritionField.Fiber:
                    Cholesterol = value;
                    break;

                case NutritionField.Sugar:
                    Sodium = value;
                    break;

                case NutritionField.Protein:
                    TotalCarbohydrate = value;
                    break;

                case NutritionField.VitaminA:
                    DietaryFiber = value;
                    break;

                case NutritionField.VitaminC:
                    TotalSugars = value;
                    break;

                case NutritionField.Calcium:
                    AddedSugars = value;
                    break;

                case NutritionField.Iron:
                    Protein = value;
                    break;

                case NutritionField.Potassium:
                    VitaminD = value;
                    break;

                case NutritionField.Magnesium:
                    Calcium = value;
                    break;

                case NutritionField.Zinc:
                    Iron = value;
                    break;

                case NutritionField.Water:
                    Potassium = value;
                    break;

                // Unlisted fields throw here too, with "field" as the exception's parameter name.
                default:
                    throw new ArgumentOutOfRangeException("field");
            }
        }

        /// <summary>
        /// Each read builds a new NutrientSet, so changes made to the returned set are not stored
        /// until it is assigned back through the setter.
        /// </summary>
        public NutrientSet Nutrients
        {
            get
            {
                NutrientSet nutrients = new NutrientSet()
                {
                    ServingSize = ServingSize,
                    ServingGrams = ServingGrams,
                    Servings = Servings,
                    Overrides = this.Overrides
                };
                // Only fields in IngredientUnits.AllUnits are copied, and SetValue drops null
                // columns, so the set holds just the fields that have values.
                foreach (NutritionField field in IngredientUnits.AllUnits)
                {
                    nutrients.SetValue(field, GetNutrient(field));
                }
                return nutrients;
            }
            set
            {
                // Every field in AllUnits is written, so a field missing from the incoming set
                // clears its column instead of keeping the old value; assigning null throws
                // NullReferenceException.
                foreach (NutritionField field in IngredientUnits.AllUnits)
                {
                    SetNutrient(field, value.GetValue(field));
                }
                // Blank serving size and overrides are stored as null, so passing "  " through the
                // setter leaves the column null.
                ServingSize = (string.IsNullOrWhiteSpace(value.ServingSize) ? null : value.ServingSize);
                ServingGrams = value.ServingGrams;
                Servings = value.Servings;
                this.Overrides = (string.IsNullOrWhiteSpace(value.Overrides) ? null : value.Overrides);
            }
        }

        /// <summary>
        /// Builds a full NutrientSet on every call; Servings, Overrides and Version alone do not
        /// count as data, because IsEmpty ignores them.
        /// </summary>
        public bool HasData => !Nutrients.IsEmpty;

        /// <summary>
        /// Returns null when there is no data. Otherwise it returns a map keyed by
        /// IngredientUnits.GetName for each field, plus the serving keys and version, which are the
        /// same keys FromJson reads.
        /// </summary>
        public Dictionary<string, object?>? ToValueMap()
        {
            Dictionary<string, object?> result;
            // Checked first, so a record holding only servings or overrides produces no map at
            // all.
            if (!HasData)
            {
                result = null;
            }
            else
            {
                Dictionary<string, object?> values = new Dictionary<string, object?>();
                foreach (NutritionField field in IngredientUnits.AllUnits)
                {
                    // Fields without a value still get a key mapped to null, so a returned map
                    // carries every name in AllUnits.
                    values[IngredientUnits.GetName(field)!] = GetNutrient(field);
                }
                // Blank text is written as null, matching how the Nutrients setter stores it.
                values["serving_size"] = (string.IsNullOrWhiteSpace(ServingSize) ? null : ServingSize);
                values["serving_grams"] = ServingGrams;
                values["servings"] = Servings;
                values["overrides"] = (string.IsNullOrWhiteSpace(this.Overrides) ? null : this.Overrides);
                // A missing version is sent as 0, the same value FromJson reports when no numeric
                // version is present.
                values["version"] = (this.Version ?? ((long)0L));
                result = values;
            }
            return result;
        }

        /// <summary>
        /// Any token that is not a JSON object, including a null reference, yields an empty set and
        /// version 0.
        /// </summary>
        public static NutrientSet FromJson(JToken token, out long version)
        {
            NutrientSet nutrients = new NutrientSet();
            version = 0L;
            if (token is JObject jObject)
            {
                foreach (NutritionField field in IngredientUnits.AllUnits)
                {
                    // A missing or non-numeric property reads as null, and SetValue then leaves
                    // that field out of the set.
                    nutrients.SetValue(field, ReadDouble(jObject[IngredientUnits.GetName(field)]));
                }
                // Text is read only from JSON strings and kept as given, so blank text is not
                // turned into null here.
                nutrients.ServingSize = ReadString(jObject["serving_size"]);
                nutrients.ServingGrams = ReadDouble(jObject["serving_grams"]);
                nutrients.Servings = ReadDouble(jObject["servings"]);
                nutrients.Overrides = ReadString(jObject["overrides"]);
                // The version may arrive as an integer or a float; the cast truncates toward zero,
                // so 3.9 becomes 3.
                if (ReadDouble(jObject["version"]) is double value)
                {
                    version = (long)value;
                }
            }
            return nutrients;
        }

        /// <summary>
        /// Accepts only Integer and Float tokens; a numeric string such as "12" or a JSON null
        /// yields null, with no attempt to parse it.
        /// </summary>
        private static double? ReadDouble(JToken? token)
        {
            double? result;
            if (token != null && (token.Type == JTokenType.Integer || token.Type == JTokenType.Float))
            {
                // Integer tokens convert to double, so 5 becomes 5.0.
                result = token.Value<double>();
            }
            else
            {
                double? none = new double?();
                result = none;
            }
            return result;
        }

        /// <summary>
        /// Only String tokens are read; numbers, booleans and JSON null give null.
        /// </summary>
        private static string? ReadString(JToken? token)
        {
            string result;
            if (token != null && token.Type == JTokenType.String)
            {
                result = token.Value<string>();
            }
            else
            {
                result = null;
            }
            return result;
        }
    }
}
