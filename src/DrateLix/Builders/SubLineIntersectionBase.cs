/*
 * Abstract base for a visual piece of a road intersection that owns line elements built from
 * Bezier curves. The helpers create an element from content, store its curve as offsets from this
 * object's position, sample the curve into a shared static point buffer and extrude the element's
 * mesh along the samples. Subclasses implement Setup and the two gizmo colours, and the polygon
 * lists are drawn as closed gizmo outlines. Clear, which also runs on destroy, destroys each
 * stored element and empties its list.
 */
using ExtensionMethods;
using DrateLix.Roads;
using System.Collections.Generic;
using UnityEngine;

namespace DrateLix.Builders
{
    public abstract class SubLineIntersectionBase<TContent> : VisualTransform<TContent>, ISubLineIntersection where TContent : VisualContent
    {
        /// <summary>
        /// The sample buffers are static, so every instance shares them; each helper passes the
        /// filled buffer to Extrude at once. They are sized 2 for straight cross lines and 20 for
        /// cubic curves.
        /// </summary>
        private static OrientedPoint[] m_crossOrientedPoints = new OrientedPoint[2];
        private static OrientedPoint[] m_orientedPoints = new OrientedPoint[20];
        protected List<LineElement> m_roadBorders = new List<LineElement>();
        protected List<LineElement> m_roadLines = new List<LineElement>();
        protected List<LineElement> m_roadCrossLine = new List<LineElement>();
        protected List<LineTexture> m_lineTextures = new List<LineTexture>();
        /// <summary>
        /// Applied in Init, after base initialisation, rather than in the constructor.
        /// </summary>
        private Color m_defaultColor;

        public TypeId typeId { get; set; }
        public List<Vector2> simplePolygon { get; } = new List<Vector2>();
        public List<Vector2> advancedPolygon { get; } = new List<Vector2>();
        public List<Vector3> meshPolygon { get; } = new List<Vector3>();

        public SubLineIntersectionBase(TContent content, TypeId typeId, TransformObject parent, Color color)
            : base(content, parent, Vector3.zero, Quaternion.identity)
        {
            this.typeId = typeId;
            m_defaultColor = color;
        }

        public override void Init()
        {
            base.Init();
            SetColor(m_defaultColor);
        }

        public void SetColor(Color color)
        {
            SetColor(color, true);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            // Base teardown runs first, then the owned elements are destroyed.
            Clear();
        }

        /// <summary>
        /// Destroys the elements in every list and empties the lists, so that a later Setup starts
        /// with none.
        /// </summary>
        public virtual void Clear()
        {
            ClearRoadBorders();
            ClearRoadLines();
            ClearRoadCrossLines();
            ClearLineTextures();
        }

        public abstract void Setup(
            IntersectionInfo globalIntersectionInfo,
            IntersectionInfo subIntersectionInfo,
            LineObjectLayerContent layerContent,
            int layerIndex,
            bool crossed,
            LineContentProvider contentProvider);

        private void ClearRoadBorders()
        {
            foreach (var roadBorder in m_roadBorders)
                roadBorder.Destroy();
            m_roadBorders.Clear();
        }

        private void ClearRoadLines()
        {
            foreach (var roadLine in m_roadLines)
                roadLine.Destroy();
            m_roadLines.Clear();
        }

        private void ClearRoadCrossLines()
        {
            foreach (var roadCrossLine in m_roadCrossLine)
                roadCrossLine.Destroy();
            m_roadCrossLine.Clear();
        }

        private void ClearLineTextures()
        {
            foreach (var lineTexture in m_lineTextures)
                lineTexture.Destroy();
            m_lineTextures.Clear();
        }

        protected LineElement CreateCrossRoadLine(LineElementContent content, Vector3 p0, Vector3 p1)
        {
            var roadCrossLine = content.Create(this);

            // Endpoints are stored as offsets from this object's position.
            roadCrossLine.bezier3D = new LineBezier3D(
                p0 - position,
                p1 - position);

            var crossOrientedPoints = roadCrossLine.bezier3D.GenerateAndApplyPathToArray(m_crossOrientedPoints);

            SplineUtilities.Extrude(roadCrossLine.mesh, roadCrossLine.extrudeShape, crossOrientedPoints);

            return roadCrossLine;
        }

        protected LineElement CreateRoadBorder(
            LineElementContent content,
            Line line1,
            Line line2,
            Vector3 intersectionPoint)
        {
            // The curve runs from just past the intersection on line1 to just past it on line2,
            // with both inner control points on the intersection, so the corner bends toward that
            // point.
            var p0 = GetBorderPoint(line1, intersectionPoint);
            var p1 = intersectionPoint;
            var p2 = intersectionPoint;
            var p3 = GetBorderPoint(line2, intersectionPoint);

            return CreateRoadBorder(content, p0, p1, p2, p3);
        }

        protected LineElement CreateRoadBorder(LineElementContent content, CubicBezier3D bezierRef)
        {
            var roadBorder = content.Create(this);

            // Copies the reference curve's four points, shifted by this object's position;
            // bezierRef itself is only read.
            roadBorder.bezier3D = new CubicBezier3D(
                bezierRef.p0 - position,
                bezierRef.p1 - position,
                bezierRef.p2 - position,
                bezierRef.p3 - position);

            var orientedPoints = roadBorder.bezier3D.GenerateAndApplyPathToArray(m_orientedPoints);

            SplineUtilities.Extrude(roadBorder.mesh, roadBorder.extrudeShape, orientedPoints);

            return roadBorder;
        }

        protected LineElement CreateRoadBorder(
            LineElementContent content,
            Vector3 p0,
            Vector3 p1,
            Vector3 p2,
            Vector3 p3)
        {
            var roadBorder = content.Create(this);

            roadBorder.bezier3D = new CubicBezier3D(
                p0 - position,
                p1 - position,
                p2 - position,
                p3 - position);

            var orientedPoints = roadBorder.bezier3D.GenerateAndApplyPathToArray(m_orientedPoints);

            SplineUtilities.Extrude(roadBorder.mesh, roadBorder.extrudeShape, orientedPoints);

            return roadBorder;
        }

        protected LineElement CreateRoadLine(LineElementContent content, Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, int zOffset)
        {
            var roadLine = content.Create(this);

            roadLine.bezier3D = new CubicBezier3D(
                p0 - position,
                p1 - position,
                p2 - position,
                p3 - position);

            var orientedPoints = roadLine.bezier3D.GenerateAndApplyPathToArray(m_orientedPoints);

            SplineUtilities.Extrude(roadLine.mesh, roadLine.extrudeShape, orientedPoints);

            return roadLine;
        }

        private Vector3 GetBorderPoint(Line line, Vector3 intersectionPoint)
        {
            // Adds 1/length to the intersection's parameter, which is one unit of length further
            // along the line; for example, length 20 with the intersection at 0.5 gives 0.55.
            var t1 = 1f / line.length + line.GetT(intersectionPoint, true);
            return line.GetPoint(t1);
        }

        public override void OnDrawGizmos()
        {
            base.OnDrawGizmos();

            // The modulo closes each loop by joining the last point back to the first.
            for (int i = 0; i < advancedPolygon.Count; i++)
            {
                var p0 = advancedPolygon[i].ToV3(0f);
                var p1 = advancedPolygon[(i + 1) % advancedPolygon.Count].ToV3(0f);

                Gizmos.color = GetAdvancedPolygonGizmosColor();
                Gizmos.DrawLine(p0, p1);
            }

            for (int i = 0; i < simplePolygon.Count; i++)
            {
                var p0 = simplePolygon[i].ToV3(0f);
                var p1 = simplePolygon[(i + 1) % simplePolygon.Count].ToV3(0f);

                Gizmos.color = GetSimplePolygonGizmosColor();
                Gizmos.DrawLine(p0, p1);
            }
        }

        /// <summary>
        /// Subclasses pick the gizmo colours for the two outlines.
        /// </summary>
        public abstract Color GetAdvancedPolygonGizmosColor();
        public abstract Color GetSimplePolygonGizmosColor();
    }
}
