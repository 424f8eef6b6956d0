/*
 * Builds a closed, constant-width band mesh that follows a polygon outline with curved corners.
 * Create makes a child object with a mesh filter, a renderer and an empty mesh, then attaches a
 * SplinePath carrying its Configuration; Awake assigns the configured renderer item, and OnDestroy
 * frees the mesh. UpdateMesh makes two temporary meshes per polygon vertex: a corner fill shaped
 * by a Bézier curve between the offset edges, and a straight strip extruded with the configured
 * profile along each edge, trimmed where the corners begin. The temporary meshes are merged into
 * one submesh on the filter's mesh and then destroyed.
 */
using System.Collections.Generic;
using DrateLix.ComponentModel;
using ExtensionMethods;
using UnityEngine;
using Component = DrateLix.ComponentModel.Component;
using MeshFilter = DrateLix.ComponentModel.MeshFilter;
using MeshRenderer = DrateLix.ComponentModel.MeshRenderer;
using Object = UnityEngine.Object;

namespace DrateLix.Builders.Terminals
{
    public class SplinePath : Component
    {
        /// <summary>
        /// Settings read by Awake and UpdateMesh: cornerAccuracy is the number of Bézier steps per
        /// corner, yOffset raises every generated point, and width is the distance between the two
        /// offset side lines.
        /// </summary>
        public class Configuration
        {
            public int cornerAccuracy = 10;
            public float yOffset;
            public ExtrudeShape extrudeShape;
            public RendererItem rendererItem;
            public float width;
        }
        
        public Shape shape;
        private MeshFilter m_meshFilter;
        private MeshRenderer m_meshRenderer;
        public Configuration configuration;
        
        public static SplinePath Create(string name, DrateLix.ComponentModel.Transform parent, Configuration configuration)
        {
            DrateLix.ComponentModel.GameObject gameObject = new DrateLix.ComponentModel.GameObject(name, parent);
            
            MeshFilter meshFilter = gameObject.AddComponent<MeshFilter>();
            MeshRenderer meshRenderer = gameObject.AddComponent<MeshRenderer>();
            meshFilter.mesh = new Mesh();
            
            // The configuration is set on the instance before it is attached, and Awake
            // dereferences configuration, so a null configuration fails there.
            SplinePath component = gameObject.AddComponent<SplinePath>(new SplinePath
            {
                configuration = configuration,
            });
            
            return component;
        }

        /// <summary>
        /// Scratch polygon for one corner; filled and cleared within each pass of UpdateMesh's
        /// first loop, so it is empty between calls.
        /// </summary>
        public List<Vector3> meshPolygon { get; } = new List<Vector3>();

        /// <summary>
        /// Reused buffer receiving the two oriented end points of each edge path.
        /// </summary>
        private OrientedPoint[] m_orientedPoints = new OrientedPoint[2];
        protected CubicBezier3D m_bezier = new CubicBezier3D(new Vector3[4]);


        public override void Awake()
        {
            base.Awake();
            
            m_meshFilter = gameObject.GetComponent<MeshFilter>();
            m_meshRenderer = gameObject.GetComponent<MeshRenderer>();
            
            m_meshRenderer.items = new [] {configuration.rendererItem};
        }

        public override void Start()
        {
            base.Start();
        }

        public override void OnDestroy()
        {
            base.OnDestroy();
            
            UnityEngine.Object.Destroy(m_meshFilter.mesh);
        }

        public void UpdateMesh(Shape shape)
        {
            this.shape = shape;

            // A closed band needs at least three vertices; with fewer, only the shape is stored
            // and the existing mesh is left unchanged.
            if (shape.mutablePoints.Count < 3)
            {
                return;
            }

            MeshInfo meshInfo = new MeshInfo();
            
            // Slot 2i holds the straight strip of edge i to i+1 and slot 2i+1 the corner at vertex
            // i+1; 4 points give 8 meshes.
            Mesh[] segments = new Mesh[shape.mutablePoints.Count * 2];

            // Maps each edge, in both directions, to the t where its corner starts; the second
            // loop looks edges up as Line(b, a) and Line(a, b), matching the line1 key stored for
            // the same i and the line2 key stored for i-1 (for i = 0, the last iteration).
            Dictionary<Line, float> lineCornerOffsets = new Dictionary<Line, float>();
            
            Vector3 splineOffset = new Vector3(0, configuration.yOffset);
            
            for (int i = 0; i < shape.mutablePoints.Count; i++)
            {
                segments[i * 2] = new Mesh();
                segments[i * 2 + 1] = new Mesh();
                
                // The corner is at b: line1 runs from b back to a and line2 from b on to c, so
                // both start at the corner vertex.
                Vector3 a = shape.mutablePoints[i].ToV3();
                Vector3 b = shape.mutablePoints[(i + 1) % shape.mutablePoints.Count].ToV3();
                Vector3 c = shape.mutablePoints[(i + 2) % shape.mutablePoints.Count].ToV3();

                Line line1 = new Line(b, a);
                Line line1Side = GetSideLine(line1, configuration.width, Side.Left);
                Line line2 = new Line(b, c);
                Line line2Side = GetSideLine(line2, configuration.width, Side.Right);

                Line line1SideFlip = GetSideLine(line1, configuration.width, Side.Right);
                Line line2SideFlip = GetSideLine(line2, configuration.width, Side.Left);
                
                Line line1Extension;
                Line line2Extension;
                
                Vector3 intersection;
                
                // If the left side of line1 and the right side of line2 cross, that crossing is
                // the corner's inner point and the opposite sides form the outer edge; otherwise
                // the flipped pair supplies the crossing and the first pair becomes the outer
                // edge.
                if (!Geometry.Utils.CheckIntersections(line1Side, line2Side, out intersection))
                {
                    Geometry.Utils.CheckIntersections(line1SideFlip, line2SideFlip, out intersection);
                    line1Extension = line1Side;
                    line2Extension = line2Side;
                }
                else
                {
                    line1Extension = line1SideFlip;
                    line2Extension = line2SideFlip;
                }

                Vector2 segmentIntersection;
                
                // segmentIntersection is where the two outer side lines meet when extended; it is
                // the target the curve's inner control points lean toward.
                Geometry.Utils.GetLineIntersection(line1Extension, line2Extension, out segmentIntersection);
                
                // Projecting the inner crossing onto each centre line gives the t where the
                // straight strip stops and the corner begins.
                lineCornerOffsets[line1] = line1.GetT(line1.GetClosestPointToPoint(intersection));
                lineCornerOffsets[line2] = line2.GetT(line2.GetClosestPointToPoint(intersection));
                
                Line cornerLine0 = new Line(line1Extension.GetPoint(lineCornerOffsets[line1]), segmentIntersection.ToV3());
                Line cornerLine1 = new Line(line2Extension.GetPoint(lineCornerOffsets[line2]), segmentIntersection.ToV3());

                // Draws the corner guide lines in the Scene view for 100 seconds.
                Debug.DrawLine(cornerLine0.p0, cornerLine0.p1, Color.green, 100f);
                Debug.DrawLine(cornerLine1.p0, cornerLine1.p1, Color.yellow, 100f);

                // The curve starts and ends on the outer side lines at the corner parameters, and
                // its inner controls sit 75% of the way toward the outer lines' meeting point,
                // rounding the outer corner instead of leaving it sharp.
                Vector3 point0 = line1Extension.GetPoint(lineCornerOffsets[line1]);
                Vector3 point1 = cornerLine0.GetPoint(0.75f);
                Vector3 point2 = cornerLine1.GetPoint(0.75f);
                Vector3 point3 = line2Extension.GetPoint(lineCornerOffsets[line2]);
                
                m_bezier.Setup(point0, point1, point2, point3);

                // With cornerAccuracy 10, t steps 0, 0.1, …, 1.0, giving 11 curve points; adding
                // the inner crossing closes a 12-point fan polygon.
                float cu = 1f / configuration.cornerAccuracy;
                
                for (int j = 0; j <= configuration.cornerAccuracy; j++)
                {
                    var interpolate = m_bezier.GetPoint(cu * j) + splineOffset;
                    meshPolygon.Add(interpolate);
                }
                
                meshPolygon.Add(intersection + splineOffset);
            
                // Draws the finished corner polygon outline in the Scene view.
                for (int j = 0; j < meshPolygon.Count; j++)
                {
                    Vector3 p0 = meshPolygon[j];
                    Vector3 p1 = meshPolygon[(j + 1) % meshPolygon.Count];
                
                    Debug.DrawLine(p0, p1, Color.blue, 100f);
                }
                
                MeshUtils.Generate(segments[i * 2 + 1], meshPolygon);
                meshPolygon.Clear();
            }
            
            for (int i = 0; i < shape.mutablePoints.Count; i++)
            {
                Vector3 a = shape.mutablePoints[i].ToV3();
                Vector3 b = shape.mutablePoints[(i + 1) % shape.mutablePoints.Count].ToV3();

                Line line = new Line(b, a);
                Line lineFlip = new Line(a, b);
                
                // The strip runs between the two trimmed points of edge a to b, each taken at its
                // own stored t, so it meets the corner fills at both ends.
                LineBezier3D lineBezier = new LineBezier3D(line.GetPoint(lineCornerOffsets[line]) + splineOffset, 
                                                                                    lineFlip.GetPoint(lineCornerOffsets[lineFlip]) + splineOffset);
                lineBezier.GenerateAndApplyPathToArray(m_orientedPoints);

                // Extrudes configuration.extrudeShape along the two oriented points into meshInfo,
                // which is then flattened into this edge's slot.
                SplineUtilities.Extrude(meshInfo, configuration.extrudeShape, m_orientedPoints, false);
                segments[i * 2] = new Mesh();
                meshInfo.ToFlatMesh(segments[i * 2]);
            }

            SubMesh subMesh = new SubMesh();
            subMesh.ApplyMeshes(segments);
            // meshInfo is cleared so the final mesh holds only the merged submesh of all corner
            // and edge meshes.
            meshInfo.Clear();
            meshInfo.Add(subMesh);
            meshInfo.ToFlatMesh(m_meshFilter.mesh, Vector3.zero);
            
            // The per-segment meshes are temporary; their geometry is already in the filter's mesh
            // at this point.
            foreach (Mesh mesh in segments)
            {
                UnityEngine.Object.Destroy(mesh);
            }
        }

        /// <summary>
        /// Shifts both endpoints by radius in the direction line.angle + angle, giving a parallel
        /// copy of the line.
        /// </summary>
        private Line GetLine(Line line, float radius, float angle, Vector3 offset)
        {
            Vector3 resultP0 = MathHelper.PointOnCircle(radius, line.angle + angle, line.p0 + offset);
            Vector3 resultP1 = MathHelper.PointOnCircle(radius, line.angle + angle, line.p1 + offset);

            return new Line(resultP0, resultP1);
        }
        
        /// <summary>
        /// Offsets by half the width on the chosen side: with width 0.6 each side line lies 0.3
        /// from the centre, so the left and right lines are 0.6 apart.
        /// </summary>
        private Line GetSideLine(Line line, float width, Side side)
        {
            return GetLine(line, width / 2, side == Side.Left ? 90 : -90, Vector3.zero);
        }
    }
}
