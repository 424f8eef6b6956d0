/*
 * Renders one layer of a line as a flat strip extruded along a straight two-point path, and keeps
 * an optional cursor in step with the line's end points. The constructor stores content and data,
 * creates a cursor only if the content supplies one, then places it. UpdateMesh reads the start
 * and end points from data.t0 and data.t1 and rebuilds the strip only when they moved or force is
 * set. ChangeContent drops the cached extrude shape so that the next rebuild reads the new
 * content's size and texture ratio. The three color setters switch between the content's glow and
 * original colors.
 */
using Geometry;
using DrateLix.Utilities;
using UnityEngine;

namespace DrateLix.Builders
{
    public class LineObjectLayer : VisualTransform<LineObjectLayerContent>
    {
        public LineObjectLayerContent content;
        private LineCursor m_lineCursor;

        public LineObjectLayer(LineObjectLayerContent content, TransformObject parent, LineData data, int layerIndex) : base(content, parent, Vector3.zero, Quaternion.identity)
        {
            this.content = content;
            this.data = data;
            if (content.cursor != null)
            {
                m_lineCursor = content.cursor.Create(this, content.visualSize);
            }

            // Runs even when no cursor was created; UpdateCursor then does nothing because of its
            // null-conditional call.
            UpdateCursor();
        }

        public virtual void PrepareToSave()
        {

        }

        protected override bool UseStencilFiller() => true;

        private LineData data;
        public ExtrudeShape extrudeShape
        {
            get
            {
                // sizeX is the texture's width/height ratio, or 1 with no material or texture; for
                // example a 256x64 texture gives 4, so a visualSize of 2 gives sizeY 0.5.
                var sizeX = 1.0f;
                if (content.material != null && content.material.mainTexture != null)
                {
                    sizeX = (float)content.material.mainTexture.width / content.material.mainTexture.height;
                }

                var sizeY = content.visualSize / sizeX;
                // The shape is built once and cached, so the size and ratio above only take effect
                // on the first call after m_extrudeShape is cleared.
                return m_extrudeShape ?? (m_extrudeShape = new ExtrudeShape()
                {
                    vertices = new ExtrudeShape.Vertex[]
                    {
                        new ExtrudeShape.Vertex(new Vector2(-0.5f * content.visualSize, 0), Vector3.up, 0f, sizeY),
                        new ExtrudeShape.Vertex(new Vector2(0.5f * content.visualSize, 0), Vector3.up, 1f, sizeY)
                    }
                });
            }
        }
        /// <summary>
        /// One path object is reused for every rebuild, and RegenerateMesh resets its two end
        /// points each time.
        /// </summary>
        private readonly Bezier3D m_bezier3D = new LineBezier3D(Vector3.zero, Vector3.zero);

        private ExtrudeShape m_extrudeShape;
        /// <summary>
        /// The last points are relative to position and start at Vector3.zero, so an unforced first
        /// UpdateMesh with both points at position does not build a mesh.
        /// </summary>
        private Vector3 m_lastStartPoint;
        private Vector3 m_lastEndPoint;

        public void ChangeContent(LineObjectLayerContent content, LineData data)
        {
            m_extrudeShape = null;
            this.content = content;
            this.data = data;
            material = content.material;
            m_lineCursor?.ChangeContent(content.cursor);
            // Forced because the end points may not have moved while the shape and material did.
            UpdateMesh(true);
        }

        private void UpdateCursor()
        {
            m_lineCursor?.UpdateParts(data.targetLine.p0, data.targetLine.p1);
        }

        public void UpdateMesh(bool force = false)
        {
            var startT = data.t0;
            var endT = data.t1;
            // Points are made relative to position, which is the same space the last-point
            // comparison uses.
            var startPoint = data.targetLine.GetPoint(startT) - position;
            var endPoint = data.targetLine.GetPoint(endT) - position;
            if ((startPoint != m_lastStartPoint || endPoint != m_lastEndPoint) || force)
            {
                UpdateCursor();
                m_lastStartPoint = startPoint;
                m_lastEndPoint = endPoint;
                RegenerateMesh(startPoint, endPoint);
            }
        }

        public void UpdateCursorForIntersection(Vector3 intersectionPosition, bool hasIntersection)
        {
            if (m_lineCursor == null) return;

            // Only an exact match with the start part's original position selects it; any other
            // position falls to the finish part.
            var part = intersectionPosition == m_lineCursor.startPart.originalPosition ? m_lineCursor.startPart : m_lineCursor.finishPart;
            part.active = !hasIntersection;
        }

        public void SetBlueMaterialColor()
        {
            SetColor(content.glowBlueColor, true);
        }

        public void SetRedMaterialColor()
        {
            SetColor(content.glowRedColor, true);
        }

        public void SetOriginalMaterialColor()
        {
            SetColor(content.originalColor, true);
        }

        /// <summary>
        /// This static buffer is shared by every layer, so its contents only mean anything right
        /// after GenerateAndApplyPathToArray inside RegenerateMesh.
        /// </summary>
        private static OrientedPoint[] m_orientedPoints = new OrientedPoint[2];

        private void RegenerateMesh(Vector3 p0, Vector3 p1)
        {
            m_bezier3D.Setup(p0, p1);
            SplineUtilities.Extrude(mesh, extrudeShape, m_bezier3D.GenerateAndApplyPathToArray(m_orientedPoints));
        }
    }
}
