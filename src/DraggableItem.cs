/*
 * Forwards left-button drag events to a DraggableReceiverList. It records where the item was
 * grabbed relative to its centre, so receivers can place the item's rect under the pointer.
 * SetInteractive only affects whether a new drag may begin.
 */
using UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class DraggableItem : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
{
	private const int kLeftButtonPointer = -1; // from unity UI code. Linked to Input.GetButton(0) call.

    [SerializeField] DraggableReceiverList m_receivers;
    
    public interface IDelegate
    {
        void Dropped(DraggableItem item);
    }

    public                RectTransform                 rectTransform;
    public                MonoBehaviour                 dataObject;

    private bool    m_dragStarted;
    private Vector2 m_offset;
    private bool    m_interactive = true;

    public Vector2 dragOffset => m_offset;
    
    void Awake()
    {
        // Overwrites whatever was assigned to the public field in the inspector.
        rectTransform = transform as RectTransform;
    }

    public void SetInteractive(bool interactive) {
        m_interactive = interactive;
    }

    public void OnBeginDrag(PointerEventData eventData)
    {
        if(eventData.pointerId == kLeftButtonPointer) {
            // Interactivity is checked only here, so turning it off mid-drag doesn't stop an
            // ongoing drag.
            m_dragStarted = m_interactive;
            if(m_dragStarted) {
                ForceBeginDrag(eventData.pressPosition);
            }
        }
    }

    static Vector2 half = Vector2.one / 2;

    public void ForceBeginDrag(Vector2 screenCoord) {
        RectTransformUtility.ScreenPointToLocalPointInRectangle(rectTransform, screenCoord, null, out m_offset);
        // Converts the pivot-relative point to centre-relative. For example, size (100,50), pivot
        // (0,0) and local point (30,20) give (30,20) - (50,25) = (-20,-5).
        m_offset = m_offset - rectTransform.rect.size * (half - rectTransform.pivot);

        m_receivers.StartDragging(this, screenCoord);
    }

    public void OnDrag(PointerEventData eventData)
    {
        if(m_dragStarted && eventData.pointerId == kLeftButtonPointer) {
            m_receivers.Dragging(this, eventData.position);
        }
    }

    public void OnEndDrag(PointerEventData eventData)
    {
        if(eventData.pointerId == kLeftButtonPointer) {
            if(m_dragStarted) {
                m_receivers.EndDragging(this, eventData.position);
            }
            // Cleared even if this drag never started, so the next drag starts from a clean state.
            m_dragStarted = false;
        }
    }

    public Rect RectRelativeToOffset(Vector2 pos) {
        // pos - offset is the item's centre, and subtracting half the size gives the corner. For
        // example, pos (200,100), offset (-20,-5) and size (100,50) give centre (220,105) and
        // corner (170,80).
        return new Rect(pos - m_offset - rectTransform.rect.size / 2, rectTransform.rect.size);
    }
}
