/*
 * Marks a point on a structure where lines may attach, and registers it with the road builder
 * manager for as long as it lives. A line end may snap onto it when the line's type is listed in
 * combinedWith. A line that passes within half the point's size is refused unless it ends on the
 * point. When enabled, it can also move a whole building so that one of that building's own
 * connection points lands on this one. Its size comes from the first compatible type's maximum
 * size, computed in Awake.
 */
using System.Collections.Generic;
using UnityEngine;
using DrateLix.Structures;
using DrateLix.Utilities;

namespace DrateLix.Builders
{
    public class LineConnectionPoint : GameComponent, ISnappedObject, IConstructionTarget
    {
        [HideInInspector]
        public BuildingConnectionPoints controller;

        public ILineConnectionPoint observer;

        public Vector3 position { get => transform.position; }

        /// <summary>
        /// Type ids of lines allowed to attach here; the first entry also sets the point's size.
        /// </summary>
        public List<TypeId> combinedWith;

        protected Roads.NewRoadBuilderManager m_roadBuilderManager;

        [HideInInspector]
        public float size;

        public static TypeId kSnappingTypeId = "LineConnectionPoint";

        public void CalculateSize()
        {
            // With an empty list the size is left as it was.
            if (combinedWith.Count > 0)
            {
                size = m_roadBuilderManager.contentProvider.GetContentByTypeId(combinedWith[0]).maxSize;
            }
        }

        protected override void Awake()
        {
            m_roadBuilderManager = DependencyResolver.Get<Roads.NewRoadBuilderManager>();
            // Created here when no list was assigned, so later code can read combinedWith without
            // null checks.
            if (combinedWith == null)
            {
                combinedWith = new List<TypeId>();
            }
            CalculateSize();
        }

        public Line GetLine(float length, float angle)
        {
            // The line starts at this point and runs for the given length at an angle measured
            // from the point's forward direction.
            return new Line(position, GetPoint(position, length, angle));
        }

        private Vector3 GetPoint(Vector3 position, float radius, float angle)
        {
            // The forward direction is turned into a line so its ground angle can serve as the
            // zero for the relative angle.
            Line groundDirection = new Line(transform.position, transform.position + transform.forward);
            return MathHelper.PointOnCircle(radius, groundDirection.angle + angle, position);
        }

        protected override void Init()
        {
            base.Init();
            // The point is both registered and added to the manager; PrepareToDestroy undoes both
            // steps.
            m_roadBuilderManager.Register(this);
            m_roadBuilderManager.Add(this);
        }

        protected override void PrepareToDestroy()
        {
            base.PrepareToDestroy();
            m_roadBuilderManager.Unregister(this);
            m_roadBuilderManager.Remove(this);
        }

        public void LineHasBeenConnected()
        {
            observer?.LineHasBeenConnected(this);
        }

        public void LineHasBeenDisconnected()
        {
            observer?.LineHasBeenDisconnected(this);
        }

        public ErrorResult CheckIntersection(Data data, SnappingInfo startSnapping, SnappingInfo endSnapping)
        {
            // A line that snaps to this point at either end never conflicts with it.
            if (startSnapping.snappedObject == this || endSnapping?.snappedObject == this)
            {
                return ErrorResult.NoError;
            }
            // Ends snapped to something within 0.1 units of this point are also allowed, which
            // covers being snapped to a different object at the same spot.
            if (startSnapping.snappedObject != null && Vector3.Distance(startSnapping.position, position) < 0.1f
                || endSnapping?.snappedObject != null && Vector3.Distance(endSnapping.position, position) < 0.1f)
            {
                return ErrorResult.NoError;
            }
            // The cast result is dereferenced straight away, so data must be a LineData.
            LineData newRoad = data as LineData;
            Line oldRoadLeftSide = newRoad.GetLine(newRoad.indexOfBiggestLayer, LineData.Side.Left);
            Line oldRoadRightSide = newRoad.GetLine(newRoad.indexOfBiggestLayer, LineData.Side.Right);
            // Distances are measured to the left and right edges of the line's widest layer. For
            // example, size 4 gives a half size of 2, so an edge 1.5 units away is refused.
            float halfSize = size / 2.0f;
            float distanceFromLeft = Vector3.Distance(oldRoadLeftSide.GetClosestPointToPoint(position), position);
            float distanceFromRight = Vector3.Distance(oldRoadRightSide.GetClosestPointToPoint(position), position);
            if (distanceFromLeft <= halfSize || distanceFromRight < halfSize)
            {
                return new ErrorResult(true, BuilderErrors.IntersectionWithConnectionPointError);
            }

            return ErrorResult.NoError;
        }

        public TypeId snappingTypeId => kSnappingTypeId;

        public float objectSize => size;

        public SnapResult TryToSnap(Data data, Vector3 position, bool isLoading, bool snappedToAngle = false)
        {
            LineData newData = data as LineData;
            // While loading, only a near-exact match of 0.01 units counts. Otherwise the range is
            // the mean of both sizes: size 4 and a line maxSize of 6 give 5.
            float maxDistance = isLoading ? 0.01f : (size + newData.maxSize) / 2.0f;
            if (Vector3.Distance(this.position, position) < maxDistance)
            {
                if (combinedWith.Contains(newData.typeId))
                {
                    // A compatible line's end is moved exactly onto this point.
                    return new SnapResult(true, ErrorResult.NoError, this.position);
                }
                // An incompatible line still counts as snapped but carries an error, and its
                // position is left unchanged.
                return new SnapResult(true, new ErrorResult(true, BuilderErrors.IncompatibleRoadTypesError), position);
            }
            return SnapResult.Empty;
        }

        public ErrorResult CheckAngles(Data data, bool roadStart, bool ignoreSelfData)
        {
            return ErrorResult.NoError;
        }

        public IgnoreResult NeedIgnore(ISnappedObject snappedObject)
        {
            // Auxiliary guide lines and auxiliary intersections never interact with connection
            // points.
            if (snappedObject.snappingTypeId == AuxiliaryLine.kSnappingTypeId)
            {
                return IgnoreResult.True;
            }
            if (snappedObject.snappingTypeId == AuxiliaryIntersection.kSnappingTypeId)
            {
                return IgnoreResult.True;
            }
            return IgnoreResult.False;
        }

        public bool AngleSnapping(Vector3 startPosition, Vector3 position, out Vector3 newPosition)
        {
            // Angles snap relative to the point's own yaw, within the point's size as the distance
            // limit.
            return m_roadBuilderManager.contentProvider.SnapToAngle(transform.eulerAngles.y, startPosition, position, out newPosition, objectSize);
        }

        public void DrawSnappingGizmo() { }
        public void Snapped(SnappingInfo snappingInfo) { }

        public bool ShouldIgnoreCollision(IConstructionObject constructionObject, IConstructionTarget constructionTarget)
        {
            return false;
        }

        /// <summary>
        /// Defaults to true, so CanAcceptInput returns null unless this is turned off.
        /// </summary>
        public bool ignoreConstructionSnapping = true;

        /// <summary>
        /// One reused list: each match clears and refills it, so callers get the same instance each
        /// time.
        /// </summary>
        private readonly List<TargetInputResult> m_cachedResults = new List<TargetInputResult>(1);

        public List<TargetInputResult> CanAcceptInput(IConstructionObject constructionObject, InputData inputData, bool strict)
        {
            CreationManager building = constructionObject as CreationManager;
            if (building == null)
            {
                return null;
            }
            if (ignoreConstructionSnapping)
            {
                return null;
            }
            if (!gameObject.activeInHierarchy)
            {
                return null;
            }
            GameObject buildingGO = building.gameObject;
            BuildingConnectionPoints connectionPoints = buildingGO.GetComponent<BuildingConnectionPoints>();
            if (connectionPoints == null)
            {
                return null;
            }
            // Shifting the building's points by minus this offset places them where they would be
            // if the building's pivot sat at the input position.
            Vector3 offset = buildingGO.transform.position - inputData.position;
            TransformInfo transform;
            for (int i = 0; i < connectionPoints.connectionPoints.Count; ++i)
            {
                LineConnectionPoint other = connectionPoints.connectionPoints[i];
                if (other.ignoreConstructionSnapping)
                {
                    continue;
                }
                float size = (other.size + this.size) / 2.0f;
                // The match range is the mean of both points' sizes, measured between this point
                // and the other point after that shift.
                float distance = Vector3.Distance(other.position - offset, position);
                if (distance < size)
                {
                    Vector3 otherOffset = other.position - position;
                    // Moves the building by the gap between the two points, so the other point
                    // lands exactly on this one while the building's rotation is kept.
                    Vector3 targetPosition = buildingGO.transform.position - otherOffset;
                    transform = new TransformInfo(buildingGO.transform.rotation, targetPosition);
                    m_cachedResults.Clear();
                    m_cachedResults.Add(new TargetInputResult(null, distance, transform));
                    // The first building point within range wins, even if a later one would be
                    // closer.
                    return m_cachedResults;
                }
            }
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
        }

        public void SetupObjectEditor(ObjectEditor objectEditor, CreationManager creationManager)
        {
        }

        public ShapeLayer GetShapeLayer()
        {
            return ShapeLayer.Road;
        }

        public void AcceptInput(IConstructionObject constructionObject)
        {
        }
    }
}
