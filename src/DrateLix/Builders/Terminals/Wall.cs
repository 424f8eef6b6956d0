/*
 * Represents a wall between two corners. It rebuilds a two-sided mesh with a top cap whenever a
 * corner moves or an opening changes: openings are cut out of the wall face with Clipper, and what
 * remains is triangulated with EarCut. It also answers snapping, angle and crossing checks for
 * lines being placed near it. When an object is dropped on the wall, the wall splits itself at the
 * object's edge marks and then registers an opening and a room zone on the wall between them.
 * ConstructionManager and ObjectEditor events lift, restore or delete those openings. Awake must
 * run before any mesh work, because it fetches the renderer and the mesh filter.
 */
using ClipperLib;
using EarCutLib;
using ExtensionMethods;
using Geometry;
using DrateLix.ComponentModel;
using DrateLix.Game;
using DrateLix.Game.Zones;
using DrateLix.Utilities;
using System;
using System.Collections.Generic;
using Classes.Game.Builders.ConstructionBuilder;
using Classes.Game.Builders.ConstructionBuilder.Additional;
using UnityEngine;
using UnityEngine.Rendering;
using System.Linq;
using DrateLix.Structures;
using MeshRenderer = DrateLix.ComponentModel.MeshRenderer;
using MeshFilter = DrateLix.ComponentModel.MeshFilter;

namespace DrateLix.Builders.Terminals
{
    /// <summary>
    /// Renderer items and mesh submeshes share one index scheme: left face is 0, right face is 1
    /// and the top cap is 2, as set by indexBySide and by the order in which submeshes are added.
    /// </summary>
    [Serializable] 
    public class Wall : ContentComponent<WallContent>, IWall, ISnappedObject, IRoomPart, IClickableObject, IConstructionTarget, IShapedObject
    {
        /// <summary>
        /// Both corners' positionHasBeenUpdated events trigger a full mesh rebuild once Awake has
        /// subscribed to them.
        /// </summary>
        public Corner corner1 { get; set; }
        public Corner corner2 { get; set; }

        public Terminal terminal { get; set; }

        /// <summary>
        /// Snapping code receives the same LineData object that stores the wall's own line, so
        /// TryToSnap can recognise it by reference.
        /// </summary>
        public Data data => lineData;
        public WallType wallType => m_wallHelper.wallType;

        WallHelper m_wallHelper;
        
        /// <summary>
        /// Created in the constructor with zero points and a single width entry taken from
        /// content.width. Its points are rewritten from the corner positions at the start of every
        /// mesh rebuild.
        /// </summary>
        public LineData lineData { get; set; }
        /// <summary>
        /// Places the bounds box relative to the wall origin. With 0.5 on x and z and 0 on y, a 4
        /// by 3 by 0.2 box gets centre (0, 1.5, 0), so it spans x from -2 to 2 and y from 0 to 3.
        /// </summary>
        Vector3 m_anchor = new Vector3(0.5f, 0f, 0.5f);

        /// <summary>
        /// Reused for every rebuild and cleared each time, so its submesh order always matches
        /// indexBySide.
        /// </summary>
        MeshInfo m_meshInfo = new MeshInfo();

        public Bounds bounds
        {
            get
            {
                // The box is in the wall's local frame, because UpdateMesh moves the transform to
                // the line midpoint and rotates it along the line. IntersectsRay depends on this.
                Vector3 size = new Vector3(lineData.targetLine.length, terminal.contentProvider.floorHeight, content.width);
                Vector3 center = size * 0.5f - new Vector3(size.x * m_anchor.x, size.y * m_anchor.y, size.z * m_anchor.z);

                return new Bounds(center, size);
            }
        }

        private MeshRenderer m_meshRenderer;
        private MeshFilter m_meshFilter;
        private RenderQueueSetter m_renderQueueSetter;

        /// <summary>
        /// These lookups assume the renderer has at least two items; the top-cap index 2 is read
        /// only through GetSubMesh.
        /// </summary>
        private RendererItem leftRendererItem => m_meshRenderer.items[indexBySide[Side.Left]];
        private RendererItem rightRendererItem => m_meshRenderer.items[indexBySide[Side.Right]];

        Material externalMaterial;
        /// <summary>
        /// Maps a side to both the renderer item and the m_meshInfo submesh, so changing an index
        /// here affects both materials and GetSubMesh.
        /// </summary>
        public static Dictionary<Side, int> indexBySide = new Dictionary<Side, int>
        { 
            {Side.Left, 0}, {Side.Right, 1}, {Side.Top, 2}
        };
        
        /// <summary>
        /// Registers a placed object with this wall. Every room of the wall gets a zone built from
        /// the object's HumanRoute shape, keyed by objectEntityId. If the object has a HoleShape,
        /// its opening is cut into the wall. The object must carry an ObjectBoundsShape, because
        /// its result is used without a null check.
        /// </summary>
        public void ReceiveObject(ObjectEditor objectEditor)
        {
            var meshShape = objectEditor.gameObject.GetComponent<ObjectBoundsShape>().GetShape(ShapeLayer.HumanRoute);

            foreach (var room in rooms)
            {
                room.AddZone(new Zone(meshShape, objectEditor.objectEntityId));
            }

            var holeShape = objectEditor.gameObject.GetComponent<HoleShape>();

            if (holeShape != null)
            {
                AddHole(holeShape.hole);
            }

            // These subscriptions are removed again in RemoveObjectEvent, when the object is moved
            // or deleted.
            objectEditor.beginEditingEvent += BeginEditingEvent;
            objectEditor.endEditingEvent += EndEditingEvent;
            
            terminal.builder.NotifyUpdateListeners();
        }

        private ConstructionManager m_constructionManager;
        
        
        /// <summary>
        /// Forwards to the overload that takes a flag, passing true.
        /// </summary>
        public void Destroy() { Destroy(true); }

        /// <summary>
        /// Openings keyed by object id. Their points are stored in the wall-local frame that was
        /// current when each one was added.
        /// </summary>
        public Dictionary<ulong, Hole> holes { get; } = new Dictionary<ulong, Hole>();

        public ObjectPickingTool.SelectionPriority selectionPriority { get; } = ObjectPickingTool.SelectionPriority.Wall;
        
        /// <summary>
        /// Only stores references here. Renderer lookups, event subscriptions and the first mesh
        /// build wait for Awake.
        /// </summary>
        public Wall(WallContent content, Terminal terminal, Corner corner1, Corner corner2, Material externalMaterial)
            : base(content)
        {
            this.corner1 = corner1;
            this.corner2 = corner2;

            this.externalMaterial = externalMaterial;
            this.terminal = terminal;
            m_wallHelper = new WallHelper(this);
            lineData = new LineData(Vector3.zero, Vector3.zero, kSnappingTypeId, new List<float>{ content.width });
        }

        /// <summary>
        /// The order matters: renderer items must exist before SetupSide and the first UpdateMesh,
        /// and the corners must be subscribed so later moves rebuild the mesh.
        /// </summary>
        public override void Awake()
        {
            base.Awake();

            m_constructionManager = DependencyResolver.Get<ConstructionManager>(true);
            
            // These events fire for objects in general; RemoveObjectEvent filters for ids that
            // belong to this wall.
            m_constructionManager.RemoveObjectEvent += RemoveObjectEvent;
            m_constructionManager.PrepareToMoveObjectEvent += MoveObjectEvent;
            
            m_meshRenderer = gameObject.GetComponent<MeshRenderer>();
            
            m_renderQueueSetter = gameObject.GetComponent<RenderQueueSetter>();

            // SetColor writes into every item's property block, so each item gets one here if it
            // has none.
            foreach (var item in m_meshRenderer.items)
            {
                if (item.propertyBlock == null)
                { 
                    item.propertyBlock = new MaterialPropertyBlock();
                }
            }

            m_meshFilter = gameObject.GetComponent<MeshFilter>();

            // Both faces start with the external material on layer 0. SetRoom later replaces the
            // face that looks into a room.
            SetupSide(Side.Left, externalMaterial, 0);
            SetupSide(Side.Right, externalMaterial, 0);

            corner1.positionHasBeenUpdated += PositionHasBeenUpdated;
            corner2.positionHasBeenUpdated += PositionHasBeenUpdated;

            UpdateLineData();
            UpdateMesh();
        }

        /// <summary>
        /// The corner argument is ignored; either corner moving rebuilds the whole wall.
        /// </summary>
        private void PositionHasBeenUpdated(Corner corner)
        {
            UpdateMesh();
        }
        
        public override void Start()
        {
            base.Start();
        }
        
        /// <summary>
        /// Destroys the mesh instance held by the filter and drops every subscription made in
        /// Awake, so corner moves or construction events cannot reach a destroyed wall.
        /// </summary>
        public override void OnDestroy()
        {
            base.OnDestroy();
            
            UnityEngine.Object.Destroy(m_meshFilter.mesh);
            
            corner1.positionHasBeenUpdated -= PositionHasBeenUpdated;
            corner2.positionHasBeenUpdated -= PositionHasBeenUpdated;
            
            m_constructionManager.RemoveObjectEvent -= RemoveObjectEvent;
            m_constructionManager.PrepareToMoveObjectEvent -= MoveObjectEvent;
        }

        /// <summary>
        /// Uses the corners' local positions, so the wall line lives in the same parent space as
        /// the corners.
        /// </summary>
        private void UpdateLineData()
        {
            lineData.UpdatePoints(corner1.transform.localPosition, corner2.transform.localPosition);
        }

        /// <summary>
        /// Converts world-space opening points into the wall's local frame: first subtract the wall
        /// position, then undo the wall rotation. If the id is already present, an error is logged
        /// and the stored opening is kept, but the mesh is still rebuilt.
        /// </summary>
        private void AddHole(Hole hole)
        {
            var wallRotation = Quaternion.Inverse(transform.rotation);
            var localPoints = hole.ConvertAll(x => (SerializableVector3)(wallRotation * (x - transform.position)));
            Hole newHole = new Hole(hole.id, localPoints);

            if (!holes.ContainsKey(hole.id))
            {
                holes.Add(hole.id, newHole);
            }
            else
            {
                Debug.LogError($"already has this hole {hole.id}");
            }

            UpdateMesh();
        }

        private void RemoveHole(Hole hole)
        {
            RemoveHole(hole.id);
        }

        /// <summary>
        /// Removing an unknown id leaves the dictionary unchanged but still triggers a rebuild.
        /// </summary>
        private void RemoveHole(ulong id)
        {
            holes.Remove(id);
            UpdateMesh();
        }

        public void UpdateMesh()
        {
            UpdateMesh(null);
        }

        /// <summary>
        /// Rebuilds the whole wall mesh. A non-null stencilHole is cut in only for this build as a
        /// placement preview and is never stored in holes.
        /// </summary>
        public void UpdateMesh(Hole stencilHole)
        {
            UpdateLineData();

            // The wall transform sits at the line midpoint, and its Y rotation of minus the line
            // angle makes local x run along the wall.
            var center = Vector3.Lerp(lineData.targetLine.p0, lineData.targetLine.p1, 0.5f);

            transform.position = center;
            transform.rotation = Quaternion.Euler(0f, -lineData.angle, 0f);

            // Shadows are cast only once the terminal is built; before that, both faces cast none.
            leftRendererItem.shadowCastingMode = terminal.isBuilt ? ShadowCastingMode.TwoSided : ShadowCastingMode.Off;
            rightRendererItem.shadowCastingMode = terminal.isBuilt ? ShadowCastingMode.TwoSided : ShadowCastingMode.Off;

            // Only the part of the target line between parameters t0 and t1 is used for the face
            // and the top cap.
            float t0 = lineData.t0;
            float t1 = lineData.t1;

            var wallRotation = Quaternion.Inverse(transform.rotation);

            var localPoint1 = wallRotation * (lineData.targetLine.GetPoint(t0) - center);
            var localPoint2 = wallRotation * (lineData.targetLine.GetPoint(t1) - center);

            // The face outline in local space, in the order bottom-start, top-start, top-end,
            // bottom-end. Its height is the floor height. The first and last entries form the
            // bottom edge that the private overload uses as its base line.
            List<Vector3> polygon = new()
            {
                localPoint1,
                new Vector3(localPoint1.x, localPoint1.y + terminal.contentProvider.floorHeight, localPoint1.z),
                new Vector3(localPoint2.x, localPoint2.y + terminal.contentProvider.floorHeight, localPoint2.z),
                localPoint2,
            };

            // The left and right lines bound the wall's thickness, and the top cap is the quad
            // between them lifted to floor height.
            Line localLine1 = lineData.GetLine(0, LineData.Side.Left);
            Line localLine2 = lineData.GetLine(0, LineData.Side.Right);

            List<Vector3> topShape = new()
            {
                wallRotation * (localLine1.GetPoint(t0) - center + new Vector3(0f, terminal.contentProvider.floorHeight, 0f)), 
                wallRotation * (localLine1.GetPoint(t1) - center + new Vector3(0f, terminal.contentProvider.floorHeight, 0f)),
                wallRotation * (localLine2.GetPoint(t1) - center + new Vector3(0f, terminal.contentProvider.floorHeight, 0f)),
                wallRotation * (localLine2.GetPoint(t0) - center + new Vector3(0f, terminal.contentProvider.floorHeight, 0f))
            };

            List<Hole> holesList = new List<Hole>(holes.Values);

            if (stencilHole != null)
            {
                // The preview opening is localised with center rather than transform.position;
                // both are equal at this point, because position was just set to center.
                holesList.Add(new Hole(stencilHole.id, 
                    stencilHole.ConvertAll(x => (SerializableVector3)(wallRotation * (x - center)))));
            }

            // The front face is later moved by +offset and the back face by -offset. If the left
            // line starts 0.1 units from the centre line, the two faces end up 0.2 apart.
            var offset = wallRotation * (lineData.GetLine(0, LineData.Side.Left).p0 - lineData.targetLine.p0);
            
            UpdateMesh(m_meshInfo, polygon, holesList, topShape, offset);

            // ToMesh can fail when the filter's mesh is already destroyed; this is only logged as
            // a warning and the exception is not passed on.
            try
            {
                m_meshInfo.ToMesh(m_meshFilter.mesh);
            }
            catch (Exception)
            {
                Debug.LogWarning("MeshFilter.mesh has been destroyed");
            }
        }

        /// <summary>
        /// First builds one face, either the outline minus its openings or a plain plane, and then
        /// clones it into the front and back faces. The top cap follows. Only x and y of the points
        /// reach Clipper; the z position is restored later from the bottom edge.
        /// </summary>
        private void UpdateMesh(MeshInfo meshInfo, List<Vector3> polygon, List<Hole> holes, List<Vector3> topShape, Vector3 offset)
        {
            SubMesh backMesh = new SubMesh();
            // The bottom edge, running from polygon[0] to polygon[last], which are localPoint1 and
            // localPoint2.
            Line localLine = new Line(polygon[0], polygon[polygon.Count - 1]);

            if (holes.Count > 0)
            {
                // The same edge moved to start at the origin, matching the clip coordinates, which
                // are measured from localLine.p0.
                Line line = new Line(Vector3.zero, localLine.p1 - localLine.p0);
                Line holeLine = new Line(line.p0, line.p1);

                // Clipper works on integers, so coordinates relative to the edge start are
                // multiplied by Shape.clipperScale before rounding.
                float scale = Shape.clipperScale;

                ClipperLib.Clipper clipper = new ClipperLib.Clipper();

                List<List<IntPoint>> holesClipPoints = new List<List<IntPoint>>(holes.Count);
                foreach (var hole in holes)
                {
                    var clipPath = hole.ConvertAll(point =>
                    {
                        var p = point - localLine.p0;
                        return new IntPoint(p.x * scale, p.y * scale);
                    });

                    holesClipPoints.Add(clipPath);
                }

                clipper.AddPaths(holesClipPoints, ClipperLib.PolyType.ptClip, true);

                clipper.AddPath(polygon.ConvertPoints(point =>
                {
                    var p = point - localLine.p0;
                    return new IntPoint(p.x * scale, p.y * scale);
                }), ClipperLib.PolyType.ptSubject, true);

                var tree = new ClipperLib.PolyTree();
                
                // Subtracts every opening from the face with non-zero filling. In the result tree,
                // top-level children are outer contours and their children are the openings inside
                // them.
                clipper.Execute(ClipType.ctDifference, tree, PolyFillType.pftNonZero);

                // When nothing is left, for example when openings cover the whole face, backMesh
                // stays empty and only a log line is written. The front and back copies are then
                // empty too, but the top cap is still added.
                if (tree.Childs.Count > 0)
                {
                    if (tree.Childs.Count > 0)
                    {
                        Mesh[] meshes = new Mesh[tree.Childs.Count];

                        for (int i = 0; i < tree.Childs.Count; i++)
                        {
                            PolyNode polyNode = tree.Childs[i];

                            // Each outer contour is cut by the openings among its own children.
                            var holesPolygons = new List<List<Vector2>>();
                            for (int j = 0; j < polyNode.Childs.Count; j++)
                            {
                                holesPolygons.Add(new List<Vector2>(Shape.PolygonFromClipperPath(polyNode.Childs[j].Contour)));
                            }

                            // Each contour is converted back from Clipper integers to 2D points
                            // before triangulation.
                            Triangulation triangulation = TriangulateShape(Shape.PolygonFromClipperPath(polyNode.Contour), holesPolygons);

                            // The base edge is passed as the target line and the origin-based copy
                            // as the line that maps x to a parameter.
                            meshes[i] = GenerateMeshForTriangulation(triangulation, localLine, holeLine);
                        }

                        backMesh.ApplyMeshes(meshes);
                    }
                    else
                    {
                        Debug.Log("Something went wrong");
                    }
                }
                else
                {
                    Debug.Log("Something went wrong");
                }
            }
            else
            {
                // Without openings the four-point outline becomes a plain plane whose UVs repeat
                // every uvSegmentLength.
                var mesh = SplineUtilities.GeneratePlane(polygon, terminal.content.uvSegmentLength);
                backMesh.ApplyMesh(mesh);
            }

            // Clearing here means the submeshes are added in the order front, back, top, which
            // matches indexBySide Left, Right, Top.
            meshInfo.Clear();

            SubMesh frontMesh = new SubMesh();
                
            frontMesh.ApplyMesh(backMesh);
            // The front face is a flipped copy of the back face, moved to the +offset side.
            frontMesh.Flip(true, false);
            frontMesh.Offset(offset);
            meshInfo.Add(frontMesh);

            SubMesh backMeshCopy = new SubMesh();
                
            backMeshCopy.ApplyMesh(backMesh);
            backMeshCopy.Offset(-offset);
            meshInfo.Add(backMeshCopy);

            
            SubMesh topMesh = new SubMesh();
            // The top cap uses a fixed UV segment length of 10 instead of the content setting.
            topMesh.ApplyMesh(SplineUtilities.GeneratePlane(topShape, 10f));
            meshInfo.Add(topMesh);
        }
        
        /// <summary>
        /// Turns a 2D triangulation back into 3D. Each vertex x is converted to a parameter on the
        /// origin-based line, and that parameter picks a point on the real bottom edge, which
        /// supplies x and z, while y is kept. For a 4-unit edge, x = 1 gives the point a quarter of
        /// the way along.
        /// </summary>
        private Mesh GenerateMeshForTriangulation(Triangulation triangulation, Line targetLine, Line localLine)
        {
            List<List<int>> indices = triangulation.Triangles();

            int[] flattenedIndices = new int[indices.Count * 3];
            // Flattens the per-triangle index lists into the three-per-triangle array that
            // Mesh.triangles expects.
            EarCut.flattenReversed(indices, flattenedIndices);
            Vector3[] vertices = new Vector3[triangulation.vertices.Count];

            Vector2[] uv = new Vector2[triangulation.vertices.Count];
            for (int i = 0; i < triangulation.vertices.Count; i++)
            {
                var vertex = triangulation.vertices[i];

                float tOnLocalLine = localLine.GetT(new Vector3(vertex.x, 0, 0));

                var targetPoint = targetLine.GetPoint(tOnLocalLine);

                var point = new Vector3(targetPoint.x, vertex.y, targetPoint.z);
                vertices[i] = point;

                // u is the horizontal distance from the edge start divided by uvSegmentLength, and
                // v is height over floor height. With segment length 2, a point 3 along and 1.5 up
                // with floor height 3 gets uv (1.5, 0.5).
                float u = Vector3.Distance(targetLine.p0, new Vector3(point.x, targetLine.p0.y, point.z)) / terminal.content.uvSegmentLength;
                uv[i] = new Vector2(u, point.y/terminal.contentProvider.floorHeight);
            }

            vertices.DrawPoly(Color.red);
            
            Mesh mesh = new Mesh { vertices = vertices, triangles = flattenedIndices, uv = uv };
            // Normals and bounds are recalculated because the vertex, triangle and UV arrays were
            // assigned directly.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();

            return mesh;
        }
        
        /// <summary>
        /// EarCut fills the vertex list with the outer shape and its openings and returns triangle
        /// indices. The constraint edges are built from the outer shape only.
        /// </summary>
        private Triangulation TriangulateShape(List<Vector2> shape, List<List<Vector2>> holes)
        {
            List<Vector2> vertices = new List<Vector2>();
            List<TriangleEdge> edges = new List<TriangleEdge>();
            var indices = EarCut.triangulate(shape, ref vertices, ref edges, holes);

            List<TriangleEdge> constraintEdges = new List<TriangleEdge>(shape.Count);

            Triangulation.BuildConstraintEdgesForShape(vertices, shape, constraintEdges);

            Triangulation triangulation = new Triangulation(vertices.Count, constraintEdges) { vertices = vertices };

            triangulation.AddTriangles(indices);

            return triangulation;
        }

        /// <summary>
        /// Reads the submesh with the same index as the side's renderer item; this is only
        /// meaningful after at least one rebuild.
        /// </summary>
        public SubMesh GetSubMesh(Side side)
        {
            return m_meshInfo.Get(indexBySide[side]);
        }

        /// <summary>
        /// Sets _Color in every renderer item's property block. Those blocks are guaranteed to
        /// exist only after Awake.
        /// </summary>
        public void SetColor(Color color)
        {
            foreach (var item in m_meshRenderer.items)
            {
                item.propertyBlock.SetColor("_Color", color);
            }
        }

        /// <summary>
        /// Adds a RenderQueueSetter when the wall has none, then sets its queue value.
        /// </summary>
        public void SetRenderQueue(int renderQueue)
        {
            var setter = gameObject.GetComponent<RenderQueueSetter>() ?? gameObject.AddComponent<RenderQueueSetter>();
            setter.renderQueue = renderQueue;
        }

        /// <summary>
        /// Passed into lineData in the constructor, so the wall's line data carries this snapping
        /// type.
        /// </summary>
        public static TypeId kSnappingTypeId = "Wall";
        public TypeId snappingTypeId => kSnappingTypeId;

        public float objectSize => 1f;

        /// <summary>
        /// A position within 5 units of the wall line snaps to its closest point on the line. A
        /// position 3 units away snaps; one 6 units away gets SnapResult.Empty. The wall's own data
        /// never snaps to itself.
        /// </summary>
        public SnapResult TryToSnap(Data data, Vector3 position, bool isLoading = false, bool snappedToAngle = false)
        {
            if (lineData == data)
            { 
                return SnapResult.Empty;
            }

            var projectionPoint = lineData.targetLine.GetClosestPointToPoint(position);
            var distToProjectionPoint = Vector3.Distance(projectionPoint, position);

            if (distToProjectionPoint < 5f)
            {
                return new SnapResult(true, ErrorResult.NoError, projectionPoint);
            }

            return SnapResult.Empty;
        }

        public static readonly ErrorResult angleLimitAngleResultError = new ErrorResult(true, BuilderErrors.AngleBetweenRoadsError);
        
        
        /// <summary>
        /// Compares the two line angles through DeltaAngle, so the absolute difference falls
        /// between 0 and 180 before the limits are checked.
        /// </summary>
        public ErrorResult CheckAngles(Data data, bool roadStart, bool ignoreSelfData)
        {
            if (ignoreSelfData)
            {
                return ErrorResult.NoError;
            }
            var angle = Mathf.Abs(Mathf.DeltaAngle((data as LineData).targetLine.angle, lineData.targetLine.angle));
            return CheckAngleLimits(terminal.builder, angle);
        }

        /// <summary>
        /// Rejects lines that are close to parallel in either direction. With an allowed angle of
        /// 15, 10 and 170 both fail, while 90 passes.
        /// </summary>
        public static ErrorResult CheckAngleLimits(TerminalBuilder builder, float angle)
        {
            if (angle < builder.contentProvider.AllowedAngleBetweenLines)
            {
                return angleLimitAngleResultError;
            }

            if (angle > 180f - builder.contentProvider.AllowedAngleBetweenLines)
            {
                return angleLimitAngleResultError;
            }

            return ErrorResult.NoError;
        }

        /// <summary>
        /// Lines that start or end snapped to this wall or to either of its corners are accepted.
        /// Any other line is rejected if its 2D segment crosses the wall segment.
        /// </summary>
        public ErrorResult CheckIntersection(Data data, SnappingInfo startSnapping, SnappingInfo endSnapping)
        {
            if (startSnapping.isSnapped && Equals(startSnapping.snappedObject, this) ||
                endSnapping.isSnapped && Equals(endSnapping.snappedObject, this))
            {
                return ErrorResult.NoError;
            }

            if (startSnapping.isSnapped && Equals(startSnapping.snappedObject, corner1) ||
                startSnapping.isSnapped && Equals(startSnapping.snappedObject, corner2))
            {
                return ErrorResult.NoError;
            }
            
            if (endSnapping.isSnapped && Equals(endSnapping.snappedObject, corner1) ||
                endSnapping.isSnapped && Equals(endSnapping.snappedObject, corner2))
            {
                return ErrorResult.NoError;
            }
            
            if (startSnapping.isSnapped && Equals(startSnapping.snappedObject, this) ||
                endSnapping.isSnapped && Equals(endSnapping.snappedObject, this))
            {
                return ErrorResult.NoError;
            }

            if (Utils.GetLineSegmentsIntersection(lineData.targetLine.p0.ToV2(), lineData.targetLine.p1.ToV2(),
                startSnapping.position.ToV2(), endSnapping.position.ToV2(), out var intersection))
            {
                return new ErrorResult(true, BuilderErrors.WallsIntersectionError);
            }
            return ErrorResult.NoError;
        }

        /// <summary>
        /// Never asks for this wall to be ignored.
        /// </summary>
        public IgnoreResult NeedIgnore(ISnappedObject snappedObject)
        {
            return IgnoreResult.False;
        }


        /// <summary>
        /// Never snaps by angle; newPosition is always the start position.
        /// </summary>
        public bool AngleSnapping(Vector3 startPosition, Vector3 position, out Vector3 newPosition)
        {
            newPosition = startPosition;
            return false;
        }

        public void DrawSnappingGizmo()
        {
        }

        public void Snapped(SnappingInfo snappingInfo)
        {
        }


        public List<Room> rooms => m_wallHelper.rooms;
        public int holesAmount => holes.Count;

        public void Add(Room room)
        {
            m_wallHelper.Add(room);
        }

        /// <summary>
        /// The side facing the room is looked up and reset to the external material on layer 0
        /// before the helper forgets the room.
        /// </summary>
        public void Remove(Room room)
        {
            var side = m_wallHelper.GetSide(corner1, corner2, room);
            SetupSide(side, externalMaterial, 0);
            m_wallHelper.Remove(room);
        }

        private void SetupSide(Side side, Material material, int layer)
        {
            // Before Awake there is no renderer yet, so the call does nothing. Unknown sides are
            // ignored too.
            if (m_meshRenderer == null || side == Side.Unknown)
            {
                return;
            }

            var item = m_meshRenderer.items[indexBySide[side]];
            item.layer = layer;
            item.material = material;
        }
        
        public Side GetSide(Room room)
        {
            return m_wallHelper.GetSide(corner1, corner2, room);
        }

        /// <summary>
        /// The helper records the room first; then the face looking into it gets the room's wall
        /// material on the internals layer.
        /// </summary>
        public void SetRoom(Room room)
        {
            m_wallHelper.SetRoom(room);
            var side = m_wallHelper.GetSide(corner1, corner2, room);
            SetupSide(side, room.wallMaterial, Global.TerminalInternalsLayer);
        }
        
        public bool HasRoom(Corner corner1, Corner corner2, Side direction)
        {
            return m_wallHelper.HasRoom(corner1, corner2, direction);
        }
        
        public Room GetRoom(Corner corner1, Corner corner2, Side direction)
        {
            return m_wallHelper.GetRoom(corner1, corner2, direction);
        }

        public bool ShouldIgnoreCollision(IConstructionObject constructionObject, IConstructionTarget constructionTarget)
        {
            if (constructionTarget == this)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// The same list instance is returned by every successful call and cleared at the start of
        /// the next one, so callers must not keep it.
        /// </summary>
        List<TargetInputResult> m_cachedResults = new List<TargetInputResult>(1);

        /// <summary>
        /// Offers a placement on this wall for an object being built. It projects the input onto
        /// the wall line, picks a rotation and, for creation, nudges the object so its edge marks
        /// land on wall ends. It returns null when the input is too far away or the object would
        /// straddle a corner.
        /// </summary>
        public List<TargetInputResult> CanAcceptInput(IConstructionObject constructionObject, InputData inputData, bool strict)
        {
            var projectionPoint = lineData.targetLine.GetClosestPointToPoint(inputData.position);
            var distToProjectionPoint = Vector3.Distance(projectionPoint, inputData.position);

            // Distances under 0.01 count as exactly on the line. While loading, any other distance
            // is rejected outright.
            if (distToProjectionPoint < 0.01f)
            {
                distToProjectionPoint = 0f;
            }
            else if (Global.isLoading)
            {
                return null;
            }

            float maxDistance = 5f;

            m_cachedResults.Clear();

            Quaternion rotation = Quaternion.identity;

            if (distToProjectionPoint < maxDistance)
            {
                // On inner walls the object faces from the wall toward the mouse. If the mouse
                // lies on the line, there is no direction, so the object keeps its current
                // rotation.
                if (m_wallHelper.wallType == WallType.Inner)
                {
                    var dir = inputData.mousePosition - projectionPoint;
                    
                    if (dir.magnitude < 0.01f)
                    {
                        rotation = constructionObject.rotation;
                    }
                    else
                    {
                        rotation = Quaternion.LookRotation(dir);
                    }
                }
                else
                {
                    // Other walls face along the wall, turned 180 degrees when the first room does
                    // not share the corner direction: an angle of 270 becomes 90. This branch
                    // reads rooms[0], so the wall must have at least one room.
                    float angle = lineData.angle;

                    if (!WallHelper.IsSameDirection(rooms[0], corner1, corner2))
                    {
                        angle = (angle + 180f) % 360f;
                    }
                    
                    rotation = Quaternion.Euler(0f, -angle, 0f);
                }

                CreationManager creationManager = constructionObject as CreationManager;

                if (creationManager != null)
                {
                    // The SplitWall child's left and right marks are the points where the object
                    // would split the wall.
                    var split = creationManager.GetComponentInChildren<SplitWall>();
                    
                    var leftPos = GetClosestPointOnLineSides(lineData.targetLine, projectionPoint + rotation * split.left.localPosition, out var leftDistance);
                    var rightPos = GetClosestPointOnLineSides(lineData.targetLine, projectionPoint + rotation * split.right.localPosition, out var rightDistance);

                    // If either mark is within 5 units of a wall end, the object is shifted so
                    // that the nearer mark sits exactly on that end.
                    if (leftDistance < 5f || rightDistance < 5f)
                    {
                        projectionPoint = leftDistance < rightDistance ? leftPos - rotation * split.left.localPosition : rightPos - rotation * split.right.localPosition;
                    }
                    else
                    {
                        var cornerLine = new Line(projectionPoint + rotation * split.left.localPosition, projectionPoint + rotation * split.right.localPosition);
                        
                        // Otherwise the placement is refused when either corner lies strictly
                        // between the two marks, meaning a parameter between 0 and 1 on the mark
                        // line.
                        var tCorner1 = cornerLine.GetT(corner1.position, true);

                        if (tCorner1 > 0 && tCorner1 < 1)
                        {
                            return null;
                        }
                        
                        var tCorner2 = cornerLine.GetT(corner2.position, true);

                        if (tCorner2 > 0 && tCorner2 < 1)
                        {
                            return null;
                        }
                    }
                }

                m_cachedResults.Add(new TargetInputResult(null, distToProjectionPoint, new TransformInfo(rotation, projectionPoint), false));
                return m_cachedResults;
            }

            return null;
        }

        /// <summary>
        /// Returns whichever end of the line is nearer, with its distance; on a tie, p1 wins.
        /// </summary>
        Vector3 GetClosestPointOnLineSides(Line targetLine, Vector3 position, out float distance)
        {
            float dist1 = Vector3.Distance(targetLine.p0, position);
            float dist2 = Vector3.Distance(targetLine.p1, position);

            distance = dist1 < dist2 ? dist1 : dist2;

            return dist1 < dist2 ? targetLine.p0 : targetLine.p1;
        }

        /// <summary>
        /// Rebuilding without a stencil removes any preview opening drawn by AcceptInput.
        /// </summary>
        public void DiscardLastChanges()
        {
            UpdateMesh(null);
        }

        public void ApplyLastChanges()
        {
        }
        
        /// <summary>
        /// Places an object across this wall. Each edge mark is projected onto the wall and then
        /// either snapped to an existing corner or turned into a new corner by splitting the wall.
        /// The wall between the two corners then receives the object.
        /// </summary>
        public void ReceiveObject(IGameObjectInfo objectInfo, ObjectEditor objectEditor)
        {
            var split = objectEditor.gameObject.GetComponentInChildren<SplitWall>();

            var leftWallPoint = lineData.targetLine.GetClosestPointToPoint(split.left.position);
            
            // When no corner is near, SplitWall creates one and returns the two walls that replace
            // this one.
            var leftSnapping = terminal.snappingHelper.SnapToNearest(Corner.kSnappingTypeId, null, leftWallPoint);
            
            IWall newWall1 = null;
            IWall newWall2 = null;
            
            var leftCorner = leftSnapping != null && leftSnapping.isSnapped ? leftSnapping.snappedObject as Corner : terminal.SplitWall(this, leftWallPoint, out newWall1, out newWall2);

            var rightWallPoint = lineData.targetLine.GetClosestPointToPoint(split.right.position);
            
            IWall wall = this;
            
            // no snapping means that left corner was generated by splitting current wall, we should pick wall
            // other from current if we want to generate right corner.
            if (leftSnapping == null || !leftSnapping.isSnapped)
            {
                // OppositeWall returns whichever new wall passes within 0.01 of the right point,
                // or null if neither does.
                wall = OppositeWall(rightWallPoint, newWall1, newWall2);
            }

            // The left corner is excluded, so both marks cannot snap to the same corner.
            var rightSnapping = terminal.snappingHelper.SnapToNearest(Corner.kSnappingTypeId, null, rightWallPoint, null, new List<ISnappedObject> { leftCorner });
            
            var rightCorner = rightSnapping != null && rightSnapping.isSnapped ? rightSnapping.snappedObject as Corner : terminal.SplitWall(wall, rightWallPoint, out var newWall3, out var newWall4);

            leftCorner.UpdateMesh(true);
            rightCorner.UpdateMesh(true);

            ((terminal.builder.GetCommonWall(leftCorner, rightCorner) as Wall)).ReceiveObject(objectEditor);
            
            // Refreshes the terminal shape after the split and the new opening.
            terminal.UpdateShape();
        }

        /// <summary>
        /// Exceptions from the lookups are written to the console and rethrown.
        /// </summary>
        IWall OppositeWall(Vector3 cornerPosition, IWall wall1, IWall wall2)
        {
            try
            {
                var cornerPos1 = wall1.lineData.targetLine.GetClosestPointToPoint(cornerPosition);
            
                if (Vector3.Distance(cornerPosition, cornerPos1) < 0.01f)
                {
                    return wall1;
                }
                
                var cornerPos2 = wall2.lineData.targetLine.GetClosestPointToPoint(cornerPosition);
            
                if (Vector3.Distance(cornerPosition, cornerPos2) < 0.01f)
                {
                    return wall2;
                }
            }
            catch (Exception e)
            {
                System.Console.WriteLine(e);
                throw;
            }

            return null;
        }

        /// <summary>
        /// Holds an opening that was lifted out while its object is being edited, so
        /// EndEditingEvent can put it back.
        /// </summary>
        private Hole m_editingHole;

        /// <summary>
        /// ConstructionManager raises this for every removed object; work is done only when the id
        /// is one of this wall's openings or an edit is in progress. Room zones, the opening and
        /// any edit state are cleared, listeners are notified, and the editor subscriptions from
        /// ReceiveObject are dropped.
        /// </summary>
        private void RemoveObjectEvent(ObjectEditor objectEditor, ulong id)
        {
            if (holes.ContainsKey(id) || m_editingHole != null)
            {
                foreach (var room in rooms)
                {
                    room.RemoveZone(id);
                }

                RemoveHole(id);

                m_editingHole = null;

                terminal.builder.NotifyUpdateListeners();

                terminal.UpdateAll();

                objectEditor.beginEditingEvent -= BeginEditingEvent;
                objectEditor.endEditingEvent -= EndEditingEvent;
            }
        }

        /// <summary>
        /// A move is handled exactly like a removal; isUpgrading is ignored.
        /// </summary>
        private void MoveObjectEvent(ObjectEditor objectEditor, ulong id, bool isUpgrading)
        {
            RemoveObjectEvent(objectEditor, id);
        }
        
        /// <summary>
        /// Lifts the object's opening out of the wall while its object is edited, so the wall is
        /// drawn without it.
        /// </summary>
        private void BeginEditingEvent(ObjectEditor objectEditor, ulong objectId)
        {
            if (holes.ContainsKey(objectId))
            {
                m_editingHole = holes[objectId];
                RemoveHole(objectId);
            }
        }

        /// <summary>
        /// Puts the lifted opening back under its own id. The indexer is used, so an existing entry
        /// is overwritten instead of throwing as Add would.
        /// </summary>
        private void EndEditingEvent(ObjectEditor objectEditor, ulong objectId)
        {
            if (m_editingHole != null)
            {
                holes[m_editingHole.id] = m_editingHole;
                UpdateMesh();
                m_editingHole = null;
            }
        }

        public void SetupObjectEditor(ObjectEditor objectEditor, CreationManager creationManager)
        {
        }

        public ShapeLayer GetShapeLayer()
        {
            return ShapeLayer.Default;
        }

        /// <summary>
        /// Only a CreationManager with a HoleShape gets a preview. The opening is drawn as a
        /// stencil and not stored; DiscardLastChanges removes it again.
        /// </summary>
        public void AcceptInput(IConstructionObject constructionObject)
        {
            CreationManager creationManager = constructionObject as CreationManager;

            if (creationManager == null)
                return;

            var holeShape = creationManager.gameObject.GetComponent<HoleShape>();

            if (holeShape != null)
            {
                UpdateMesh(holeShape.hole);
            }
        }
        
        /// <summary>
        /// The mask and async arguments are ignored; the shape always comes from the wall line.
        /// </summary>
        public Shape GetShape(ShapeLayer mask, bool async = false)
        {
            return lineData.GetShape();
        }

        public virtual IEnumerator<Shape> GetShapesEnumerator(ShapeLayer mask, bool async = false)
        {
            yield return GetShape(mask, async);
        }

        public Shape[] GetShapes(ShapeLayer mask, bool async = false)
        {
            return new Shape[] { GetShape(mask, async) };
        }

        public bool IsShapeObjectFor(UnityEngine.GameObject gameObject)
        {
            return false;
        }

        public ShapeLayer ObstacleForLayer(GameObjectInfo.PlacementDestination objectInfoPlacementDestination)
        {
            return GetShapeLayer();
        }

        /// <summary>
        /// Builds a new single-entry list on each read, from the HighlightedObject component's mesh
        /// and matrix.
        /// </summary>
        public List<HighlightData> highlightDatas
        {
            get
            {
                List<HighlightData> datas = new List<HighlightData>();

                IMeshObject highlightedObject = gameObject.GetComponent<HighlightedObject>();
                datas.Add(new HighlightData(highlightedObject.mesh, highlightedObject.localToWorldMatrix));

                return datas;
            }
        }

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
            return "RoomWindow";
        }

        /// <summary>
        /// Multiplies by the upper 3×3 of the matrix only, so translation is ignored. That is the
        /// right treatment for a ray direction: a pure translation leaves the direction unchanged.
        /// </summary>
        private static Vector3 TransformNormal(in Vector3 normal, in Matrix4x4 matrix)
        {
            return new Vector3(
                normal.x * matrix.m00 + normal.y * matrix.m01 + normal.z * matrix.m02,
                normal.x * matrix.m10 + normal.y * matrix.m11 + normal.z * matrix.m12,
                normal.x * matrix.m20 + normal.y * matrix.m21 + normal.z * matrix.m22
            );
        }

        /// <summary>
        /// Moves the ray into wall-local space, where bounds is defined. The returned distance is
        /// therefore measured in local units.
        /// </summary>
        public bool IntersectsRay(Ray ray, out float distance)
        {
            var mtx = Matrix4x4.Inverse(transform.localToWorldMatrix);

            // Convert the ray into this mesh's local space
            var localRay = ray;
            localRay.origin = mtx.MultiplyPoint(localRay.origin);
            localRay.direction = TransformNormal(localRay.direction, mtx).normalized;

            if (bounds.IntersectRay(localRay, out distance))
            {
                return true;
            }

            return false;
        }
    }
}
