/*
 * Serializable pair of integer bounds, which can also be built from a float Range by rounding both
 * ends.
 */
using System;
using UnityEngine;

namespace DrateLix.Structures
{
    [Serializable]
    public struct IntRange
    {
        public int min;
        public int max;

        public IntRange(int min, int max)
        {
            this.min = min;
            this.max = max;
        }

        /// <summary>
        /// Mathf.RoundToInt rounds halves to even, so a Range of 0.5 to 2.5 gives 0 to 2.
        /// </summary>
        public IntRange(Range range) : this(Mathf.RoundToInt(range.min), Mathf.RoundToInt(range.max))
        {
        }
    }
}
