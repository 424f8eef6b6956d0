using System;

namespace DrateLix.Time
{
    [Serializable]
    public class TimeEvent : IComparable<TimeEvent>
    {
        public static ulong globalOrder = 0;
        public ulong order;
        public DateTime time { get; private set; }

        [NonSerialized]
        public object userData;
        [NonSerialized]
        public TimeEventCallback callback;
        
        public TimeEvent(DateTime time, object userData, TimeEventCallback callback)
        {
            this.time = time;
            this.userData = userData;
            this.callback = callback;
            // The static counter is shared by all events and is not serialized. Each construction
            // takes the next value as a tie-break.
            this.order = globalOrder++;
        }

        /// <summary>
        /// Operands are swapped, so sorting is descending: latest time first, and among equal times
        /// the most recently created event.
        /// </summary>
        public int CompareTo(TimeEvent other)
        {
            int result = other.time.CompareTo(time);
            if (result != 0)
                return result;

            // If we have created them in this order, then later added event has higher priority at the same time.
            return other.order.CompareTo(order);
        }

    }
}
