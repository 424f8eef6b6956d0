/*
 * Coordinates a drag across several receivers. StartDragging rebuilds the zones and picks up the
 * item in the receiver under the pointer. Dragging moves the item between receivers with Leave and
 * Enter, or forwards Move. EndDragging asks for a Drop, and a refused drop returns the item to
 * where the drag began. The calls must come in that order, because the later ones use m_start and
 * m_current.
 */
using System.Collections.Generic;
using UnityEngine;

namespace UI
{
    public class DraggableReceiverList : MonoBehaviour
    {
        public class DropZone
        {
            public RectTransform rect;
            public IDraggableReceiver receiver;

            public DropZone(RectTransform rect, IDraggableReceiver receiver)
            {
                this.rect = rect;
                this.receiver = receiver;
            }
        }

        [SerializeField] private List<MonoBehaviour> m_list;
        [SerializeField] bool m_onlyPosition = true;
        [SerializeField] private MonoBehaviour m_default;

        private List<DropZone> m_dropZones = new List<DropZone>();

        Vector2 m_startPosition;

        IDraggableReceiver m_start;
        IDraggableReceiver m_current;
        IDraggableReceiver m_defaultReceiver;

        
        public void StartDragging(DraggableItem item, Vector2 position)
        {
            UpdateReceivers();

            m_start = GetCurrent(item, position); 
            m_current = m_start;
            m_startPosition = position;

            m_current.Pickup(item, position);
        }
        
        public void Dragging(DraggableItem item, Vector2 position)
        {
            IDraggableReceiver newCurrent = GetCurrent(item, position);

            // On a change of receiver only Enter runs this frame, not Move.
            if (newCurrent != m_current)
            {
                m_current.Leave(item);
                m_current = newCurrent;
                m_current.Enter(item, position);
                return;
            }
            
            m_current.Move(item, position);
        }

        public void EndDragging(DraggableItem item, Vector2 position)
        {
            if (!m_current.Drop(item, position))
            {
                m_current.Leave(item);
                // Enter re-parents the item into the starting receiver before Return restores its
                // place there.
                m_start.Enter(item, m_startPosition);
                m_start.Return(item, m_startPosition);
            }
        }

        public IDraggableReceiver GetCurrent(DraggableItem item, Vector2 position)
        {
            DropZone zone = null;
            if (m_onlyPosition)
            {
                // The first zone in m_list order that contains the point wins.
                zone = m_dropZones.Find((DropZone zone) => {return RectTransformUtility.RectangleContainsScreenPoint(zone.rect, position);});
            }
            else
            {
                zone = m_dropZones.Find((DropZone zone) => 
                {
                    Vector2 localPosition = Vector2.zero;
                    RectTransformUtility.ScreenPointToLocalPointInRectangle(zone.rect, position, null, out localPosition);
                    Rect rect = item.RectRelativeToOffset(localPosition);
                    // Here the item's own rect around the pointer is tested, and it matches when
                    // either its min or max corner lies inside the zone.
                    return zone.rect.rect.Contains(rect.min) || zone.rect.rect.Contains(rect.max);
                });
            }

            if (zone != null)
            {
                return zone.receiver;
            }

            return m_defaultReceiver;
        }


        void UpdateReceivers()
        {
            m_dropZones.Clear();

            // Zones are rebuilt at each drag start, so changes to the listed objects take effect
            // on the next drag.
            m_defaultReceiver = m_default.GetComponent<IDraggableReceiver>();

            foreach (var item in m_list)
            {
                var receiver = item.GetComponent<IDraggableReceiver>();
                m_dropZones.Add(new DropZone(receiver.dropZone, receiver));
            }
        }
    }

}
