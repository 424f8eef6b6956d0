/*
 * Connects a truck-and-semi-trailer model to a traffic agent that simulates the trailer. Setup
 * seeds the agent with the truck position, a hitch point and the trailer position taken from the
 * scene. Each sync turns the trailer model to the agent's trailer direction and draws debug
 * crosses at the agent position and anchor points.
 */
using System.Linq;
using UnityEngine;

public class VehicleWithSemiTrailerAgentProxy : VehicleAgentProxy
{
	[SerializeField]
	private float m_trailerConnectionPointOffset = 0f;
	[SerializeField]
	private float m_trailerRotationOffset = 0f;
	[SerializeField]
	private GameObject m_truck;
	[SerializeField]
	private GameObject m_semiTrailer;

	private TrafficSystem.VehicleAgentWithSemiTrailer m_vehicleAgent;

	protected override TrafficSystem.VehicleAgent CreateTrafficAgent()
	{
		return new TrafficSystem.VehicleAgentWithSemiTrailer(4ul, false);
	}

	protected override void SetupTrafficAgent(TrafficSystem.VehicleAgent vehicleAgent)
	{
		base.SetupTrafficAgent(vehicleAgent);
		m_vehicleAgent = vehicleAgent as TrafficSystem.VehicleAgentWithSemiTrailer;
		// The trailer's reference point is moved back along the vehicle's forward axis by the
		// rotation offset and set to the truck's height.
		var trailerPosition = m_semiTrailer.transform.position - m_trailerRotationOffset * transform.forward;
		trailerPosition.y = m_truck.transform.position.y;
		// The hitch point lies the connection offset behind the truck along its forward axis.
		m_vehicleAgent.Setup(m_truck.transform.position, m_truck.transform.position - m_trailerConnectionPointOffset * transform.forward, trailerPosition);
	}

	public override void SyncTransform()
    {
		base.SyncTransform();

		MeshClipper.DrawCross(m_vehicleAgent.worldPosition, 1f, Color.magenta, 2f);
		var color = Color.red;
		foreach (var anchor in m_vehicleAgent.anchorPoints.Select((item, index) => (item, index)))
		{
			MeshClipper.DrawCross(anchor.item, 1f, color, 2f);
			// The colour is set after drawing, so the first anchor is red, the second green and
			// any later ones blue.
			color = anchor.index == 0 ? Color.green : Color.blue;
		}

		var rotation = Quaternion.LookRotation(m_vehicleAgent.semiTrailerDirection);
		// This fixed extra rotation lines up the trailer model's axes with the look direction.
		rotation *= Quaternion.Euler(-90f, -90f, 0f);
		m_semiTrailer.transform.rotation = rotation;
    }
}
