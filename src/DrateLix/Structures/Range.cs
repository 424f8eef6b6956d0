/*
 * Serializable float bounds with their midpoint.
 */
using System;

namespace DrateLix.Structures
{
    [Serializable]
    public struct Range
    {
        public float min;
        public float max;

        public Range(float min, float max)
        {
            this.min = min;
            this.max = max;
        }

        /// <summary>
        /// For example, min 2 and max 5 give 3.5.
        /// </summary>
        public float average => (min + max) / 2f;
    }
}
