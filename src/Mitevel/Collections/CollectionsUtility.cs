using System;
using System.Collections.Generic;
using System.Linq;

namespace Mitevel.Collections
{
    /// <summary>
    /// Helpers on collections and enums, callable as extension methods or statically.
    /// Random picks go through UnityEngine.Random, so they follow its seed.
    /// </summary>
    public static class CollectionsUtility
    {
        /// <summary>
        /// True for a null or empty list, dictionary, array, sequence or string.
        /// </summary>
        public static bool NullOrEmpty<T>(this IEnumerable<T> collection)
        {
            return collection == null || !collection.Any();
        }

        /// <summary>
        /// A random element, or default (null for classes) when the list is null or empty.
        /// </summary>
        public static T GetRandom<T>(this IList<T> list)
        {
            if (list == null || list.Count == 0)
            {
                return default;
            }
            return list[UnityEngine.Random.Range(0, list.Count)];
        }

        public static TKey GetRandomKey<TKey, TValue>(this IDictionary<TKey, TValue> dictionary)
        {
            return dictionary.Keys.ToList().GetRandom();
        }

        /// <summary>
        /// Shuffles the list in place.
        /// </summary>
        public static void Shuffle<T>(this IList<T> list)
        {
            for (int i = list.Count - 1; i > 0; i--)
            {
                list.Swap(i, UnityEngine.Random.Range(0, i + 1));
            }
        }

        /// <summary>
        /// The sum, held at int.MaxValue or int.MinValue instead of overflowing; 0 for a null list.
        /// </summary>
        public static int SafeIntSum(this IEnumerable<int> values)
        {
            if (values == null)
            {
                return 0;
            }
            long sum = values.Sum(x => (long)x);
            return (int)Math.Clamp(sum, int.MinValue, int.MaxValue);
        }

        public static T[] GetValues<T>() where T : struct, Enum
        {
            return (T[])Enum.GetValues(typeof(T));
        }

        /// <summary>
        /// One of the enum's single-bit values, at random, other than its lowest value: the none value of the game's
        /// flags enums (MapRoom.Exits.NONE is 1, not 0).
        /// </summary>
        public static T GetRandomEnumFlagsValue<T>() where T : struct, Enum
        {
            return GetValues<T>().Skip(1).Where(x => IsSingleFlag(Convert.ToInt64(x))).ToList().GetRandom();
        }

        private static bool IsSingleFlag(long value)
        {
            return value > 0 && (value & (value - 1)) == 0;
        }
    }
}
