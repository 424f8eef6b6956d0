/*
 * Describes one stop on a ramp agent route. Its type names the agent's Start and Stop animation
 * triggers or marks a navigation or wait stop, and a flag reverses the walking direction.
 */
using UnityEngine;

public class RampAgentSpot : MonoBehaviour
{
  public enum Type
  {
    Observation,
    CheckEngines,
    CheckWheels,
    MakeReport,
    Communication,
    Navigation,
    Wait
  }

  public Type type;

  [SerializeField, ConditionalField("type", Type.Wait)] private float m_waitDuration = default;
  public float waitDuration => m_waitDuration;
  [SerializeField] private bool m_reverseRouteAfterSpot = default;
  public bool reverseRouteAfterSpot => m_reverseRouteAfterSpot;
}
