using System;
using Pathfinding;
using DrateLix.Builders;
using DrateLix.Roads;
using DrateLix.Utilities;
using UnityEngine;
#if UNITY_EDITOR
using UnityEditor;
#endif

public class ExternalRoadConnectionPoint : LineConnectionPoint, ILineConnectionPoint
{
    private NewRoadBuilderManager m_roadBuilder;
    private PathNode m_pathNode;

    private TrackingIconGroup m_trackingIconGroup;
    private string m_notConnectedToSupplyNetworkIconPrefab = "Prefabs/UI/TrackingIcons/NotConnectedToSupplyNetwork";

    protected override void Awake()
    {
        base.Awake();
        
        observer = this;

        m_trackingIconGroup = gameObject.AddComponent<TrackingIconGroup>();
        m_trackingIconGroup.interval = 1.0f;
        m_trackingIconGroup.offset = new Vector3(0, 5.0f, 0);
        
        DependencyResolver.Get<TrackingIconManager>().Add(m_trackingIconGroup);
        m_trackingIconGroup.trackingObject = transform;
        
        RoadNetwork.RoadNetworkAgentConnectedEvent += RoadNetworkAgentConnectedEvent;

        var route = DependencyResolver.Get<RoutesManager>().Get(Route.Type.Roads);
        m_pathNode = route.GetNearestNode(transform.position, PathNode.Mask.RoadStaff, PathInfo.Create(transform.position, transform.position, true, PathNode.Mask.RoadStaff));
        UpdateTrackingIcon();
    }

    private void RoadNetworkAgentConnectedEvent(IRoadNetworkAgent arg1, bool arg2)
    {
        RoadsUpdated();
    }

    private void RoadsUpdated()
    {
        UpdateTrackingIcon();
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        
        RoadNetwork.RoadNetworkAgentConnectedEvent -= RoadNetworkAgentConnectedEvent;
        try
        {
            m_trackingIconGroup.Remove(m_notConnectedToSupplyNetworkIconPrefab);
        }
        catch (Exception e)
        {
            Debug.LogError($"Something went wrong with removing tracking icon from external road connection point. exception {e}");
        }
    }

    public void LineHasBeenConnected(LineConnectionPoint roadConnectionPoint)
    {
        UpdateTrackingIcon();
    }

    public void LineHasBeenDisconnected(LineConnectionPoint roadConnectionPoint)
    {
        UpdateTrackingIcon();
    }

    private void UpdateTrackingIcon()
    {
        if (m_pathNode.nearestNodesInfo.Count <= 1)
        {
            m_trackingIconGroup.Add(m_notConnectedToSupplyNetworkIconPrefab);
        }
        else
        {
            m_trackingIconGroup.Remove(m_notConnectedToSupplyNetworkIconPrefab);
        }
    }
}
