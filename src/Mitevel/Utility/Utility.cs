using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DG.Tweening;
using UnityEngine;
using Mitevel.Basics;

namespace Mitevel.Utility
{
    /// <summary>
    /// Static helpers: tweens, number lists and distributions, and the reading of string
    /// parameters. A string parameter is written "name=value" (a position or vector as
    /// "x,y"); one that is missing or that can't be read gives the type's default value.
    /// </summary>
    public static class Utility
    {
        #region Tweens
        /// <summary>
        /// Kills the tween if it is still running; a null or finished tween is left alone.
        /// </summary>
        public static void TryKillTween(this Tween tween)
        {
            if (tween.IsActive())
            {
                tween.Kill();
            }
        }
        #endregion

        #region Calls
        /// <summary>
        /// Calls action after delay seconds of game time, on a coroutine of owner; it is dropped if
        /// owner's object is deactivated or destroyed first.
        /// </summary>
        public static void Invoke(MonoBehaviour owner, System.Action action, float delay)
        {
            owner.StartCoroutine(InvokeRoutine(action, delay));
        }

        private static IEnumerator InvokeRoutine(System.Action action, float delay)
        {
            yield return new WaitForSeconds(delay);
            action();
        }
        #endregion

        #region Numbers
        /// <summary>
        /// The index of the first smallest value.
        /// </summary>
        public static int GetSmallestNumberIndex(IList<long> values)
        {
            int index = 0;
            for (int i = 1; i < values.Count; i++)
            {
                if (values[i] < values[index])
                {
                    index = i;
                }
            }
            return index;
        }

        /// <summary>
        /// The index of the first highest value.
        /// </summary>
        public static int GetHighestNumberIndex(IList<long> values)
        {
            int index = 0;
            for (int i = 1; i < values.Count; i++)
            {
                if (values[i] > values[index])
                {
                    index = i;
                }
            }
            return index;
        }

        /// <summary>
        /// 1 + factor + factor^2 + ... + factor^(count - 1): factor 2 and count 3 give 7.
        /// </summary>
        public static float SumOfAllPowersUpTo(float factor, int count)
        {
            float sum = 0f;
            for (int i = 0; i < count; i++)
            {
                sum += Mathf.Pow(factor, i);
            }
            return sum;
        }

        /// <summary>
        /// Splits total into count values that grow by an even step from first, rounded so that
        /// they add up to total: count 4, total 80 and first 10 give 10, 17, 23, 30. A single
        /// value gets the whole total.
        /// </summary>
        public static int[] IncreasingDistribution(int count, int total, int first)
        {
            int[] values = new int[count];
            if (count == 0)
            {
                return values;
            }
            if (count == 1)
            {
                values[0] = total;
                return values;
            }

            float step = 2f * (total - count * first) / (count * (count - 1));
            int distributed = 0;
            for (int i = 0; i < count; i++)
            {
                // Each value is the rounded running total minus what is already given, so the
                // rounding never adds up to more or less than total.
                int runningTotal = Mathf.RoundToInt((i + 1) * first + step * i * (i + 1) / 2f);
                values[i] = runningTotal - distributed;
                distributed = runningTotal;
            }
            return values;
        }

        /// <summary>
        /// The point halfway between two grid positions, in grid coordinates.
        /// </summary>
        public static Vector2 GetAveragePosition(Position2D a, Position2D b)
        {
            return new Vector2((a.x + b.x) / 2f, (a.y + b.y) / 2f);
        }
        #endregion

        #region String parameters
        public static string StringFromStringParam(string name, string[] stringParams)
        {
            return FindStringParam(name, stringParams) ?? "";
        }

        public static int IntFromStringParam(string name, string[] stringParams)
        {
            int.TryParse(FindStringParam(name, stringParams), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value);
            return value;
        }

        public static float FloatFromStringParam(string name, string[] stringParams)
        {
            float.TryParse(FindStringParam(name, stringParams), NumberStyles.Float, CultureInfo.InvariantCulture, out float value);
            return value;
        }

        public static bool BoolFromStringParam(string name, string[] stringParams)
        {
            bool.TryParse(FindStringParam(name, stringParams), out bool value);
            return value;
        }

        public static T EnumFromStringParam<T>(string name, string[] stringParams) where T : struct, Enum
        {
            Enum.TryParse(FindStringParam(name, stringParams), true, out T value);
            return value;
        }

        /// <summary>
        /// Position2D.invalid when the parameter is missing or is not "x,y".
        /// </summary>
        public static Position2D PosFromStringParam(string name, string[] stringParams)
        {
            float[] values = ParseTwoNumbers(FindStringParam(name, stringParams));
            return values == null ? Position2D.invalid : new Position2D((int)values[0], (int)values[1]);
        }

        public static Vector2 Vector2FromStringParam(string name, string[] stringParams)
        {
            float[] values = ParseTwoNumbers(FindStringParam(name, stringParams));
            return values == null ? Vector2.zero : new Vector2(values[0], values[1]);
        }

        /// <summary>
        /// Parses an enum name, ignoring case; throws if the text names no value of T.
        /// </summary>
        public static T ParseEnum<T>(this string value) where T : struct, Enum
        {
            return Enum.Parse<T>(value, true);
        }

        /// <summary>
        /// The text after "name=" in the first parameter that starts so, or null.
        /// </summary>
        private static string FindStringParam(string name, string[] stringParams)
        {
            string prefix = name + "=";
            string param = stringParams?.FirstOrDefault(x => x != null && x.StartsWith(prefix));
            return param?.Substring(prefix.Length).Trim();
        }

        private static float[] ParseTwoNumbers(string text)
        {
            string[] parts = text?.Split(',');
            if (parts == null || parts.Length != 2
                || !float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float first)
                || !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float second))
            {
                return null;
            }
            return new[] { first, second };
        }
        #endregion
    }
}
