/*
 * Keeps snapping guide lines around a line intersection in step with the line objects joined to
 * it. The intersection's HasBeenUpdated event reports each line object that is added or removed.
 * On an add, three auxiliary lines are created from the intersection point, one along the line
 * object's direction and two perpendicular to it, and they are registered with the intersection's
 * manager. On a removal they are unregistered and destroyed.
 */
using System.Collections.Generic;
using DrateLix.Builders;
using UnityEngine;

namespace DrateLix.Roads.Snapping
{
    public class AuxiliaryIntersectionHandler : TransformObject
    {
        public LineIntersection intersection;
        private float m_objectSize;

        /// <summary>
        /// Guide lines created per line object, three per add call; a repeated add for the same
        /// line object appends three more to its list.
        /// </summary>
        private Dictionary<LineObject, List<AuxiliaryLine>> m_itemsByLineObject =
            new Dictionary<LineObject, List<AuxiliaryLine>>();
        public AuxiliaryIntersectionHandler(LineIntersection lineIntersection) : base(lineIntersection, lineIntersection.localPosition, lineIntersection.localRotation)
        {
            intersection = lineIntersection;
            // The subscription is removed again in OnDestroy.
            lineIntersection.HasBeenUpdated += HasBeenUpdated;
        }

        public override void SetupObjectLink()
        {
            gameObject.AddComponent<AuxiliaryTransformObjectLink>().objectLink = this;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            intersection.HasBeenUpdated -= HasBeenUpdated;
        }

        void HasBeenUpdated(LineObject lineObject, bool added)
        {
            if (added)
            {
                AddLineObject(lineObject);
            }
            else
            {
                RemoveLineObject(lineObject);
            }
        }

        void AddLineObject(LineObject lineObject)
        {
            // Line objects whose content has no auxiliary line get no guides.
            if (lineObject.content.auxiliaryLine == null)
            {
                return;
            }

            // Tracks the widest auxiliary line among added line objects; it never shrinks on
            // removal.
            m_objectSize = Mathf.Max(m_objectSize, lineObject.content.auxiliaryLine.width);
            
            List<AuxiliaryLine> auxiliaryLines;

            if (!m_itemsByLineObject.TryGetValue(lineObject, out auxiliaryLines))
            {
                auxiliaryLines = new List<AuxiliaryLine>();
                m_itemsByLineObject.Add(lineObject, auxiliaryLines);
            }
            
            var line = GetLine(lineObject, GetAngle(lineObject, 0), new Vector3(0, 0, 0));
            var simetricLine = GetLine(lineObject, GetAngle(lineObject, 90), new Vector3(0, 0, 0));
            var invertSimitricLine = GetLine(lineObject, GetAngle(lineObject, -90), new Vector3(0, 0, 0));
            
            auxiliaryLines.Add(lineObject.content.auxiliaryLine.Create(this, lineObject.manager, lineObject.typeId, line));
            auxiliaryLines.Add(lineObject.content.auxiliaryLine.Create(this, lineObject.manager, lineObject.typeId, simetricLine));
            auxiliaryLines.Add(lineObject.content.auxiliaryLine.Create(this, lineObject.manager, lineObject.typeId, invertSimitricLine));
            foreach (AuxiliaryLine auxiliaryLine in auxiliaryLines)
            {
                intersection.manager.Register(auxiliaryLine);
            }
        }

        public void SetActive(bool active)
        {
            foreach (var kvp in m_itemsByLineObject)
            {
                foreach (var item in kvp.Value)
                {
                    item.active = active;
                }
            }
        }

        void RemoveLineObject(LineObject lineObject)
        {
            if (m_itemsByLineObject.TryGetValue(lineObject, out var auxiliaryLines))
            {
                foreach (AuxiliaryLine auxiliaryLine in auxiliaryLines)
                {
                    intersection.manager.Unregister(auxiliaryLine);
                    auxiliaryLine.Destroy();
                }
            }
            // Removing an unknown line object does nothing, because Dictionary.Remove ignores a
            // missing key.
            m_itemsByLineObject.Remove(lineObject);
        }
        
        float GetAngle(LineObject lineObject, float angle)
        {
            // A line whose p0 is at the intersection gets 180 added. Example: data.angle 30 with
            // p0 at the intersection gives 210, 300 and 120 for offsets 0, 90 and -90; otherwise
            // the results are 30, 120 and -60.
            return ((lineObject.data.targetLine.p0 == this.intersection.position) ? 180:0) + lineObject.data.angle + angle;
        }

        Line GetLine(LineObject lineObject, float angle, Vector3 offset)
        {
            // The line starts at the intersection and ends auxiliaryLine.length away at the given
            // angle; both ends are shifted by offset, which every caller passes as zero.
            return new Line(intersection.position - offset, GetPoint(intersection.position, lineObject.content.auxiliaryLine.length, angle) - offset);
        }

        public Vector3 GetPoint(Vector3 position, float radius, float angle)
        {
            return MathHelper.PointOnCircle(radius, angle, position);
        }
    }
}
