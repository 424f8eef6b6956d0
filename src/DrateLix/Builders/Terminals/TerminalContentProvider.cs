/*
 * Supplies terminal building settings and content: floor height, the minimum allowed angle between
 * lines used by corner checks, and terminal content found by type id. Refresh rebuilds the type id
 * lookup from the serialized list and must run before Get; a repeated type id makes Dictionary.Add
 * throw, and Get throws for an id that is not listed.
 */
namespace DrateLix.Builders.Terminals
{
  using System.Collections.Generic;
  using ExtensionMethods;
  using UnityEngine;

  public class TerminalContentProvider : MonoBehaviour
  {
    public float floorHeight = 7f;

    public readonly float AllowedAngleBetweenLines = 29.99f;

    public CornerContent editingToolCursor;
    [SerializeField]
    private List<TerminalContent> m_contents;

    private Dictionary<TypeId, TerminalContent> m_terminalContentByTypeId = new Dictionary<TypeId, TerminalContent>();

    public float GetHeightForFloor(int floor)
    {
      // Heights grow linearly with floor number, e.g. floor 3 at 7 units is 21.
      return floorHeight * floor;
    }

    public float GetFloorHeight()
    {
      // Uses the currently active floor from TerminalBuilderSetup rather than a given one.
      return floorHeight * TerminalBuilderSetup.floor;
    }

    public void Refresh()
    {
      m_terminalContentByTypeId.Clear();
      foreach (var content in m_contents)
      {
        m_terminalContentByTypeId.Add(content.typeId, content);
      }

      foreach (var content in m_contents)
      {
        content.Refresh();
      }

      editingToolCursor.Refresh();
    }

    public TerminalContent Get(TypeId typeId)
    {
      return m_terminalContentByTypeId[typeId];
    }

    public TerminalContent Random()
    {
      return m_contents.Random();
    }
  }
}
