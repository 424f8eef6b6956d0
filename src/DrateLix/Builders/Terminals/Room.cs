/*
 * Represents one room of a terminal: an ordered ring of corners, the walls around it and a zone
 * whose shape holds the corner points in the same order. Insert, Remove and Reverse change the
 * corner list and zone shape together so indices keep matching, and a moved corner updates its own
 * point through positionHasBeenUpdated before the floor, corners and walls are redrawn.
 * CompleteRoom makes the ring clockwise, registers a terminal connection for every edge and links
 * the walls; OpenRoom undoes this. RoomEntity is the serialized form, with corners stored as 2D
 * points and the floor number giving the height.
 */
namespace DrateLix.Builders.Terminals
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using ClipperLib;
  using ComponentModel;
  using ExtensionMethods;
  using static Global;
  using Newtonsoft.Json;
  using Structures;
  using UI;
  using UnityEngine;
  using Game.Zones;
  using Component = DrateLix.ComponentModel.Component;
  using Object = UnityEngine.Object;
  using Path = System.IO.Path;

  [Serializable]
  public class Room : Component, IClickableObject, INonPhysicsRaycastObject
  {
    [Serializable]
    public class RoomEntity : GlobalEntity
    {
      public int floor;
      public List<SerializableVector2> corners;

      /// <summary>
      /// The height is floor times floorHeight, e.g. floor 2 with floorHeight 7 gives y 14.
      /// </summary>
      public Vector3 GetCornerPosition(int index, float floorHeight)
      {
        return corners[index].ToV3(floor * floorHeight);
      }

      private List<IntPoint> ToIntPoints(List<SerializableVector2> corners)
      {
        // Points are scaled by 131072 and made integers because the Clipper orientation test works
        // on integer coordinates.
        return corners.ConvertAll<IntPoint>(v => new IntPoint(v.x * scale, v.y * scale));
      }

      public Geometry.PolygonDirection GetDirection()
      {
        // Clipper's orientation flag true is reported as Count_Clockwise, false as Clockwise.
        if (Clipper.Orientation(ToIntPoints(this.corners)))
        {
          return Geometry.PolygonDirection.Count_Clockwise;
        }

        return Geometry.PolygonDirection.Clockwise;
      }

      public Geometry.PolygonDirection GetDirectionWithPath(List<SerializableVector2> path)
      {
        // The path is appended and the last element of the combined list is dropped, e.g. corners
        // [A,B,C] with path [D,A] are tested as [A,B,C,D].
        var corners = this.corners.Concat(path).ToList();
        corners.RemoveAt(corners.Count - 1);

        if (Clipper.Orientation(ToIntPoints(corners)))
        {
          return Geometry.PolygonDirection.Count_Clockwise;
        }

        return Geometry.PolygonDirection.Clockwise;
      }

      public void Reverse()
      {
        this.corners.Reverse();
      }

      private const int scale = 131072;

      public void PrepareToSave()
      {
        // Duplicates are only reported in the log; the list is saved as it is.
        var distinctCorners = this.corners.Distinct().ToList();
        if (this.corners.Count != distinctCorners.Count)
          Debug.LogError("Duplicated corners in the the same room");
      }
    }

    public Material wallMaterial;
    public RoomFloorContent m_roomFloorContent;
    private RoomFloor m_roomFloor;
    private int m_floor;
    public Terminal terminal;
    private bool m_built;
    private const int scale = 131072;

    /// <summary>
    /// Built anew on each read from the zone shape's points, so later edits do not change an entity
    /// already taken.
    /// </summary>
    public RoomEntity entity => new RoomEntity {floor = this.floor, corners = this.zone.shape.mutablePoints.ConvertAll(point => new SerializableVector2(point))};
    public RoomFloor roomFloor { get => m_roomFloor; private set => m_roomFloor = value; } 
    public Shape shape => zone.shape;
    public int floor
    {
      get => m_floor;
      // Setting the floor moves the room to that floor's height and refreshes floor visibility for
      // it.
      set
      {
        m_floor = value;
        UpdateHeight(value);
        UpdateVisibility(value);
      }
    }

    public float area => zone.shape.area;

    public List<Corner> corners = new List<Corner>();
    public List<IWall> walls = new List<IWall>();
    public Zone zone = new Zone(new Shape(), 0);
      
    public Room(Terminal terminal, int floor, Material wallMaterial, RoomFloorContent roomFloorContent)
    {
      this.terminal = terminal;
      this.m_floor = floor;
      this.wallMaterial = wallMaterial;
      this.m_roomFloorContent = roomFloorContent;
    }

    public override void Awake()
    {
      base.Awake();

      if (m_roomFloorContent != null)
      {
        m_roomFloor = m_roomFloorContent.Create(this, floor);
        // The floor starts hidden and is shown by CompleteRoom or UpdateVisibility.
        m_roomFloor.gameObject.activeSelf = false;
      }

      // Registers the room so Raycast below takes part in non-physics picking; OnDestroy
      // unregisters it.
      NonPhysicsRaycast.Register(this);
    }

    public override void OnDestroy()
    {
      base.OnDestroy();
      m_roomFloor?.Destroy(true);
      TerminalBuilderSetup.ActiveFloorHasChangedEvent -= ActiveFloorHasChangedEvent;
      NonPhysicsRaycast.Unregister(this);

      foreach (var item in corners)
      {
        // Detaches from every corner so a destroyed room stops receiving position updates.
        item.positionHasBeenUpdated -= CornerPositionHasBeenUpdated;
      }
    }

    private void ActiveFloorHasChangedEvent(int floor)
    {
      UpdateVisibility(floor);
    }

    void UpdateHeight(int floor)
    {
      float height = terminal.contentProvider.GetHeightForFloor(floor);
      transform.position = new Vector3(transform.position.x, height, transform.position.z);      
    }

    public void UpdateVisibility(int floor)
    {
      // The floor is shown when the given floor is this room's floor or above it and hidden below
      // it, e.g. room floor 1 is hidden at 0 and shown at 1 or 2.
      if (floor > this.floor)
      {
        m_roomFloor?.gameObject.SetActive(true);
      }
      else if (floor < this.floor)
      {
        m_roomFloor?.gameObject.SetActive(false);
      }
      else if (floor == this.floor)
      {
        m_roomFloor?.gameObject.SetActive(true);
      }
    }

    public void Add(Corner corner)
    {
      Insert(corner, this.corners.Count);
    }

    public void Insert(Corner corner, int index)
    {
      // The shape point and the corner go in at the same index, which CornerPositionHasBeenUpdated
      // relies on.
      this.zone.shape.Insert(index, corner.position.ToV2(), true);
      this.corners.Insert(index, corner);
      corner.positionHasBeenUpdated += CornerPositionHasBeenUpdated;
    }

    public void Remove(Corner corner)
    {
      int index = this.corners.IndexOf(corner);
      this.zone.shape.RemoveAt(index, true);
      this.corners.RemoveAt(index);
      corner.positionHasBeenUpdated -= CornerPositionHasBeenUpdated;
    }

    public void Add(IWall wall)
    {
      walls.Add(wall);
      // The link is two-way: the wall also records this room, and Remove(IWall) clears both sides.
      wall.Add(this);
    }

    public void Remove(IWall wall)
    {
      walls.Remove(wall);
      wall.Remove(this);
    }

    public void AddZone(Zone zone, bool quiet = false)
    {
      // Placed objects become holes in the room's zone, keyed by id so RemoveZone can find them.
      this.zone.AddHole(zone, quiet);
    }

    public bool RemoveZone(ulong id, bool quiet = false)
    {
      return this.zone.RemoveHole(id, quiet);
    }

    public void Reverse()
    {
      this.corners.Reverse();
      // Both lists are reversed so corner i still matches shape point i.
      this.zone.shape.Reverse();
    }

    void CornerPositionHasBeenUpdated(Corner corner)
    {
      // The corner's index in the list picks the shape point to move.
      this.zone.shape.Set(this.corners.IndexOf(corner), corner.position.ToV2());
      UpdateVisual();
    }
    
    public void UpdateVisual()
    {
      m_roomFloor?.UpdateMesh(this.zone.shape);
      // Corners are rebuilt with updateNeighbours false because every corner and wall of the room
      // is rebuilt here anyway.
      foreach (var corner in this.corners) corner.UpdateMesh(false);
      foreach (var wall in this.walls) wall.UpdateMesh();
    }

    public void Build()
    {
      m_built = true;
      zone.Update();
    }

    public Geometry.PolygonDirection GetRoomDirection()
    {
      // Uses x and z of each corner, so the orientation is taken in the horizontal plane.
      if (Clipper.Orientation(ToIntPoints(corners)))
      {
        return Geometry.PolygonDirection.Count_Clockwise;
      }

      return Geometry.PolygonDirection.Clockwise;
    }

    public Geometry.PolygonDirection GetRoomDirectionWithPath(List<Corner> path)
    {
      var corners = this.corners.Concat(path).ToList();
      corners.RemoveAt(corners.Count - 1);

      if (Clipper.Orientation(ToIntPoints(corners)))
      {
        return Geometry.PolygonDirection.Count_Clockwise;
      }

      return Geometry.PolygonDirection.Clockwise;
    }

    private List<IntPoint> ToIntPoints(List<Corner> corners)
    {
      return corners.ConvertAll<IntPoint>(v => new IntPoint(v.position.x * scale, v.position.z * scale));
    }

    public bool completed { get; private set; }
    public void CompleteRoom()
    {
      // Makes the corner order Clockwise before connections are added.
      if (GetRoomDirection() == Geometry.PolygonDirection.Count_Clockwise)
        Reverse();

      // The modulo closes the ring, e.g. 4 corners give edges 0-1, 1-2, 2-3 and 3-0.
      for (int i = 0; i < corners.Count; i++)
      {
        var first = corners[i];
        var second = corners[(i + 1) % corners.Count];
        terminal.AddConnection(this, first, second);
      }

      foreach (var item in walls)
      {
        item.SetRoom(this);
      }

      m_roomFloor?.gameObject.SetActive(true);
      completed = true;
    }

    public void OpenRoom()
    {
      for (int i = 0; i < corners.Count; i++)
      {
        var first = corners[i];
        var second = corners[(i + 1) % corners.Count];
        // Removes the same edges CompleteRoom added, including the closing edge.
        terminal.RemoveConnection(this, first, second, true);
      }

      foreach (var item in walls)
      {
        item.Remove(this);
      }

      m_roomFloor?.gameObject.SetActive(false);
      completed = false;
    }

    #region Routes
    public int IndexToSplit(Corner corner1, Corner corner2)
    {
      var directionIsSame = IsSameDirection(corner1, corner2);
      return IndexToSplit(corner1, corner2, directionIsSame);
    }

    /// <summary>
    /// Returns corner2's index when the pair runs in list order and corner1's otherwise, i.e. the
    /// later corner along the ring.
    /// </summary>
    public int IndexToSplit(Corner corner1, Corner corner2, bool sameDirection)
    {
      if (sameDirection)
      {
        return corners.IndexOf(corner2);
      }
      else
      {
        return corners.IndexOf(corner1);
      }
    }

    public bool IsSameDirection(Corner corner1, Corner corner2)
    {
      //for ortho
      if (corners.Count == 2)
      {
        // A two-corner room has only one edge, so both orders count as the same direction.
        return true;
      }

      var index1 = corners.IndexOf(corner1);
      var index2 = corners.IndexOf(corner2);

      //two last corners - reversed order to make a correct split
      if (index1 == 0 && index2 == corners.Count - 1)
      {
        return false;
      }
      else if (index1 == corners.Count - 1 && index2 == 0)
      {
        return true;
      }
      else
      {
        return index1 < index2;
      }
    }

    public int GetNextIndex(int index)
    {
      // Wraps to 0 after the last corner.
      return (index + 1) % corners.Count;
    }
    #endregion

    public List<HighlightData> highlightDatas
    {
      get
      {
        var highlightDatas = new List<HighlightData>();
        //Floor
        foreach (var transform in this.transform.children)
        {
          IMeshObject meshObject = transform.gameObject.GetComponent<HighlightedObject>();
          if (meshObject != null && meshObject.mesh != null)
          {
            highlightDatas.Add(new HighlightData(meshObject.mesh, meshObject.localToWorldMatrix));
          }
        }

        foreach (var wall in walls)
        {
          // Only walls of the concrete Wall type contribute highlight meshes.
          var simpleWall = wall as Wall;
          if (simpleWall != null)
          {
            IMeshObject meshObject = simpleWall.gameObject.GetComponent<HighlightedObject>();
            highlightDatas.Add(new HighlightData(meshObject.mesh, meshObject.localToWorldMatrix));
          }
        }

        foreach (var corner in corners)
        {
          IMeshObject meshObject = corner.gameObject.GetComponent<HighlightedObject>();
          if (meshObject != null)
          {
            highlightDatas.Add(new HighlightData(meshObject.mesh, meshObject.localToWorldMatrix));
          }
        }

        return highlightDatas;
      }
    }

    public void Highlight(bool highlight)
    {
    }

    public ObjectPickingTool.SelectionPriority selectionPriority { get;} = ObjectPickingTool.SelectionPriority.Room;

    public string GetToolTipMessage(out bool isSettingsId)
    {
      isSettingsId = false;
      return null;
    }

    public ObjectInfoPanelData GetObjectInfoData()
    {
      return null;
    }

    public void DidEndEditing()
    {
    }

    public string GetWindowName()
    {
      return "RoomWindow";
    }

    public bool Raycast(InputManager.WorldInput worldInput, out float distance, out Vector3 hit)
    {
      // A hit needs the input position's 2D projection inside the floor shape; the hit is the
      // input position itself at distance 0.
      if (roomFloor?.shape != null && roomFloor.shape.ContainsPoint(worldInput.position.ToV2(), Geometry.PositionInPolygon.inPolygon))
      {
        hit = worldInput.position;
        distance = 0;
        return true;
      }

      distance = 0;
      hit = Vector3.zero;
      return false;
    }

    public void Loaded()
    {
    }

    public override void OnDrawGizmos()
    {
      base.OnDrawGizmos();
      if (zone.mesh != null)
      {
        // Editor-only aid: the zone mesh is drawn as a green wireframe.
        Gizmos.color = Color.green;
        Gizmos.DrawWireMesh(zone.mesh);
      }
    }
  }
}
