/*
 * Manages a line that is being placed. The constructor creates the line through the builder, tints
 * it blue and registers for update callbacks. MoveStart snaps the start and collapses the end onto
 * it. MoveEnd snaps the end with the start as its reference. Both then rebuild the line. The check
 * methods read the current snapping and return an ErrorResult. UpdateStencyl saves the current
 * snapping as the last one, and ResetIntersections compares against that to undo intersections the
 * ends no longer touch. Destroy unregisters, forces that reset and destroys the line.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using DrateLix.Utilities;
using Geometry;
using static ExtensionMethods.DrateLixExtensions;

namespace DrateLix.Builders
{
    public class LineObjectStencyl<TLineContentProvider, TLineObjectContent, TLineObject, TLineEntity> : IUnityUpdate 
        where TLineContentProvider : LineContentProvider<TLineObjectContent> 
        where TLineObjectContent : LineObjectContent 
        where TLineObject : LineObject 
        where TLineEntity : LineObject.LineObjectEntity
    {
        /// <summary>
        /// SetState also recolors the line; writing this field directly changes only the stored
        /// value.
        /// </summary>
        public ConstructionStencilState state;

        public float length
        {
            get
            {
                // Needs both snappings set; they are null before the first MoveStart and after
                // Reset.
                return Vector3.Distance(m_startSnapping.position, m_endSnapping.position);
            }
        }

        public SnappingInfo startSnapping
        {
            get
            {
                return m_startSnapping;
            }
        }

        public SnappingInfo endSnapping
        {
            get
            {
                return m_endSnapping;
            }
        }

        public LineObjectStencyl(ILineBuilder<TLineContentProvider, TLineObjectContent, TLineObject, TLineEntity> builder, TypeId lineObjectTypeId, Vector3 startPosition)
        {
            m_builder = builder;
            // Created with start and end at the same point, so the line has zero length until an
            // end is moved.
            m_lineObject = builder.Create(lineObjectTypeId, startPosition, startPosition);
            m_lineObject.ApplyGlowTextures();
            m_lineObject.SetBlueMaterialColor();
            m_lineObject.UpdateDataAndMesh();
            m_lineObject.name = "StencilLineObject";
            m_lineObject.renderQueueOffset = 15;

            // Destroy removes this registration, so every instance must be destroyed through it.
            ObserversManager<IUnityUpdate>.Add(this);
        }

        public ErrorResult CanBuild()
        {
            return m_builder.CanBePlaced(m_lineObject.data.typeId, m_startSnapping.position, m_endSnapping.position);
        }

        public ErrorResult IsStartPositionValid()
        {
            return m_builder.CanStart(m_lineObject.data, m_startSnapping);
        }

        public void SetState(ConstructionStencilState state)
        {
            this.state = state;

            // A state outside these three cases is stored without changing the color.
            switch (state)
            {
                case ConstructionStencilState.Available:
                    Available();
                    break;
                case ConstructionStencilState.Unavailable:
                    Unavailable();
                    break;
                case ConstructionStencilState.Neutral:
                    Neutral();
                    break;
            }
        }

        /// <summary>
        /// The per-state visuals are virtual, so subclasses can replace the plain recoloring.
        /// </summary>
        protected virtual void Available()
        {
            m_lineObject.SetBlueMaterialColor();
        }

        protected virtual void Unavailable()
        {
            m_lineObject.SetRedMaterialColor();
        }

        protected virtual void Neutral()
        {
            m_lineObject.SetOriginalMaterialColor();
        }

        public void MoveEnd(Vector3 snappedPosition, Vector3 unsnappedPosition)
        {
            // The end is snapped with the start snapping as its reference; if it hit neither an
            // object nor an angle, the given position replaces the snapped one.
            m_endSnapping = m_builder.SnapToNearest(m_lineObject.data, snappedPosition, null, m_startSnapping);
            if (!(m_endSnapping.snappedToAngle || m_endSnapping.isSnapped)) m_endSnapping.position = snappedPosition;
            UpdateLine();
        }

        public void MoveStart(Vector3 snappedPosition, Vector3 unsnappedPosition)
        {
            m_startSnapping = m_builder.SnapToNearest(m_lineObject.data, snappedPosition, null, null);
            // The start has no reference snapping, so only the object snap (isSnapped) is checked.
            if (!m_startSnapping.isSnapped) m_startSnapping.position = snappedPosition;
            // The end shares the same SnappingInfo as the start, giving a zero-length line until
            // MoveEnd assigns a new one.
            m_endSnapping = m_startSnapping;
            UpdateLine();
        }

        private void UpdateLine()
        {
            m_lineObject.UpdateDataAndMesh(m_startSnapping.position, m_endSnapping.position);
        }

        public void Reset()
        {
            m_lineObject.SetBlueMaterialColor();
            // After this, length, the checks and ResetIntersections all dereference null until
            // MoveStart runs again.
            m_startSnapping = null;
            m_endSnapping = null;
            m_lastStartSnapping = null;
            m_lastEndSnapping = null;
        }

        public void UpdateStencyl()
        {
            // This snapshot is what ResetIntersections compares the current snapping against.
            m_lastStartSnapping = m_startSnapping;
            m_lastEndSnapping = m_endSnapping;
        }

        public void UpdateIntersections()
        {
            m_builder.UpdateIntersection(m_lineObject, m_lineObject.data, m_startSnapping, m_endSnapping);
        }

        private void ResetIntersection(ISnappedObject snappedObject)
        {
            m_builder.ResetIntersection(m_lineObject, m_lineObject.data, snappedObject);
        }

        public void ResetIntersections(bool force = false)
        {
            // An unforced reset is skipped for a zero-length line, for example right after
            // MoveStart.
            if (!force && m_startSnapping.position == m_endSnapping.position)
                return;
            // When the start snapping changed, the line data is reset at the new start and the old
            // snapped object's intersection is cleared.
            if (m_lastStartSnapping != null && (!m_lastStartSnapping.Equals(m_startSnapping) || force))
            {
                m_lineObject.data.Reset(m_startSnapping.position);
                ResetIntersection(m_lastStartSnapping.snappedObject);
            }

            if (m_lastEndSnapping != null && (!m_lastEndSnapping.Equals(m_endSnapping) || force))
            {
                m_lineObject.data.Reset(m_endSnapping.position);
                ResetIntersection(m_lastEndSnapping.snappedObject);
            }

            // UpdateMesh is unforced, so the mesh is only rebuilt if the reset moved the points.
            m_lineObject.UpdateMesh();
        }

        public void Destroy()
        {
            ObserversManager<IUnityUpdate>.Remove(this);
            // force runs both branches even for a zero-length or unchanged line, but still only
            // where a last snapping was recorded.
            ResetIntersections(true);
            m_lineObject.Destroy();
            // Any later call on this instance dereferences the null line object.
            m_lineObject = null;
        }

        public ErrorResult CheckIntersectionsCollision()
        {
            // At each end, an intersection is checked only when the new line is not parallel to
            // any of its lines, while a snapped line object is always checked; the first collision
            // found is returned.
            if (m_startSnapping.snappedObject is LineIntersection intersection)
            {
                if (!CollinearWithOneLineOnIntersection(intersection))
                    if (m_builder.CheckIntersectionsCollision(intersection))
                        return new ErrorResult(true, BuilderErrors.IntersectionsCannotBeIntersectedError);
            }
            else if (m_startSnapping.snappedObject is LineObject lineObject)
            {
                if (m_builder.CheckIntersectionsCollision(lineObject))
                    return new ErrorResult(true, BuilderErrors.IntersectionsCannotBeIntersectedError);
            }
            if (m_endSnapping.snappedObject is LineIntersection intersection2)
            {
                if (!CollinearWithOneLineOnIntersection(intersection2))
                    if (m_builder.CheckIntersectionsCollision(intersection2))
                        return new ErrorResult(true, BuilderErrors.IntersectionsCannotBeIntersectedError);
            }
            else if (m_endSnapping.snappedObject is LineObject lineObject2)
            {
                if (m_builder.CheckIntersectionsCollision(lineObject2))
                    return new ErrorResult(true, BuilderErrors.IntersectionsCannotBeIntersectedError);
            }
            return ErrorResult.NoError;
        }

        private bool CollinearWithOneLineOnIntersection(LineIntersection lineIntersection)
        {
            for (var i = 0; i < lineIntersection.lineObjects.Count; i++)
            {
                // Angles are compared modulo 180 with a 0.01 tolerance, so 30 and 210 both give 30
                // and count as parallel.
                if (Math.Abs((lineIntersection.lineObjects[i].data.angle % 180) - (new Line(m_startSnapping.position, m_endSnapping.position).angle % 180)) < 0.01f)
                    return true;
            }
            return false;
        }

        public ErrorResult CheckIfPointInIntersection()
        {
            if (m_startSnapping.isSnapped)
            {
                if (m_startSnapping.snappedObject is LineIntersection intersection)
                {
                    if (intersection.subIntersections.Count > 0)
                    {
                        // PositionInPolygon is tested as flags: the end point passes only if it is
                        // neither inside nor on the edge of the start intersection's biggest
                        // advanced polygon.
                        if ((Utils.PolygonContainsPoint(intersection.GetBiggestAdvancedPolygon(), m_endSnapping.position.ToV2()) & PositionInPolygon.inPolygonOrOnEdge) == 0)
                        {
                            return ErrorResult.NoError;
                        }
                        else
                        {
                            return new ErrorResult(true, BuilderErrors.IntersectionContainsPointError);
                        }
                    }
                }
            }
            return ErrorResult.NoError;
        }

        public void UnityUpdate()
        {

        }

        public Shape GetShape()
        {
            // The shape is taken from the line's biggest layer.
            return m_lineObject.data.GetShape(m_lineObject.data.indexOfBiggestLayer, true, true);
        }

        private TLineObject m_lineObject;
        private ILineBuilder<TLineContentProvider, TLineObjectContent, TLineObject, TLineEntity> m_builder;
        private SnappingInfo m_startSnapping;
        private SnappingInfo m_endSnapping;
        private SnappingInfo m_lastStartSnapping;
        private SnappingInfo m_lastEndSnapping;
    }
}
