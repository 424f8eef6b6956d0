/*
 * Models one corner of a terminal's wall layout: it links neighbouring corners to the walls
 * between them, builds its own joint mesh and acts as a snapping target and angle validator while
 * walls are drawn. Moving the corner through position rebuilds its mesh, which in turn rebuilds
 * each attached wall and the far corners of those walls, and then raises positionHasBeenUpdated so
 * rooms holding the corner can update their outlines. The wallByNeighbour and neighbourByWall
 * dictionaries and the neighbours and walls lists are kept in step by Add and Remove. Rendering
 * needs the terminal's materials, so with no terminal only the geometry is rebuilt.
 */
namespace DrateLix.Builders.Terminals
{
  using System;
  using System.Collections.Generic;
  using ComponentModel;
  using Pathfinding;
  using UnityEngine;
  using Utilities;
  using MeshFilter = DrateLix.ComponentModel.MeshFilter;
  using MeshRenderer = DrateLix.ComponentModel.MeshRenderer;

  [Serializable]
  public class Corner : ContentComponent<CornerContent>, ISnappedObject, IRoomPart, IClickableObject
  {
    /// <summary>
    /// Identifier that other snapped objects compare against; Wall.NeedIgnore-style checks use the
    /// equivalent constant on Wall.
    /// </summary>
    public static TypeId kSnappingTypeId = new TypeId("Corner");

    public Data data { get; } = new Data();
    /// <summary>
    /// The two dictionaries are inverse views of the same neighbour-wall pairs, so a wall can be
    /// found from a neighbour and a neighbour from a wall.
    /// </summary>
    public Dictionary<Corner, IWall> wallByNeighbour = new Dictionary<Corner, IWall>();
    public Dictionary<IWall, Corner> neighbourByWall = new Dictionary<IWall, Corner>();
    /// <summary>
    /// Add appends to this list and to m_walls on every call, while the dictionaries keep only the
    /// first mapping for a repeated key.
    /// </summary>
    public List<Corner> neighbours = new List<Corner>();
    /// <summary>
    /// Built fresh on each read from every wall in neighbourByWall, skipping rooms already
    /// collected, so a room shared by two walls appears once.
    /// </summary>
    public List<Room> rooms
    {
      get
      {
        List<Room> roomList = new List<Room>();
        foreach (var item in neighbourByWall)
        {
          foreach (var i in item.Key.rooms)
          {
            if (!roomList.Contains(i)) roomList.Add(i);
          }
        }

        return roomList;
      }
    }

    public Terminal terminal { get; set; }

    public CornerHelper cornerHelper => m_cornerHelper;

    /// <summary>
    /// Raised by the position setter after the mesh has been rebuilt; Room subscribes here to copy
    /// the new point into its zone shape.
    /// </summary>
    public Action<Corner> positionHasBeenUpdated;
    public PathNode pathNode;
    private List<IWall> m_walls = new List<IWall>();
    private MeshInfo m_meshInfo = new MeshInfo();
    private MeshFilter m_meshFilter;
    private MeshRenderer m_meshRenderer;
    private HighlightedObject m_highlightedObject;
    private CornerHelper m_cornerHelper;
    /// <summary>
    /// One shared error instance returned by CheckAngleLimits for every angle violation.
    /// </summary>
    private ErrorResult angleLimitErrorResultError = new ErrorResult(true, BuilderErrors.AngleLimitOnIntersectionError);

    #region RoomPart

    public Vector3 position
    {
      get { return transform.position; }
      set
      {
        // Moves shorter than 0.01 units are ignored, so no mesh rebuild or event happens for them.
        if(Vector3.Distance(transform.position, value) < 0.01f)
          return;
        
        transform.position = value;
        UpdateMesh(true);
        positionHasBeenUpdated?.Invoke(this);
      }
    }

    public List<IWall> walls => m_walls;

    private Color m_color = Color.white;
    #endregion
    
    public Corner(CornerContent content, Terminal terminal) : base(content)
    {
      this.content = content;
      // The corner helper needs a floor height; without a terminal it is read from the
      // TerminalBuilder found through DependencyResolver.
      m_cornerHelper = new CornerHelper(this, terminal != null ? terminal.contentProvider.floorHeight : DependencyResolver.Get<TerminalBuilder>(true).contentProvider.floorHeight);
    }

    public override void Awake()
    {
      base.Awake();

      m_meshFilter = gameObject.GetComponent<MeshFilter>();
      m_meshRenderer = gameObject.GetComponent<MeshRenderer>();
      m_highlightedObject = gameObject.GetComponent<HighlightedObject>();
    }

    public override void Start()
    {
      base.Start();
      // Any StencilFiller on the corner object is switched off once it starts.
      if (gameObject.HasComponent<StencilFiller>())
        gameObject.GetComponent<StencilFiller>().enabled = false;
    }

    public override void OnDestroy()
    {
      base.OnDestroy();

      if (m_meshFilter != null)
      {
        // CornerContent.Create assigns a new Mesh to each corner, so that mesh is destroyed
        // together with the corner.
        UnityEngine.Object.Destroy(m_meshFilter.mesh);
      }
    }

    public override void OnDrawGizmos()
    {
      base.OnDrawGizmos();

      m_cornerHelper.OnDrawGizmos();
    }

    #region RoomPart

    /// <summary>
    /// Registers the wall leading to a neighbour; Remove(neighbour) undoes all four collections for
    /// that pair.
    /// </summary>
    public void Add(Corner neighbour, IWall wall)
    {
      if (!wallByNeighbour.ContainsKey(neighbour))
      {
        wallByNeighbour.Add(neighbour, wall);
      }

      if (!neighbourByWall.ContainsKey(wall))
      {
        neighbourByWall.Add(wall, neighbour);
      }

      neighbours.Add(neighbour);
      m_walls.Add(wall);
    }

    public SubMesh Get(IWall wall)
    {
      // The submesh index is the wall's position in the helper's sorted line data, so submesh
      // order follows that sorting.
      var index = m_cornerHelper.sortedLineDatas.IndexOfValue(wall);
      return m_meshInfo.Get(index);
    }

    /// <param name="updateNeighbours">To void infinity loop</param>
    public void UpdateMesh(bool updateNeighbours = true)
    {
      try
      {
        // A corner with no walls has nothing to join, so no mesh is built.
        if (walls.Count == 0)
          return;
        
        // Without a terminal the UV segment length falls back to 10 and the method stops after
        // building geometry.
        m_cornerHelper.UpdateMesh(m_meshInfo, terminal?.content.uvSegmentLength ?? 10f, Style.Round);

        if (terminal == null)
          return;
        
        foreach (var item in wallByNeighbour.Values)
        {
          item.UpdateMesh();
          // Neighbour corners are rebuilt with updateNeighbours false, so they do not call back
          // into this corner and recurse forever.
          if (updateNeighbours)
          {
            if (item.corner1 != this)
              item.corner1.UpdateMesh(false);
            if (item.corner2 != this)
              item.corner2.UpdateMesh(false);
          }
        }

        // One renderer item per submesh; the loop fills all but the last, which is the top layer
        // set below.
        m_meshRenderer.items = new RendererItem[m_meshInfo.subMeshCount];
        for (var i = 0; i < m_meshRenderer.items.Length - 1; i++) //last one's a top layer
        {
          // Outer sides use the first external material on layer 0, all other sides use the first
          // internal material on the terminal-internals layer.
          var material = m_cornerHelper.subMeshSides[i] == WallType.Outer
            ? terminal.content.externalSideMaterials[0]
            : terminal.content.internalSideMaterials[0];

          var layer = m_cornerHelper.subMeshSides[i] == WallType.Outer 
            ? 0
            : Global.TerminalInternalsLayer;
          
          m_meshRenderer.items[i] = new RendererItem()
          {
            material = material,
            shadowCastingMode = terminal.isBuilt
              ? UnityEngine.Rendering.ShadowCastingMode.TwoSided
              : UnityEngine.Rendering.ShadowCastingMode.Off,
            propertyBlock = new MaterialPropertyBlock(),
            layer = layer,
          };
        }

        // Guards against zero submeshes, where subMeshCount - 1 would be -1.
        if (m_meshRenderer.items.Length != 0 && m_meshInfo.subMeshCount > 0)
        {
          m_meshRenderer.items[m_meshInfo.subMeshCount - 1] = new RendererItem()
          {
            material = terminal.content.topMaterial,
            shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off,
            propertyBlock = new MaterialPropertyBlock()
          };
        }

        // The items were just recreated with fresh property blocks, so the stored colour is
        // applied again.
        SetColor(m_color);
        // Vertices are shifted by -position so the mesh sits in the corner's local space.
        m_meshInfo.ToMesh(m_meshFilter.mesh, -position);
      } catch (Exception e)
      {
        // Any failure in the rebuild is logged and swallowed, leaving the previous mesh in place.
        Debug.LogError("Couldn't update a corner mesh");
      }
    }

    public void Remove(Corner neighbour)
    {
      // The neighbour must be registered; the dictionary indexer throws for an unknown one.
      var wall = wallByNeighbour[neighbour];

      wallByNeighbour.Remove(neighbour);
      neighbourByWall.Remove(wall);
      m_walls.Remove(wall);
      neighbours.Remove(neighbour);
    }

    #endregion
    #region ISnappedObject

    public TypeId snappingTypeId => kSnappingTypeId;
    public float objectSize => 1.0f;

    public SnapResult TryToSnap(Data data, Vector3 position, bool isLoading = false, bool snappedToAngle = false)
    {
      // A corner never snaps to its own data.
      if (this.data == data)
        return SnapResult.Empty;

      var elevationShift = Vector3.zero;
      // When the candidate is exactly one floor height above this corner (within 0.01), it is
      // compared in this corner's plane and the result is raised by one floor. Example with
      // floorHeight 7: this y 0, candidate y 7 gives 7 - 0 - 7 = 0, so y becomes 0 and the shift
      // is (0, 7, 0).
      if (Math.Abs((position.y - this.position.y) - terminal.contentProvider.floorHeight) < 0.01) //walls might have different height
      {
        elevationShift = new Vector3(0f, terminal.contentProvider.floorHeight, 0f);
        position.y = this.position.y;
      }

      var distance = Vector3.Distance(this.position, position);
      // The snap radius is objectSize 1 times 5, so points under 5 units away snap; while loading
      // only points within 0.01 do.
      var multiplier = 5f;
      var maxAllowedDistance = objectSize * multiplier;
      if(isLoading)
        maxAllowedDistance = 0.01f;
      
      if (distance < maxAllowedDistance)
      {
        // The snapped point is this corner's position plus any floor shift, not the candidate
        // point.
        return new SnapResult(true, ErrorResult.NoError, new Vector3(this.position.x, this.position.y, this.position.z) + elevationShift);
      }

      return SnapResult.Empty;
    }

    public ErrorResult CheckAngles(Data data, bool roadStart, bool ignoreSelfData)
    {
      // Each wall of this corner other than the one described by data is tested, and the first
      // violation is returned.
      foreach (Wall wall in walls)
      {
        if (!data.Equals(wall.data))
        {
          var angle = MathHelper.GetAngle((data as LineData).targetLine, wall.lineData.targetLine);

          //skip in case of same direction (equal of opposite)
          var equalityTolerance = 0.01f;
          // With ignoreSelfData, lines parallel to the wall (angle within 0.01 of 0 or 180) are
          // skipped.
          if (ignoreSelfData && (Math.Abs(angle) < equalityTolerance ||
              Math.Abs(angle - 180) < equalityTolerance))
            continue;

          // t0 is 0 when the corner sits at the start of the wall's line; for a road start the
          // check uses t0 == 0, otherwise t0 != 0.
          var t0 = wall.lineData.targetLine.GetT(position, true);
          var result = CheckAngleLimits(angle, roadStart ? t0 == 0f : t0 != 0f);
          if (result.error)
          {
            return result;
          }
        }
      }

      return ErrorResult.NoError;
    }

    /// <summary>
    /// With AllowedAngleBetweenLines 29.99 and t0 true, angles in [0, 29.99) or (330.01, 360) fail;
    /// with t0 false, angles in (150.01, 209.99) fail, e.g. 170.
    /// </summary>
    private ErrorResult CheckAngleLimits(float angle, bool t0)
    {
      //last line.end > new line.start
      if (t0)
      {
        if (angle >= 0f && angle < terminal.builder.contentProvider.AllowedAngleBetweenLines)
        {
          return angleLimitErrorResultError;
        }
        else if (angle > 360f - terminal.builder.contentProvider.AllowedAngleBetweenLines && angle < 360f)
        {
          return angleLimitErrorResultError;
        }
      }
      //last line.start < new line.start
      else
      {
        if (angle < 180f + terminal.builder.contentProvider.AllowedAngleBetweenLines && angle > 180f - terminal.builder.contentProvider.AllowedAngleBetweenLines)
        {
          return angleLimitErrorResultError;
        }
      }

      return ErrorResult.NoError;
    }

    public ErrorResult CheckIntersection(Data data, SnappingInfo startSnapping, SnappingInfo endSnapping)
    {
      return ErrorResult.NoError;
    }

    public IgnoreResult NeedIgnore(ISnappedObject snappedObject)
    {
      // Walls are always ignored when snapping against a corner.
      if (snappedObject.snappingTypeId == Wall.kSnappingTypeId)
        return IgnoreResult.True;

      return IgnoreResult.False;
    }

    public bool AngleSnapping(Vector3 startPosition, Vector3 position, out Vector3 newPosition)
    {
      // Corners do no angle snapping: the start position is returned unchanged with false.
      newPosition = startPosition;
      return false;
    }

    public void DrawSnappingGizmo()
    {
    }

    public void Snapped(SnappingInfo snappingInfo)
    {
    }
    
    #endregion

    public void SetColor(Color color)
    {
      // Kept so UpdateMesh can reapply the colour after it replaces the renderer items.
      m_color = color;
      foreach (var item in m_meshRenderer.items)
      {
        item.propertyBlock.SetColor("_Color", color);
      }
    }

    public override string ToString()
    {
      return position.ToString();
    }

    public ObjectPickingTool.SelectionPriority selectionPriority { get; }
    public List<HighlightData> highlightDatas { get; }
    public void Highlight(bool highlight)
    {
    }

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
      return null;
    }
  }
}
