/*
 * Acts as a snap target at the crossing of auxiliary lines and keeps the lines that meet there.
 * Angle snapping is delegated to each line, and the candidate nearest the requested position wins.
 * A snap makes every line show itself. Other auxiliary lines are always ignored for snapping. A
 * line object is ignored on its first layer only when it does not pass through this point. One
 * lazily created shared instance is exposed, and Setup replaces its lines and builder.
 */
namespace DrateLix.Builders
{
    using System.Collections.Generic;
    using UnityEngine;

    //Common auxiliary intersection
    public class AuxiliaryIntersection : DrateLix.Object, ISnappedObject
    {
        /// <summary>
        /// Returned through snappingTypeId so other snapped objects can recognise an intersection.
        /// </summary>
        public static TypeId kSnappingTypeId = "AuxiliaryIntersectionSnapping";
        public ILineBuilder lineBuilder;
        public Vector3 position;
        /// <summary>
        /// Add and Remove keep objectSize equal to the widest content among these lines.
        /// </summary>
        private List<AuxiliaryLine> m_lineItems = new List<AuxiliaryLine>();

        private static AuxiliaryIntersection m_sharedIntersection;
        public static AuxiliaryIntersection sharedIntersection
        {
            get
            {
                // Created on first access and reused afterwards; callers reconfigure it through
                // Setup.
                return m_sharedIntersection ?? (m_sharedIntersection = new AuxiliaryIntersection());
            }
        }

        public TypeId snappingTypeId => kSnappingTypeId;
        public float objectSize { get; set; }

        private void UpdateInfo()
        {
            // Starts at zero, so an empty list gives size 0. Widths 2 and 3.5 give 3.5.
            objectSize = 0;
            for (int i = 0; i < m_lineItems.Count; i++)
            {
                objectSize = Mathf.Max(objectSize, m_lineItems[i].content.width);
            }
        }

        /// <summary>
        /// Clears any previous lines, so the intersection always holds exactly these two
        /// afterwards.
        /// </summary>
        public void Setup(ILineBuilder lineBuilder, AuxiliaryLine lineItem1, AuxiliaryLine lineItem2)
        {
            this.lineBuilder = lineBuilder;
            m_lineItems.Clear();
            m_lineItems.Add(lineItem1);
            m_lineItems.Add(lineItem2);
        }

        private void Add(AuxiliaryLine line)
        {
            m_lineItems.Add(line);
            UpdateInfo();
        }

        private void Remove(AuxiliaryLine line)
        {
            m_lineItems.Remove(line);
            UpdateInfo();
        }

        public ErrorResult CheckAngles(Data data, bool roadStart, bool ignoreSelfData)
        {
            return ErrorResult.NoError;
        }

        public ErrorResult CheckIntersection(Data data, SnappingInfo startSnapping, SnappingInfo endSnapping)
        {
            return ErrorResult.NoError;
        }

        public IgnoreResult NeedIgnore(ISnappedObject snappedObject)
        {
            // Snapping to another auxiliary line from an intersection is always skipped.
            if (snappedObject.snappingTypeId == AuxiliaryLine.kSnappingTypeId)
            {

                return IgnoreResult.True;
            }
            else if (snappedObject.snappingTypeId == LineObject.kSnappingTypeId)
            {

                // Only the first layer is ignored, and only when the line's closest point is more
                // than 0.1 units away. A line passing 0.05 units from the intersection keeps its
                // first layer; one passing 0.3 units away does not.
                bool ignoreFirstLayer = Vector3.Distance((snappedObject as LineObject).data.targetLine.GetClosestPointToPoint(position, true), position) > 0.1f;
                return new IgnoreResult(false, ignoreFirstLayer);
            }

            return IgnoreResult.False;
        }

        public bool AngleSnapping(Vector3 startPosition, Vector3 position, out Vector3 newPosition)
        {
            Vector3? smallestAngleSnapping = default(Vector3?);
            float smallestDistance = float.MaxValue;

            // Each line proposes a snapped position, and only the one nearest the original
            // position is kept.
            foreach (AuxiliaryLine line in m_lineItems)
            {
                if (line.AngleSnapping(startPosition, position, out newPosition))
                {
                    float distance = Vector3.Distance(position, newPosition);
                    if (distance < smallestDistance)
                    {
                        smallestDistance = distance;
                        smallestAngleSnapping = newPosition;
                    }
                }
            }

            if (smallestAngleSnapping.HasValue)
            {
                newPosition = smallestAngleSnapping.Value;

                return true;
            }
            // No line snapped, so the position is passed back unchanged and the result is false.
            newPosition = position;

            return false;
        }

        public void DrawSnappingGizmo()
        {

        }

        public void Snapped(SnappingInfo snappingInfo)
        {
            foreach (AuxiliaryLine lineItem in m_lineItems)
            {
                lineItem.Show(snappingInfo);
            }
        }

        /// <summary>
        /// True as soon as any one line's type is allowed; an empty line list gives false.
        /// </summary>
        private bool CanBeCombined(TypeId typeId)
        {
            foreach (AuxiliaryLine lineItem in m_lineItems)
            {
                if (lineBuilder.contentProvider.CanBeCombined(lineItem.typeId, typeId))
                {
                    return true;
                }
            }
            return false;
        }

        private bool CanBeCrossed(TypeId typeId)
        {
            foreach (AuxiliaryLine lineItem in m_lineItems)
            {
                if (lineBuilder.contentProvider.CanBeCrossed(lineItem.typeId, typeId))
                {
                    return true;
                }
            }
            return false;
        }

        public SnapResult TryToSnap(Data data, Vector3 position, bool isLoading, bool snappedToAngle = false)
        {
            return SnapResult.Empty;
        }
    }
}
