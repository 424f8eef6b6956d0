/*
 * Shows a warning tracking icon while the road network agent on this object is alone in its
 * network, and hides the icon once the agent is connected. Init registers the icon group and
 * subscribes to connection events. Start sets the first state. PrepareToDestroy unregisters the
 * group, unsubscribes and removes the icon.
 */
using DrateLix.Builders;
using DrateLix.Game;
using DrateLix.Utilities;

public class AirlinerParkingStaffConnectionPoint : LineConnectionPoint {
    public TrackingIconGroup trackingIconGroup;

    private string m_rampIsNotConnectedIcon = "Prefabs/UI/TrackingIcons/RampIsNotConnectedIcon";
    private IRoadNetworkActorAgent m_roadNetworkAgent;

    protected override void Init() {
        base.Init();

        DependencyResolver.Get<TrackingIconManager>(true).Add(trackingIconGroup);
        m_roadNetworkAgent = gameObject.GetComponent<IRoadNetworkActorAgent>();
        trackingIconGroup.trackingObject = transform;
        RoadNetwork.RoadNetworkAgentConnectedEvent += RoadNetworkAgentConnectedEvent;
    }

    protected override void Start() {
        base.Start();

        // Without an agent component, no icon state is set at start.
        if (m_roadNetworkAgent != null)
            UpdateIconVisibility(RoadNetwork.CheckIfAgentNotAlone(m_roadNetworkAgent));
    }

    private void UpdateIconVisibility(bool connected) {
        if (connected)
            HideNoConnectionToGarageIcon();
        else {
            ShowNoConnectionToGarageIcon();
        }
    }

    private void RoadNetworkAgentConnectedEvent(IRoadNetworkAgent agent, bool connected) {
        // Events for other agents are ignored, and the event's flag is taken as the new state
        // without rechecking.
        if (agent == m_roadNetworkAgent) {
            UpdateIconVisibility(connected);
        }
    }

    private void ShowNoConnectionToGarageIcon() {
        trackingIconGroup.Add(m_rampIsNotConnectedIcon);
    }

    private void HideNoConnectionToGarageIcon() {
        trackingIconGroup.Remove(m_rampIsNotConnectedIcon);
    }

    protected override void PrepareToDestroy() {
        base.PrepareToDestroy();
        DependencyResolver.Get<TrackingIconManager>(true).Remove(trackingIconGroup);
        trackingIconGroup.Remove(m_rampIsNotConnectedIcon);
        RoadNetwork.RoadNetworkAgentConnectedEvent -= RoadNetworkAgentConnectedEvent;
        HideNoConnectionToGarageIcon();
    }
}
