/*
 * Draws a guide line between two points as a flat strip extruded along a two-point Bezier, with a
 * cursor mesh at each end, and acts as a snapping target. The constructor builds the cursors and
 * strip profile, draws the initial line and leaves the object inactive. Show makes a guide visible
 * only for a snapped result, redraws it from a chosen end to the snapped position and records it
 * in the shared static list. HideAll deactivates every recorded guide and empties that list.
 * TryToSnap returns the nearest point on the line, or an intersection with a drag ray, when a
 * dragged position lies within the guide width.
 */
using System;
using System.Collections.Generic;
using Geometry;
using UnityEngine;

namespace DrateLix.Builders
{
    public class AuxiliaryLine : VisualTransform<AuxiliaryLineContent>, ISnappedObject
    {
        public static TypeId kSnappingTypeId = "AuxiliarySnapping";
        private static int m_index;

        public ILineBuilder manager;
        public TypeId typeId;
        public Line line;

        public TypeId snappingTypeId => kSnappingTypeId;
        public float objectSize { get; set; }
        /// <summary>
        /// Shared by every guide: Show adds a guide each time it activates one and HideAll drains
        /// the list, so a guide shown twice before HideAll is listed twice.
        /// </summary>
        public static List<AuxiliaryLine> m_activeLines = new List<AuxiliaryLine>();

        private Bezier3D m_bezier3D;
        private AuxiliaryLineCursor startCursor;
        private AuxiliaryLineCursor endCursor;
        private ExtrudeShape m_extrudeShape;
        /// <summary>
        /// Two-slot buffer that the Bezier refills on every UpdateLine, so redrawing allocates no
        /// new point array.
        /// </summary>
        private OrientedPoint[] m_lineOrientedPoints = new OrientedPoint[2];

        public AuxiliaryLine(AuxiliaryLineContent content, TransformObject parent, ILineBuilder manager, TypeId typeId, Line line)
            : base(content, parent, Vector3.zero, Quaternion.identity)
        {
            this.manager = manager;
            this.typeId = typeId;
            this.line = line;

            // The content width sets both the side of the square cursor meshes and the width of
            // the strip.
            var size = content.width;

            m_bezier3D = new LineBezier3D(new Vector3[] { line.p0, line.p1 });

            startCursor = content.cursor.Create(this);
            GridMesh.CreateMesh(startCursor.mesh, 1, 1, size, size);

            endCursor = content.cursor.Create(this);
            GridMesh.CreateMesh(endCursor.mesh, 1, 1, size, size);

            var tileRatio = 1f;

            // Texture aspect ratio keeps the strip's texture from stretching; for example a
            // 256x128 texture gives ratio 2, so width 4 yields tileU 2. Without a material or
            // texture the ratio stays 1.
            if (content.material && content.material.mainTexture)
                tileRatio = (float)content.material.mainTexture.width / content.material.mainTexture.height;
            var tileU = content.width / tileRatio;

            // Cross-section with two up-facing vertices at -width/2 and +width/2, carrying U
            // coordinates 0 and 1 across the strip.
            m_extrudeShape = new ExtrudeShape()
            {
                vertices = new ExtrudeShape.Vertex[2]
                {
                    new ExtrudeShape.Vertex(new Vector2(-size * 0.5f, 0), Vector3.up, 0, tileU),
                    new ExtrudeShape.Vertex(new Vector2(size * 0.5f, 0), Vector3.up, 1, tileU),
                }
            };

            UpdateLine(line);
            // The strip is built once here so the mesh exists, then hidden until Show activates
            // it.
            active = false;
        }

        public override void Init()
        {
            base.Init();
            SetColor(content.color, true);
        }

        public void UpdateLine(Line line)
        {
            // Endpoints are shifted by the object's position because the strip mesh is in local
            // space, while the cursors below are placed in world space.
            m_bezier3D.Setup(line.p0 - position, line.p1 - position);

            SplineUtilities.Extrude(mesh, m_extrudeShape, m_bezier3D.GenerateAndApplyPathToArray(m_lineOrientedPoints));

            var angle = MathHelper.GetAngle(line.p0, line.p1);
            // The start cursor is turned to the line's direction and the end cursor is turned a
            // further 180 degrees, so the two face opposite ways.
            startCursor.localRotation = Quaternion.Euler(0, -angle, 0);
            endCursor.localRotation = Quaternion.Euler(0, -angle + 180, 0);

            startCursor.position = line.p0;
            endCursor.position = line.p1;
        }

        private bool CheckIfCanShow(SnappingInfo snappingInfo)
        {
            return true;
        }

        #region Snapping

        public ErrorResult CheckAngles(
            Data data,
            bool roadStart,
            bool ignoreSelfData)
        {
            return ErrorResult.NoError;
        }

        public ErrorResult CheckIntersection(Data data, SnappingInfo startSnapping, SnappingInfo endSnapping)
        {
            return ErrorResult.NoError;
        }

        public IgnoreResult NeedIgnore(ISnappedObject snappedObject)
        {
            return IgnoreResult.False;
        }

        public bool AngleSnapping(Vector3 startPosition, Vector3 position, out Vector3 newPosition)
        {
            // Angle snapping is left to the manager's content provider, using this guide's own
            // angle and the current objectSize.
            return manager.contentProvider.SnapToAngle(line.angle, startPosition, position, out newPosition, objectSize);
        }

        public void DrawSnappingGizmo()
        {
            if (Global.useSnapping)
            {
                Gizmos.color = content.gizmoColor;
                Gizmos.DrawLine(line.p0, line.p1);
            }
        }

        public void Snapped(SnappingInfo snappingInfo)
        {
            Show(snappingInfo);
        }

        public static void HideAll()
        {
            for (int i = 0; i < m_activeLines.Count; i++)
            {
                m_activeLines[i].Show(null);
            }
            m_activeLines.Clear();
        }

        public void Show(SnappingInfo snappingInfo)
        {
            if (isDestroyed)
                return;

            // A null result or one that did not snap leaves the guide inactive and out of
            // m_activeLines.
            active = snappingInfo != null && snappingInfo.isSnapped ;

            if (active)
            {
                // In ToClosestSide mode the guide starts at whichever end is nearer the snapped
                // position. In any other mode it always starts at line.p0.
                var p0 = content.mode != AuxiliarySnappingMode.ToClosestSide
                            ? line.p0
                                : Vector3.Distance(line.p0, snappingInfo.position) < Vector3.Distance(line.p1, snappingInfo.position)
                                    ? line.p0
                                    : line.p1;
                // The strip is redrawn from the chosen end to the snapped point, not along the
                // full stored line.
                UpdateLine(new Line(p0, snappingInfo.position));
                m_activeLines.Add(this);
            }
        }

        public void Update()
        {
            // Hides the guide without removing it from m_activeLines.
            Show(null);
        }

        public SnapResult TryToSnap(Data data, Vector3 position, bool isLoading, bool snappedToAngle = false)
        {
            // Snapping happens only when global snapping is on and the road snap mask includes
            // guidelines.
            if (Global.useSnapping && Global.RoadSnappingMask.HasFlag(RoadSnapTo.Guidelines))
            {
                var lineData = data as LineData;

                // Only line types the content provider allows to combine with this guide's typeId
                // can snap to it.
                if (manager.contentProvider.CanBeCombined(typeId, lineData.typeId))
                {
                    var closestPoint = line.GetClosestPointToPoint(position, true);
                    var distance = Vector3.Distance(position, closestPoint);
                    // CursorIntersection guides snap within half the width; other types snap within the full
                    // width.
                    var size = content.type == AuxiliarySnappingType.CursorIntersection ? (content.width / 2F) : content.width;
                    if (distance < size)
                    {
                        // A drag ray is built from the target line's start toward the cursor,
                        // twice the target length long, so it can reach this guide.
                        var angle = MathHelper.GetAngle(lineData.targetLine.p0, position);
                        var draggLine = new Line(lineData.targetLine.p0, MathHelper.PointOnCircle(lineData.targetLine.length * 2, angle, lineData.targetLine.p0));

                        // Angles are rounded to two decimals and reduced modulo 180 so that
                        // opposite directions count as parallel; for example 45 and 225 both
                        // become 45, and no intersection is tried.
                        if (Math.Abs(Math.Round(draggLine.angle, 2) % 180 - Math.Round(line.angle, 2) % 180) > 0.01f)
                        {
                            // The intersection is used only when the caller already snapped to an
                            // angle and the drag ray is longer than half the guide width;
                            // otherwise the closest point below is used.
                            if (snappedToAngle && draggLine.length > content.width / 2F)
                            {
                                if (Utils.CheckIntersections(line, draggLine, out var intersectionPosition))
                                    return new SnapResult(true, ErrorResult.NoError, intersectionPosition);
                            }
                        }

                        return new SnapResult(true, ErrorResult.NoError, closestPoint);
                    }
                }
            }
            // Returned when snapping is off, the types cannot combine, or the position is outside
            // the snapping width.
            return SnapResult.Empty;
        }

        #endregion
    }
}
