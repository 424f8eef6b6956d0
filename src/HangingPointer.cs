/*
 * Draws a pointer that hangs from a fixed top edge down to the mouse, visible only while the mouse
 * is over the working area. Each frame the mouse is mapped into both rects. The pointer's height
 * is set to reach the mouse, and its x follows the mouse.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class HangingPointer : MonoBehaviour {

    [SerializeField] private RectTransform m_workingArea;
    [SerializeField] private RectTransform m_pointer;

    private RectTransform m_pointerParent;

    private float       m_insetFromTop;
    // Use this for initialization
    void Start () {
        m_pointerParent = m_pointer.parent as RectTransform;
        // A pivot y of 1 keeps the top edge in place when SetSizeWithCurrentAnchors changes the
        // height.
        if(m_pointer.pivot.y != 1)
        {
            Debug.LogError("set pivot.y for hanging cursor to 1");
            m_pointer.pivot = new Vector2(m_pointer.pivot.x, 1);
        }
    }

    // Update is called once per frame
    void Update () {
        Vector2 mousePosInWorkingArea;
        RectTransformUtility.ScreenPointToLocalPointInRectangle(m_workingArea, Input.mousePosition, null, out mousePosInWorkingArea);


        Vector2 mousePosInPointerParent;
        RectTransformUtility.ScreenPointToLocalPointInRectangle(m_pointerParent, Input.mousePosition, null, out mousePosInPointerParent);
        
        // The mouse position is relative to the parent's pivot, while anchoredPosition and offsets
        // are relative to the anchors; adding this offset converts one to the other. A parent 200
        // wide with pivot 0.5 and anchorMin.x 0 adds 100, so the left edge becomes 0.
        Vector2 pointerPivotOffset = new Vector2
        (
            (m_pointerParent.pivot.x - m_pointer.anchorMin.x) * m_pointerParent.rect.width,
            (m_pointerParent.pivot.y - m_pointer.anchorMax.y) * m_pointerParent.rect.height
        );

        mousePosInPointerParent += pointerPivotOffset;

        if(m_workingArea.rect.Contains(mousePosInWorkingArea))
        {
            m_pointer.gameObject.SetActive(true);
            
            // offsetMax.y is the top edge, so this height is the distance from the top down to the
            // mouse.
            var height = m_pointer.offsetMax.y - mousePosInPointerParent.y;
            m_pointer.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
            m_pointer.anchoredPosition = new Vector2(mousePosInPointerParent.x, m_pointer.anchoredPosition.y);
        }
        else
        {
            m_pointer.gameObject.SetActive(false);
        }
    }
}
