/*
 * Supplies a Hole built from an editable list of local points and draws it as a closed gizmo loop.
 * Each read of hole creates the Hole once, using the Actor id, then refills that same object with
 * the points rotated and moved into world space.
 */
using System.Collections.Generic;
using Classes.Game.Builders.ConstructionBuilder.Additional;
using DrateLix.Structures;
using UnityEngine;

[ExecuteInEditMode]
public class HoleShape : MonoBehaviour
{
  [SerializeField]
  [FancyArray]
  [PositionHandle]
  private List<Vector3> m_path = default;

  private Hole m_hole = null;
  public Hole hole
  {
    get
    {
      if (m_hole == null) {
        var actor = GetComponent<Actor>();
        m_hole = new Hole(actor.id, new List<SerializableVector3>());
      }
      
      m_hole.Clear();
      m_hole.AddRange(m_path.ConvertAll(point => new SerializableVector3((transform.rotation * point) + transform.position)));

      return m_hole;
    }
  }

  private void OnDrawGizmosSelected()
  {
    Gizmos.color = new Color(1, 0.58f, 0.72f);
    for (int i = 0; i < m_path.Count; i++)
    {
      // The modulo wraps the last point back to the first; with 3 points, i = 2 connects to index
      // 0.
      Gizmos.DrawLine(m_path[i] + transform.position, m_path[(i + 1) % m_path.Count] + transform.position);
    }
  }
}
