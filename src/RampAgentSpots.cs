/*
 * On Awake, adds to each route's workingSpotsCount the number of spots that are not Navigation.
 * For example, spots of type Navigation, CheckWheels and Wait add 2.
 */
using DrateLix.Game.Buildings;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;

public class RampAgentSpots : MonoBehaviour, IAgentSpotsProvider
{
  [SerializeField, FormerlySerializedAs("routes")] private List<AgentWorkSpots> m_routes = default;

  public List<AgentWorkSpots> routes => m_routes;

  private void Awake()
  {
    foreach (AgentWorkSpots workSpot in routes)
    {
      foreach (RampAgentSpot spot in workSpot.route.spots)
      {
        if (spot.type != RampAgentSpot.Type.Navigation)
        {
          workSpot.workingSpotsCount++;
        }
      }
    }
  }
}
