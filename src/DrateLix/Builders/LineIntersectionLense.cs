/*
 * Shows a coloured marker over each intersection while the lens is active: blue when one of its
 * line objects can be combined with the type given to Setup, red otherwise. Intersections holding
 * a RunWayRoad get no marker. Activate builds the markers, Update keeps those for intersections
 * still listed, creates new ones and destroys the rest, and Deactivate destroys all of them.
 */
using System.Collections.Generic;
using DrateLix.Lenses;
using DrateLix.Roads;
using UnityEngine;

namespace DrateLix.Builders
{
    public class LineIntersectionLense : BaseLense<LineIntersection>
    {
        private static Color m_blockColor = new Color(0, 0, 1, 0.5f);
        private static Color m_blockUnavailableColor = new Color(1, 0, 0, 0.5f);

        private LineIntersectionLenseItemContent m_content;

        /// <summary>
        /// Set by Setup; the colour test compares against it, so Setup runs before Activate or
        /// Update.
        /// </summary>
        private TypeId m_typeId;
        
        private Dictionary<LineIntersection, LineIntersectionLenseItem> m_lensesByObject = 
            new Dictionary<LineIntersection, LineIntersectionLenseItem>();

        public LineIntersectionLense(IDataProvider<LineIntersection> dataProvider, LineIntersectionLenseItemContent content, Transform lenseObjectsContainer = null) 
            : base(dataProvider, lenseObjectsContainer)
        {
            m_content = content;
        }

        public void Setup(TypeId typeId)
        {
            m_typeId = typeId;
        }

        private bool NeedSkip(LineIntersection intersection)
        {
            foreach (var lineObject in intersection.lineObjects) {
                // The type comparison is exact, so subclasses of RunWayRoad are not skipped.
                if (lineObject.GetType() == typeof(RunWayRoad)) {
                    return true;
                }
            }

            return false;
        }

        protected override void Activate(IList<LineIntersection> objects)
        {
            base.Activate(objects);

            for (int index = 0; index < objects.Count; index++) {
                LineIntersection intersection = objects[index];
                
                if (NeedSkip(intersection)) {
                    continue;
                }
                
                bool hasAvailableData = false;
                foreach (LineObject lineObject in intersection.lineObjects) {
                    if (intersection.manager.contentProvider.CanBeCombined(lineObject.typeId, m_typeId)) {
                        hasAvailableData = true;
                        break;
                    }
                }

                Color availableForConnectingColor = !hasAvailableData ? m_blockUnavailableColor : m_blockColor;
                var lensItem = m_content.Create(intersection);
                lensItem.SetColor(availableForConnectingColor, true);

                // Dictionary.Add throws if the same intersection appears twice in the list.
                m_lensesByObject.Add(intersection, lensItem);
            }
        }

        protected override void Deactivate(IList<LineIntersection> objects)
        {
            base.Deactivate(objects);

            foreach (var pair in m_lensesByObject) {
                pair.Value.Destroy();
            }
            m_lensesByObject.Clear();
        }

        protected override void Update(IList<LineIntersection> objects)
        {
            base.Update(objects);

            // Every existing marker starts as a removal candidate, and each one found again is
            // moved back, so only the markers of intersections no longer listed are destroyed;
            // kept markers keep their old colour.
            Dictionary<LineIntersection, LineIntersectionLenseItem> lensesToRemove = new Dictionary<LineIntersection, LineIntersectionLenseItem>(m_lensesByObject);
            m_lensesByObject.Clear();
            
            for (int index = 0; index < objects.Count; index++) {
                LineIntersection intersection = objects[index];
                LineIntersectionLenseItem lensItem;
                if (lensesToRemove.TryGetValue(intersection, out lensItem)) {
                    lensesToRemove.Remove(intersection);
                } else {
                    if (NeedSkip(intersection)) {
                        continue;
                    }
                    
                    bool hasAvailableData = false;
                    foreach (LineObject lineObject in intersection.lineObjects) {
                        if (intersection.manager.contentProvider.CanBeCombined(lineObject.typeId, m_typeId)) {
                            hasAvailableData = true;
                            break;
                        }
                    }
                
                    lensItem = m_content.Create(intersection);
                    var availableForConnectingColor = !hasAvailableData ? m_blockUnavailableColor : m_blockColor;
                    lensItem.SetColor(availableForConnectingColor, true);
                }

                m_lensesByObject.Add(intersection, lensItem);
            }

            foreach (var pair in lensesToRemove) {
                pair.Value.Destroy();
            }
        }
    }
}
