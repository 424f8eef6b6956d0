/*
 * Collects the child RampAgentSpot components on Awake, in edit mode too, for agents to walk by
 * index. The gizmo draws an open line through consecutive spots.
 */
using DrateLix.Game.Actions;
using UnityEngine;

[ExecuteInEditMode]
public class RampAgentRoute : MonoBehaviour
{
  [HideInInspector] public RampAgentSpot[] spots;
  public Color color = Color.grey;

  private void Awake()
  {
    Scan();
  }

  private void Scan()
  {
    spots = GetComponentsInChildren<RampAgentSpot>();
  }

  private void OnDrawGizmos()
  {
    Gizmos.color = color;

    for (int i = 0; i < spots.Length - 1; i++)
    {
      var start = spots[i];
      var end = spots[i + 1];
      Gizmos.DrawLine(start.transform.position, end.transform.position);
    }
  }
}
