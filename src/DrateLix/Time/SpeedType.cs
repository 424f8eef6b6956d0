/*
 * Game speed levels, plus the delegate type that handles a TimeEvent.
 */
using UnityToolbag;
using UnityEngine;

namespace DrateLix.Time
{
    public enum SpeedType
    {
        Unknown, Pause, Slow, Normal, Fast, Extreme, SpeedOfLight
    }

    /// <summary>
    /// 时间变化委托
    /// </summary>
    public delegate void TimeEventCallback(TimeEvent timeEvent);
}
