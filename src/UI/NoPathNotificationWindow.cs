/*
 * Extends the base notification window for notifications that carry path info. ShowSpecificData
 * fills three panels (agent, start and end), each with a button that moves the camera to its
 * point, and stores the endpoints and lane ids. NotificationClicked later uses those stored values
 * to rebuild the trip through the traffic system, highlight it and locate the actor.
 */
using TrafficSystem;
using static TrafficSystem.TrafficRoute;
using UnityEngine;

namespace UI {
public class NoPathNotificationWindow : BaseNotificationWindow
{
	[SerializeField] GameObject m_agentInfoPanel = default;
	[SerializeField] GameObject m_startInfoPanel = default;
	[SerializeField] GameObject m_endInfoPanel = default;

    DrateLix.Structures.SerializableVector3 from;
	DrateLix.Structures.SerializableVector3 to;
	Lane.LaneId startLane;
	Lane.LaneId endLane;

    bool highlightLane;

	protected override void ShowSpecificData(NotificationData data) {
		// All panels are activated first, so an agent panel hidden for an earlier notification
		// reappears when this one has an agent.
		m_agentInfoPanel?.SetActive(true);
		m_startInfoPanel?.SetActive(true);
		m_endInfoPanel?.SetActive(true);

        // The cast throws for data of another type. An actor id of 0 is treated as no agent
        // without asking the staff manager.
        var noPathData = (NoPathNotificationData)data;
        var staffManager = DrateLix.Utilities.DependencyResolver.Get<DrateLix.Game.Staff.AirfieldStaffManager>(true);
        var agent = noPathData.associatedActor is 0ul ? null : staffManager.Get(noPathData.associatedActor);
		
		if (agent == null)
		{
			m_agentInfoPanel?.SetActive(false);
		}
		else
		{
			SetupPanel(m_agentInfoPanel, agent.name, agent.transform.position);
		}

		SetupPanel(m_startInfoPanel, LocalizationManager.GetLocalized("NO_PATH_NOTIFICATION_START_POSITION_STRING"),
                    noPathData.pathInfo.fromPosition);
		SetupPanel(m_endInfoPanel, LocalizationManager.GetLocalized("NO_PATH_NOTIFICATION_FINISH_POSITION_STRING"),
                    noPathData.pathInfo.toPosition);

		from = noPathData.pathInfo.fromPosition;
		to = noPathData.pathInfo.toPosition;

		// Lane ids are cleared first and overwritten only when the path info holds a lane.
		startLane = default;
		endLane = default;
		if (noPathData.pathInfo.startLane != null)
		{
			startLane = noPathData.pathInfo.startLane.GetLaneId();
		}

		if (noPathData.pathInfo.endLane != null)
		{
			endLane = noPathData.pathInfo.endLane.GetLaneId();
		}
	}

    void SetupPanel(GameObject panel, string description, Vector3 pointPosition)
	{
		// Children named Description and Button are optional; a missing one is skipped.
		var descriptionComponent = panel.transform.Find("Description")?.GetComponent<TMPro.TextMeshProUGUI>();

		if (descriptionComponent != null)
		{
			descriptionComponent.text = description;
		}
		
		// Old listeners are dropped so a reused panel does not pile up camera jumps from earlier
		// notifications; each listener captures its own pointPosition.
		panel.transform.Find("Button")?.GetComponent<UnityEngine.UI.Button>().onClick.RemoveAllListeners();
		panel.transform.Find("Button")?.GetComponent<UnityEngine.UI.Button>().onClick.AddListener(delegate
			{
				var camera = DrateLix.Utilities.DependencyResolver
					.Get<SHCamera>();

				camera.GoTo(pointPosition);
			});
	}

    public void NotificationClicked()
	{
		Debug.DrawLine(from + Vector3.up * 15, to + Vector3.up * 15, Color.green, 4.0f);

        var manager = DrateLix.Utilities.DependencyResolver.Get<TrafficSystemManagerSystem>(true);

        var startLaneFromId = manager.trafficSystem.GetLaneWithId(startLane, true);
        var endLaneFromId = manager.trafficSystem.GetLaneWithId(endLane, true);

        highlightLane = !highlightLane;
        // Rebuilds the route between the stored endpoints and lanes with the RoadStaff mask. The
        // seeker is released right after BuildTrip, and the resulting trip becomes the highlighted
        // one.
        TrafficPathInfo pathInfo = TrafficPathInfo.Create(from, to, false, Pathfinding.PathNode.Mask.RoadStaff, startLaneFromId, endLaneFromId);
        Pathfinding.Seeker seeker = Pathfinding.Seeker.Create();
        TripInfo tripInfo = manager.BuildTrip(seeker, pathInfo);

        seeker.Release();

        manager.highlightedTrip = tripInfo.trip;

        LocateClicked();
    }
}
}
