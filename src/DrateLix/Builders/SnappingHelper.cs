/*
 * Keeps snappable objects grouped by their snapping type id and finds the best snap for a
 * position. SnapToNearest first applies angle snapping from a start snap when the global settings
 * allow it, then asks each type group for its nearest snap from the objects' TryToSnap results,
 * which are kept sorted by distance. Candidates from different groups are compared by distance and
 * by the objects' NeedIgnore verdicts, which can also copy positions between them. With second
 * iteration enabled, the winner's position is snapped once more; SnapResult, IgnoreResult and
 * SnappingInfo carry the results.
 */
using DrateLix.Roads;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DrateLix.Builders
{
    public class SnappingHelper
    {
        /// <summary>
        /// When true, a successful snap is repeated once, starting from the snapped position.
        /// </summary>
        private bool m_useSecondIteration;
        private Dictionary<TypeId, HashSet<ISnappedObject>> m_snappedObjects = new Dictionary<TypeId, HashSet<ISnappedObject>>();
        private SnapToNearestComparer m_comparer = new SnapToNearestComparer();
        /// <summary>
        /// Passed, ORed with Global.isLoading, as the loading flag to every TryToSnap.
        /// </summary>
        public bool isLoading;

        public SnappingHelper(bool useSecondIteration = true)
        {
            m_useSecondIteration = useSecondIteration;
        }

        public virtual void Register(ISnappedObject snappedObject)
        {
            // A group is created the first time its type id is seen; the set ignores duplicate
            // registrations.
            if (!m_snappedObjects.TryGetValue(snappedObject.snappingTypeId, out var snappedObjects))
            {
                snappedObjects = new HashSet<ISnappedObject>();
                m_snappedObjects.Add(snappedObject.snappingTypeId, snappedObjects);
            }

            snappedObjects.Add(snappedObject);
        }

        public virtual void Unregister(ISnappedObject snappedObject)
        {
            // The object is looked up under its current snappingTypeId, which must match the one
            // it was registered with; an id that was never registered throws KeyNotFoundException.
            var checkUnregister = m_snappedObjects[snappedObject.snappingTypeId].Remove(snappedObject);
            if (!checkUnregister)
            {
                Debug.LogWarning("Something is wrong with removing snapped object");
            }
        }

        public delegate ErrorResult SnappedObjectsEnumerator(ISnappedObject snappedObject);

        public void EnumerateSnappedObjects(SnappedObjectsEnumerator enumerator)
        {
            // Stops the whole walk as soon as the callback's result reports an error.
            foreach (var snappedObjects in m_snappedObjects)
                foreach (var snappedObject in snappedObjects.Value)
                    if (enumerator(snappedObject).error)
                        return;
        }

        public SnappingInfo SnapToNearest
        (
            Data data = null,
            Vector3 position = default,
            Func<TypeId, List<SnappingInfo>, Vector3, SnappingInfo> resultHandler = null,
            List<ISnappedObject> ignoreObjects = null,
            SnappingInfo startSnappingInfo = null,
            bool secondIteration = false)
        {
            var snappedToAngle = false;
            if (Global.useSnapping && Global.RoadSnappingMask.HasFlag(RoadSnapTo.Angle))
            {
                // Angle snapping runs only from a start that is itself snapped, and it replaces
                // the query position.
                if (startSnappingInfo != null && startSnappingInfo.isSnapped &&
                    startSnappingInfo.snappedObject.AngleSnapping(startSnappingInfo.position, position, out var anglePosition))
                {
                    position = anglePosition;
                    snappedToAngle = true;
                }
            }

            SnappingInfo bestSnappingInfo = null;
            var minDistance = float.MaxValue;
            foreach (var snappedObjects in m_snappedObjects)
            {
                var snappingInfo = SnapToNearest(snappedObjects.Key, data, position, resultHandler, ignoreObjects, snappedToAngle);
                if (snappingInfo != null)
                {
                    var isNewMin = snappingInfo.distance < minDistance;
                    // ignoreStatus1 is the current best's verdict on the new candidate;
                    // ignoreStatus2 is the new candidate's verdict on the best.
                    var ignoreStatus1 = bestSnappingInfo != null ? bestSnappingInfo.snappedObject.NeedIgnore(snappingInfo.snappedObject) : IgnoreResult.False;
                    var ignoreStatus2 = bestSnappingInfo != null ? snappingInfo.snappedObject.NeedIgnore(bestSnappingInfo.snappedObject) : IgnoreResult.False;

                    // Костыль. Возможно стоило добавить какую-нибудь простую философию. 
                    // Но время дорого, может потом эта логика станет сложнее или уйдёт
                    if (ignoreStatus1.takeOpponentPosition)
                    {
                        // takeOpponentPosition copies the other candidate's position into this
                        // snap result and records that object as the override; snapResult is a
                        // field, so the change is made on the stored SnappingInfo.
                        bestSnappingInfo.snapResult.position = snappingInfo.position;
                        bestSnappingInfo.snapResult.overridedSnappedObject = snappingInfo.snappedObject;
                    }
                    if (ignoreStatus2.takeOpponentPosition)
                    {
                        snappingInfo.snapResult.position = bestSnappingInfo.position;
                        snappingInfo.snapResult.overridedSnappedObject = bestSnappingInfo.snappedObject;
                    }

                    // The candidate wins if it is closer and the best does not ignore it, or if it
                    // ignores the best regardless of distance. minDistance then takes the winner's
                    // distance even when it is larger: a best at 3 replaced by an ignoring
                    // candidate at 5 leaves minDistance at 5.
                    var ignoreCurrent = isNewMin && !ignoreStatus1.ignore;
                    var ignoreBest = ignoreStatus2.ignore;

                    if (ignoreCurrent || ignoreBest)
                    {
                        minDistance = snappingInfo.distance;
                        bestSnappingInfo = snappingInfo;
                    }
                }
            }

            if (bestSnappingInfo != null)
            {
                // The second pass starts from the winner's position with secondIteration set, so
                // recursion stops after one repeat; angle snapping is applied again from
                // startSnappingInfo.
                if (m_useSecondIteration && !secondIteration)
                    return SnapToNearest(data, bestSnappingInfo.position, resultHandler, ignoreObjects, startSnappingInfo, secondIteration: true);
                else
                    return bestSnappingInfo;
            }

            // When nothing snapped, the result is unsnapped, at the position after any angle
            // snapping, with distance 0.
            return new SnappingInfo(SnapResult.Empty, position, 0f) { snappedToAngle = snappedToAngle };
        }

        public SnappingInfo SnapToNearest(TypeId typeId, Data data, Vector3 position, Func<TypeId, List<SnappingInfo>, Vector3, SnappingInfo> resultHandler = null, List<ISnappedObject> ignoreObjects = null, bool snappedToAngle = false)
        {
            // Returns null for an unregistered type or when no object snaps, and the caller skips
            // such groups.
            if (m_snappedObjects.TryGetValue(typeId, out var snappedObjects) == false)
                return null;

            var snappingInfos = new List<SnappingInfo>();

            foreach (var snappedObject in snappedObjects)
            {
                if (ignoreObjects == null || ignoreObjects.Contains(snappedObject) == false)
                {
                    var snapResult = snappedObject.TryToSnap(data, position, isLoading || Global.isLoading, snappedToAngle);
                    if (snapResult.isSnapped == false)
                        continue;

                    // Distance runs from the query position to the snapped position.
                    var distance = Vector3.Distance(position, snapResult.position);
                    var snappingInfo = new SnappingInfo(snappedObject, snapResult, position, distance);
                    // BinarySearch returns the insertion point, complemented with ~ when there is
                    // no equal entry, which keeps the list ascending by distance; among equal
                    // distances the order is not fixed.
                    var index = snappingInfos.BinarySearch(snappingInfo, m_comparer);
                    if (index < 0)
                        index = ~index;
                    snappingInfos.Insert(index, snappingInfo);
                }
            }
            if (snappingInfos.Count == 0)
                return null;
            // Without a handler the nearest candidate wins; a handler gets the whole ascending
            // list and makes the choice.
            if (resultHandler == null)
                return snappingInfos[0];
            else
            {
                return resultHandler(typeId, snappingInfos, position);
            }
        }

        public void OnDrawGizmos()
        {
            foreach (var snappedObjects in m_snappedObjects)
                foreach (var snappedObject in snappedObjects.Value)
                    snappedObject.DrawSnappingGizmo();
        }

        private class SnapToNearestComparer : IComparer<SnappingInfo>
        {
            public int Compare(SnappingInfo x, SnappingInfo y)
            {
                return x.distance.CompareTo(y.distance);
            }
        }
    }

    public struct SnapResult
    {
        /// <summary>
        /// The all-default value, so isSnapped is false and position is zero.
        /// </summary>
        public static SnapResult Empty;

        static SnapResult()
        {

        }

        public bool isSnapped;
        public ErrorResult errorResult;
        public Vector3 position;

        // Эта штука нужна для того, чтобы перекрёсток когда он принемает снапинг, 
        // одновременно на больших и маленьких узлах сработал так, что сработил на последней версии SnapResult
        public ISnappedObject overridedSnappedObject;

        public SnapResult(bool isSnapped, ErrorResult errorResult, Vector3 position)
        {
            this.isSnapped = isSnapped;
            this.errorResult = errorResult;
            this.position = position;

            overridedSnappedObject = null;
        }
    }

    public struct IgnoreResult
    {
        /// <summary>
        /// ignore drops the other candidate; takeOpponentPosition adopts the other candidate's
        /// position.
        /// </summary>
        public bool ignore;
        public bool takeOpponentPosition;
        public IgnoreResult(bool ignore, bool takeOpponentPosition = false)
        {
            this.ignore = ignore;
            this.takeOpponentPosition = takeOpponentPosition;
        }

        public static IgnoreResult False = new IgnoreResult(false);
        public static IgnoreResult True = new IgnoreResult(true);
    }

    public class SnappingInfo
    {
        /// <summary>
        /// An unsnapped placeholder with the maximum distance, so any real candidate compares as
        /// closer.
        /// </summary>
        public static SnappingInfo Empty = new SnappingInfo(null, SnapResult.Empty, Vector3.zero, float.MaxValue);

        public ISnappedObject snappedObject;
        public Vector3 unsnappedPosition;
        public bool snappedToAngle;
        public float distance;
        /// <summary>
        /// Returns the snapped position only when snapResult reports a snap. Writing sets both
        /// positions, so either branch then returns the new value.
        /// </summary>
        public Vector3 position
        {
            get
            {
                if (snapResult.isSnapped == false)
                    return unsnappedPosition;
                return snapResult.position;
            }
            set
            {
                snapResult.position = value;
                unsnappedPosition = value;
            }
        }
        public SnapResult snapResult;

        /// <summary>
        /// True when an object is set, whatever snapResult.isSnapped says; the fallback result from
        /// SnapToNearest has no object.
        /// </summary>
        public bool isSnapped => snappedObject != null;

        public SnappingInfo(ISnappedObject snappedObject, SnapResult snapResult, Vector3 unsnappedPosition, float distance)
        {
            Apply(snappedObject, snapResult, unsnappedPosition, distance);
        }

        public SnappingInfo(SnapResult snapResult, Vector3 unsnappedPosition, float distance)
        {
            Apply(null, snapResult, unsnappedPosition, distance);
        }

        public void Apply(ISnappedObject snappedObject, SnapResult snapResult, Vector3 unsnappedPosition, float distance)
        {
            this.snappedObject = snappedObject;
            this.snapResult = snapResult;
            this.unsnappedPosition = unsnappedPosition;
            this.distance = distance;
        }

        /// <summary>
        /// Copies every field except snappedToAngle, which keeps its current value.
        /// </summary>
        public void Apply(SnappingInfo snappingInfo)
        {
            snappedObject = snappingInfo.snappedObject;
            unsnappedPosition = snappingInfo.unsnappedPosition;
            snapResult = snappingInfo.snapResult;
            distance = snappingInfo.distance;
        }

        public override string ToString()
        {
            return snappedObject != null ? snappedObject.GetType() + " " : base.ToString();
        }
    }
}
