/*
 * Serializable span between two DateTimes, with its length in minutes or hours, an overlap test
 * and equality by both ends.
 */
using System;

namespace DrateLix.Structures
{
    [Serializable]
    public struct Interval
    {
        public DateTime start;
        public DateTime end;

        public Interval(DateTime start, DateTime end)
        {
            this.start = start;
            this.end = end;
        }

        /// <summary>
        /// For example, a start of 10:00 with 90 minutes ends at 11:30, and a negative count ends
        /// before the start.
        /// </summary>
        public Interval(DateTime start, int minutes) : this(start, start.AddMinutes(minutes))
        {
        }

        /// <summary>
        /// Fractional, and negative when end comes before start, since nothing orders the two.
        /// </summary>
        public double minutes => (end - start).TotalMinutes;

        public double hours => (end - start).TotalHours;

        /// <summary>
        /// Intervals that only touch (one ends when the other starts) do not overlap.
        /// </summary>
        public static bool Overlap(Interval a, Interval b) => a.start < b.end && b.start < a.end;

        /// <summary>
        /// DateTime equality compares ticks only, so two ends that differ only in Kind still count
        /// as equal.
        /// </summary>
        public static bool operator ==(Interval a, Interval b) => a.start == b.start && a.end == b.end;

        public static bool operator !=(Interval a, Interval b) => !(a == b);
    }
}
