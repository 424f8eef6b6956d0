/*
 * Shows a warning tracking icon over a ramp exit while no running runway of the set direction
 * shares its road network group, and tells listeners the result. Init registers the icon group and
 * subscribes to road network connection events and runway status observers; PrepareToDestroy
 * undoes all of these. Start, road connection changes and runway status or direction changes all
 * rerun the same recheck. SetRunwayRelation only stores the direction, and the next recheck uses
 * it.
 */
using System;
using DrateLix.Builders;
using DrateLix.Game;
using UI;
using DrateLix.Utilities;
using DrateLix.Game.Buildings;
using TrafficSystem;

public class AirlinerParkignConnectionPoint : LineConnectionPoint, NewRunWay.IRunwayStatusListener
{
    public bool isConnected { get; private set; }

    public TrackingIconGroup trackingIconGroup;

    private string m_rampIsNotConnectedIcon = "Prefabs/UI/TrackingIcons/RampExitsAreNotConnectedIcon";
    private RunwaysManager m_runwaysManager;
    /// <summary>
    /// Stays Both until SetRunwayRelation changes it.
    /// </summary>
    private NewRunWay.Direction m_runwayDirectionType = NewRunWay.Direction.Both;
    /// <summary>
    /// Invoked after each recheck with true when not connected, which is the inverse of
    /// isConnected.
    /// </summary>
    public Action<bool> ConnectionUpdated;

    protected override void Init()
    {
        base.Init();

        trackingIconGroup.trackingObject = transform;
        DependencyResolver.Get<TrackingIconManager>(true).Add(trackingIconGroup);
        m_runwaysManager = DependencyResolver.Get<RunwaysManager>(true);
        RoadNetwork.RoadNetworkAgentConnectedEvent += RoadNetworkAgentConnectedEvent;
        ObserversManager<NewRunWay.IRunwayStatusListener>.Add(this);
    }

    protected override void Start()
    {
        base.Start();

        UpdateIconVisibility();
    }

    protected override void PrepareToDestroy()
    {
        base.PrepareToDestroy();
        ObserversManager<NewRunWay.IRunwayStatusListener>.Remove(this);
        DependencyResolver.Get<TrackingIconManager>(true).Remove(trackingIconGroup);
        trackingIconGroup.Remove(m_rampIsNotConnectedIcon);
        RoadNetwork.RoadNetworkAgentConnectedEvent -= RoadNetworkAgentConnectedEvent;
    }

    /// <summary>
    /// Ignores which agent connected and the flag: any road network change triggers a full recheck.
    /// </summary>
    private void RoadNetworkAgentConnectedEvent(IRoadNetworkAgent agent, bool arg2)
    {
        UpdateIconVisibility();
    }

    public void UpdateIconVisibility()
    {
        // The manager is assigned in Init, so a call before that changes nothing and fires no
        // event.
        if (m_runwaysManager == null)
            return;

        var isNotConnected = true;

        // The first runway that is neither stopped nor stopping and lies in the same road network
        // group counts as a connection and ends the loop.
        foreach (var runway in m_runwaysManager.Get(m_runwayDirectionType))
        {
            // The cast throws InvalidCastException for a runway that does not implement
            // IStoppableObject.
            var stoppable = (IStoppableObject) runway;
            if (stoppable.IsStopped() || stoppable.IsStopping()) continue;
            if (!RoadNetwork.CheckIfObjectsInTheSameGroup(runway.gameObject, gameObject)) continue;

            isNotConnected = false;
            break;
        }

        if (isNotConnected)
        {
            var tooltip = trackingIconGroup.Add(m_rampIsNotConnectedIcon).GetComponentInChildren<ToolTipDescription>();
            // A direction whose underlying value is 0 gets the arrival-runway title; every other
            // value gets the departure-runway title.
            var titleKey = m_runwayDirectionType == 0
                ? "ExitIsNotConnectedToArrivalRunwayIcon_Tooltip_Title"
                : "ExitIsNotConnectedToDepartureRunwayIcon_Tooltip_Title";
            tooltip.defaultTitle = LocalizationManager.GetLocalized(titleKey);
            tooltip.title = tooltip.defaultTitle;
            isConnected = false;
        }
        else
        {
            trackingIconGroup.Remove(m_rampIsNotConnectedIcon);
            isConnected = true;
        }

        ConnectionUpdated?.Invoke(isNotConnected);
    }

    public void StatusChanged(NewRunWay newRunWay, bool enabled)
    {
        UpdateIconVisibility();
    }

    public void DirectionChanged(NewRunWay newRunWay)
    {
        UpdateIconVisibility();
    }

    public void SetRunwayRelation(NewRunWay.Direction runwayType)
    {
        m_runwayDirectionType = runwayType;
    }
}
