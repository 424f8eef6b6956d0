/*
 * Creates corner objects: a named child under the given parent at a local position, carrying a
 * Corner, its own new Mesh that Corner destroys with itself, and a HighlightedObject that Corner
 * and Room read for highlighting.
 */
namespace DrateLix.Builders.Terminals
{
  using ComponentModel;
  using UnityEngine;
  using MeshFilter = DrateLix.ComponentModel.MeshFilter;
  using Transform = DrateLix.ComponentModel.Transform;

  public class CornerContent : VisualContent
  {
    public override void Refresh()
    {
      base.Refresh();
    }

    public Corner Create(string name, Transform parent, Vector3 localPosition, Terminal terminal = null)
    {
      var gameObject = base.Create(name, parent);
      gameObject.transform.localPosition = localPosition;
      var corner = gameObject.AddComponent(new Corner(this, terminal));
      corner.gameObject.GetComponent<MeshFilter>().mesh = new Mesh();
      gameObject.AddComponent<HighlightedObject>();
      return corner;
    }
  }
}
