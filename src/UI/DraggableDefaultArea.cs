/*
 * Fallback receiver that lets an item float freely. Enter re-parents it under m_container with
 * centred anchors and pivot, and Move places it under the pointer. Drop always refuses, so a
 * release here sends the item back to where the drag began.
 */
using UnityEngine;

namespace UI
{
    public class DraggableDefaultArea : MonoBehaviour, IDraggableReceiver
    {
        [SerializeField] private RectTransform m_container;

        Vector2 half = Vector2.one / 2;
        public RectTransform dropZone => this.transform as RectTransform;

        public void Pickup(DraggableItem item, Vector2 position)
        {
            Enter(item, position);
        }

        public void Leave(DraggableItem item)
        {
            
        }

        public void Enter(DraggableItem item, Vector2 position)
        {
            item.rectTransform.anchorMin = half;
            item.rectTransform.anchorMax = half;
            item.rectTransform.pivot = half;
            item.rectTransform.SetParent(m_container);

            Move(item, position);
        }

        public void Move(DraggableItem item, Vector2 position)
        {
            Vector2 localPosition = Vector2.zero;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(m_container, position, null, out localPosition);
            // Subtracting dragOffset keeps the grab point under the pointer instead of snapping
            // the item's centre to it.
            item.rectTransform.anchoredPosition = localPosition - item.dragOffset;
        }

        public bool Drop(DraggableItem item, Vector2 position)
        {
            return false;
        }

        public void Return(DraggableItem item, Vector2 position)
        {
            Move(item, position);
        }
    }
}
