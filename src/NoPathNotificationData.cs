/*
 * Notification for an agent with no path; it carries the agent's name and the traffic path info
 * along with the base level, type and text.
 */
using System;
using Newtonsoft.Json;
using Pathfinding;
using DrateLix;
using TrafficSystem;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;



[Serializable]
public class NoPathNotificationData : NotificationData
{
    public string agentName;
    /// <summary>
    /// Kept so the window can show the failed route.
    /// </summary>
    public TrafficRoute.TrafficPathInfo pathInfo;


    /// <summary>
    /// The constructor is protected, so instances come from Create.
    /// </summary>
    protected NoPathNotificationData(Level level, Type type, string caption, string message,
        ulong actorEntityId, TrafficRoute.TrafficPathInfo pathInfo, string agentName)
        : base(level, type, caption, message)
    {
        this.agentName = agentName;
        this.pathInfo = pathInfo;
    }


    public static NoPathNotificationData Create(Level level, Type type,
        string caption, string message, ulong actorId, TrafficRoute.TrafficPathInfo pathInfo, string agentName)
    {
        return new NoPathNotificationData(level, type, caption, message, actorId, pathInfo, agentName);
    }

    /// <summary>
    /// Selects the window used to show this notification instead of the base one.
    /// </summary>
    public override string windowName => "NoPathNotificationWindow";
}
