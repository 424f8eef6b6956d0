/*
 * Draws a room's floor and serves as a construction target on it. UpdateMesh turns the room shape
 * into a floor mesh. An object whose position lies inside the shape is accepted, and when received
 * its human-route footprint is added to the room as a zone with the object's id; removing an
 * object, or preparing to move one, removes that zone again. Construction manager events are
 * subscribed in Awake and released in OnDestroy, each change being followed by a notice to the
 * builder's update listeners.
 */
namespace DrateLix.Builders.Terminals
{
  using System.Collections.Generic;
  using System.Linq;
  using ComponentModel;
  using ExtensionMethods;
  using Game.Zones;
  using DrateLix.Structures;
  using UnityEngine;
  using Utilities;
  using MeshFilter = DrateLix.ComponentModel.MeshFilter;
  using MeshRenderer = DrateLix.ComponentModel.MeshRenderer;

  [System.Serializable]
  public class RoomFloor : ContentComponent<RoomFloorContent>, IConstructionTarget
  {
    public Shape shape;
    public Room room;
    private MeshFilter m_meshFilter;
    private MeshRenderer m_meshRenderer;
    private RenderQueueSetter m_renderQueueSetter;
    private int m_floorIndex;
    private RoomFloorStroke m_floorStroke;
    private ConstructionManager m_constructionManager;

    public RoomFloor(RoomFloorContent content, Room room, int floor) : base(content)
    {
      this.room = room;
      this.m_floorIndex = floor;
    }

    public override void Awake()
    {
      base.Awake();

      m_meshFilter = gameObject.GetComponent<MeshFilter>();
      m_meshRenderer = gameObject.GetComponent<MeshRenderer>();
      m_renderQueueSetter = gameObject.GetComponent<RenderQueueSetter>();
      m_floorStroke = content.floorStrokeContent.Create(room, this.m_floorIndex);
      m_constructionManager = DependencyResolver.Get<ConstructionManager>(true);
      m_constructionManager.RemoveObjectEvent += this.RemoveObjectEvent;
      m_constructionManager.PrepareToMoveObjectEvent += this.MoveObjectEvent;
    }
    
    public override void Start()
    {
      base.Start();
      
      // The first renderer item gets its own property block once the object starts.
      m_meshRenderer.items[0].propertyBlock=new MaterialPropertyBlock();
    }

    public override void OnDestroy()
    {
      base.OnDestroy();

      // The floor's mesh is destroyed with the floor, and both construction manager handlers are
      // released.
      Object.Destroy(m_meshFilter.mesh);
      m_constructionManager.RemoveObjectEvent -= this.RemoveObjectEvent;
      m_constructionManager.PrepareToMoveObjectEvent -= this.MoveObjectEvent;
    }

    public int renderQueueOffset { set => m_renderQueueSetter.renderQueue = value; }

    public void UpdateMesh(Shape shape)
    {
      this.shape = shape;
      // Shapes with fewer than 2 points leave the current mesh untouched.
      if (shape.mutablePoints.Count < 2)
      {
        return;
      }

      var path = shape;
      gameObject.SetActive(path != null);
      m_floorStroke.gameObject.SetActive(path != null);
      if (path == null)
        return;

      //slightly offset
      var offset = 0.006f;
      // Repeated points are removed, and a closing point equal to the first is dropped before the
      // mesh is generated.
      var points = path.mutablePoints.Distinct<Vector2>().ToList();
      var cleanPoints = points.First() == points.Last() ? points.GetRange(0, points.Count - 1) : points;
      // The mesh is lifted 0.006 units above the floor's local position.
      MeshUtils.Generate(m_meshFilter.mesh, cleanPoints, this.transform.localPosition + new Vector3(0f, offset, 0f));
      m_floorStroke.gameObject.SetActive(false);
    }

    public bool ShouldIgnoreCollision(IConstructionObject constructionObject, IConstructionTarget constructionTarget)
    {
      return false;
    }

    /// <summary>
    /// One list is reused for every accepted input, so a result is only valid until the next call.
    /// </summary>
    private List<TargetInputResult> m_cachedResults = new List<TargetInputResult>(1);
    public List<TargetInputResult> CanAcceptInput(IConstructionObject constructionObject, InputData inputData,
      bool strict)
    {
      //is an inside zone
      if (this.shape.ContainsPoint(constructionObject.position.ToV2(), Geometry.PositionInPolygon.inPolygon))
      {
        m_cachedResults.Clear();
        m_cachedResults.Add(new TargetInputResult(null, 0f,
          new TransformInfo(constructionObject.rotation, inputData.position)));
        return m_cachedResults;
      }
      else
        return null;
    }

    public void DiscardLastChanges()
    {
    }

    public void ApplyLastChanges()
    {
    }

    public void ReceiveObject(IGameObjectInfo objectInfo, ObjectEditor objectEditor)
    {
      // The placed object's human-route footprint becomes a zone identified by the object's entity
      // id.
      var shape = objectEditor.gameObject.GetComponent<ObjectBoundsShape>().GetShape(ShapeLayer.HumanRoute);
      room.AddZone(new Zone(shape, objectEditor.objectEntityId));
      room.terminal.builder.NotifyUpdateListeners();
    }

    private void RemoveObjectEvent(ObjectEditor objectEditor, ulong id)
    {
      room.RemoveZone(id);
      room.terminal.builder.NotifyUpdateListeners();
    }

    private void MoveObjectEvent(ObjectEditor objectEditor, ulong id, bool isUpgrading)
    {
      // Preparing to move an object removes its zone the same way removal does; it is added again
      // when the object is received.
      RemoveObjectEvent(objectEditor, id);
    }

    public void SetupObjectEditor(ObjectEditor objectEditor, CreationManager creationManager)
    {
    }

    public ShapeLayer GetShapeLayer()
    {
      return ShapeLayer.Default;
    }

    public void AcceptInput(IConstructionObject constructionObject)
    {
    }

    public override void Update()
    {
      base.Update();
    }
  }
}
