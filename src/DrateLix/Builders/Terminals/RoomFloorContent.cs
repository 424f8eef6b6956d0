/*
 * Creates a room's floor as a child object named "Floor" under the room, with a RoomFloor and a
 * HighlightedObject that Room collects when highlighting. Refresh also refreshes the stroke
 * content.
 */
namespace DrateLix.Builders.Terminals
{
  using ComponentModel;
  using UnityEngine;

  public class RoomFloorContent : VisualContent
  {
    public RoomFloorStrokeContent floorStrokeContent;

    public override void Refresh()
    {
      base.Refresh();
      floorStrokeContent.Refresh();
    }

    public RoomFloor Create(Room room, int floorIndex)
    {
      var roomFloor = base.Create("Floor", room.transform, true).AddComponent(new RoomFloor(this, room, floorIndex));
      roomFloor.gameObject.AddComponent<HighlightedObject>();
      return roomFloor;
    }
  }
}
