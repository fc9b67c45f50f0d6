/*
 * A value-type filter of three optional keys and an optional servings range, compared field by
 * field, with two nulls counting as equal.
 */
using System;

namespace Recipes
{
    public struct NutritionFilter : IEquatable<NutritionFilter>
    {
        public long? KeyOne;

        public long? KeyTwo;

        public long? KeyThree;

        public double? ServingsMin;

        public double? ServingsMax;

        public bool Equals(NutritionFilter other)
        {
            if (KeyOne == other.KeyOne && KeyTwo == other.KeyTwo && KeyThree == other.KeyThree && ServingsMin == other.ServingsMin)
            {
                return ServingsMax == other.ServingsMax;
            }
            return false;
        }

        public override bool Equals(object? obj)
        {
            if (!(obj is NutritionFilter filter))
            {
                return false;
            }
            return Equals(filter);
        }

        /// <summary>
        /// Hashes the same five fields through a value tuple, so filters that are Equals also share
        /// a hash code.
        /// </summary>
        public override int GetHashCode()
        {
            return (KeyOne, KeyTwo, KeyThree, ServingsMin, ServingsMax).GetHashCode();
        }
    }
}
