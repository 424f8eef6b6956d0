/*
 * Draws a room floor's outline stroke as a mesh and lets the floor act as a construction target.
 * RoomFloorStrokeContent.Create makes a "FloorStroke" object under the room's transform and
 * attaches the component and a HighlightedObject. Awake caches the mesh filter, renderer and
 * render-queue setter, Start gives the first renderer item a fresh MaterialPropertyBlock, and
 * OnDestroy frees the generated mesh. UpdateMesh stores the floor shape and rebuilds the mesh from
 * it, and CanAcceptInput tests positions against that stored shape, so a shape must be assigned
 * before input is checked. When an object editor is set up on this target, the edited object's
 * human-route footprint becomes a new zone of the room.
 */
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using DrateLix.ComponentModel;
using ExtensionMethods;
using DrateLix.Structures;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using MeshFilter = DrateLix.ComponentModel.MeshFilter;
using MeshRenderer = DrateLix.ComponentModel.MeshRenderer;
using Object = UnityEngine.Object;

namespace DrateLix.Builders.Terminals
{
    [System.Serializable]
    public class RoomFloorStroke : ContentComponent<RoomFloorStrokeContent>, IConstructionTarget
    {
        public Shape shape;
        public Room room;
        /// <summary>
        /// Static initializers run in textual order, so this must stay above
        /// m_floorOutlineExtrudeShape, which reads it; moved below, the profile would be built with
        /// a width of 0.
        /// </summary>
        private static float m_floorOutlineWidth = 0.6f;

        /// <summary>
        /// Flat two-vertex profile centred on zero with upward normals: with a width of 0.6 the
        /// vertices sit at x = -0.3 and x = 0.3.
        /// </summary>
        private static ExtrudeShape m_floorOutlineExtrudeShape = new ExtrudeShape
        {
            vertices = new []
            {
                new ExtrudeShape.Vertex(new Vector2(-0.5f * m_floorOutlineWidth, 0), Vector3.up, 1, 1),
                new ExtrudeShape.Vertex(new Vector2(0.5f * m_floorOutlineWidth, 0), Vector3.up, 1, 1),
            },
        };
        
        private MeshFilter m_meshFilter;
        private MeshRenderer m_meshRenderer;
        private RenderQueueSetter m_renderQueueSetter;
        private int m_floorIndex;

        /// <summary>
        /// Write-only; forwards the value to the RenderQueueSetter cached in Awake, so setting it
        /// before Awake throws a null reference.
        /// </summary>
        public int renderQueueOffset
        {
            set => m_renderQueueSetter.renderQueue = value;
        }

        /// <summary>
        /// One result list reused by every CanAcceptInput call; each call clears it, so a caller
        /// holding the returned list sees its contents replaced by the next call.
        /// </summary>
        private List<TargetInputResult> m_cachedResults = new List<TargetInputResult>(1);
        
        public RoomFloorStroke(RoomFloorStrokeContent content, Room room, int floor) : base(content)
        {
            this.room = room;
            m_floorIndex = floor;
        }

        public override void Awake()
        {
            base.Awake();
            m_meshFilter = gameObject.GetComponent<MeshFilter>();
            m_meshRenderer = gameObject.GetComponent<MeshRenderer>();
            m_renderQueueSetter = gameObject.GetComponent<RenderQueueSetter>();
        }

        public override void Start()
        {
            base.Start();
            m_meshRenderer.items[0].propertyBlock = new MaterialPropertyBlock();
        }

        public override void OnDestroy()
        {
            base.OnDestroy();
            UnityEngine.Object.Destroy(m_meshFilter.mesh);
        }

        public void UpdateMesh(Shape shape)
        {
            this.shape = shape;

            // With fewer than 2 points no stroke is built, but the shape is already stored, so
            // CanAcceptInput still tests against it.
            if (shape.mutablePoints.Count < 2)
            {
                return;
            }

            // The stroke is generated 0.004 units above the transform's local position.
            float offset = 0.004f;
            
            List<Vector2> resultPoints;
            // A closed outline repeats its first point at the end; dropping that duplicate turns
            // [A, B, C, D, A] into [A, B, C, D]. Open outlines are passed on as the same list
            // instance.
            if (shape.mutablePoints.First() == shape.mutablePoints.Last())
            {
                resultPoints = shape.mutablePoints.GetRange(0, shape.mutablePoints.Count - 1);
            }
            else
            {
                resultPoints = shape.mutablePoints;
            }
            
            MeshUtils.Generate(m_meshFilter.mesh, resultPoints, transform.localPosition + new Vector3(0, offset));
        }

        #region IConstructionTarget implementation

        public bool ShouldIgnoreCollision(IConstructionObject constructionObject, IConstructionTarget constructionTarget)
        {
            return false;
        }

        public List<TargetInputResult> CanAcceptInput(IConstructionObject constructionObject, InputData inputData, bool strict)
        {
            // Only positions inside the floor polygon, tested in 2D via ToV2, yield a result;
            // outside it returns null rather than an empty list.
            if (!shape.ContainsPoint(constructionObject.position.ToV2(), Geometry.PositionInPolygon.inPolygon))
            {
                return null;
            }
            
            m_cachedResults.Clear();
            // The single result keeps the construction object's own rotation but takes its
            // position from the input data.
            m_cachedResults.Add(new TargetInputResult(null, 0f, new TransformInfo(constructionObject.rotation, inputData.position), false));
            
            return m_cachedResults;
        }

        public void DiscardLastChanges()
        {
        }

        public void ApplyLastChanges()
        {
        }

        public void ReceiveObject(IGameObjectInfo objectInfo, ObjectEditor objectEditor)
        {
        }

        public void SetupObjectEditor(ObjectEditor objectEditor, CreationManager creationManager)
        {
            // The edited object must carry an ObjectBoundsShape; its HumanRoute layer becomes the
            // zone. Each call adds another zone tagged with the object's entity id.
            Shape shape = objectEditor.gameObject.GetComponent<ObjectBoundsShape>().GetShape(ShapeLayer.HumanRoute);
            room.AddZone(new Game.Zones.Zone(shape, objectEditor.objectEntityId));
        }

        public ShapeLayer GetShapeLayer()
        {
            return ShapeLayer.Default;
        }

        public void AcceptInput(IConstructionObject constructionObject)
        {
        }

        #endregion

        public override void Update()
        {
            base.Update();
        }
    }

    public class RoomFloorStrokeContent : ComponentModel.VisualContent
    {
        public override void Refresh()
        {
            base.Refresh();
        }

        /// <summary>
        /// HighlightedObject is added to the same game object after the stroke component, and the
        /// stroke component is returned.
        /// </summary>
        public RoomFloorStroke Create(Room room, int floorIndex)
        {
            var component = Create("FloorStroke", room.transform, true)
                .AddComponent<RoomFloorStroke>(new RoomFloorStroke(this, room, floorIndex));
            component.gameObject.AddComponent<HighlightedObject>();

            return component;
        }
    }
}
