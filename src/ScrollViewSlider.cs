/*
 * A horizontal scrollbar for a ScrollRect. The handle position is worked out from the content's
 * anchored x, and pressing or dragging on this object moves the content to match. Optional left
 * and right buttons shift the content by m_snapDistance, then clamp it into range. With
 * hideControlsIfFits, a ResizeListener on the content checks again whether the content fits; when
 * it does, the buttons are hidden and pointer input is ignored.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class ScrollViewSlider : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IPointerDownHandler
{

    [SerializeField] private ScrollRect m_scrollRect;
    [SerializeField] private RectTransform m_background;
    [SerializeField] private RectTransform m_handle;
    [SerializeField] private Button m_rightButton;
    [SerializeField] private Button m_leftButton;
    /// <summary>
    /// Distance in content units moved per button click. Change it at runtime through
    /// SetSnapDistance so that m_snapDiff follows.
    /// </summary>
    [SerializeField] private float m_snapDistance;
    [SerializeField] private bool hideControlsIfFits;
    ScrollRect.ScrollRectEvent m_onValueChanged;

    Vector2 m_snapDiff;
    RectTransform m_content;
    RectTransform m_viewport;

    ResizeListener m_resizeListener;
    bool m_interactable = true;

    public void SetSnapDistance(float newDistance)
    {
        m_snapDistance = newDistance;
        m_snapDiff = new Vector2(m_snapDistance, 0f);
    }

    void Awake()
    {
        m_scrollRect.onValueChanged.AddListener(OnValueChanged);
        m_snapDiff = new Vector2(m_snapDistance, 0f);
        m_content = m_scrollRect.content;
        m_viewport = m_scrollRect.viewport;
        if (m_rightButton != null)
        {
            m_rightButton.onClick.AddListener(() => { SnapToRight(); });
        }
        if (m_leftButton != null)
        {
            m_leftButton.onClick.AddListener(() => { SnapToLeft(); });
        }

        if (hideControlsIfFits)
        {
            // The listener fires once after it is enabled, so visibility is set at start as well
            // as on later resizes.
            m_resizeListener = m_content.gameObject.AddComponent<ResizeListener>();
            m_resizeListener.onSizeChanged += UpdateControlsVisibility;
        }
    }

    private void UpdateControlsVisibility(Vector2 obj)
    {
        UpdateSlider();
    }

    void OnValueChanged(Vector2 v)
    {
        UpdateSlider();
    }

    private void UpdateSlider()
    {
        // Negative when the content is wider than the viewport. For example, a viewport of 300 and
        // content of 500 give -200.
        float range = m_viewport.rect.width - m_content.rect.width;

        if (hideControlsIfFits)
        {
            // Content exactly as wide as the viewport (range 0) counts as not fitting, so the
            // controls stay visible.
            bool isFit = range > 0;
            m_rightButton.gameObject.SetActive(!isFit);
            m_leftButton.gameObject.SetActive(!isFit);
            m_interactable = !isFit;
        }
      
        // Anchored x of the content at its left end and at its right end, which depends on the
        // pivot. With range -200, a pivot of 0 gives (0, -200) and a pivot of 0.5 gives (100,
        // -100).
        Vector2 normalRange = new Vector2(-m_content.pivot.x * range, (1 - m_content.pivot.x) * range);

        // Continuing the example with pivot 0, an anchored x of -100 gives 0.5. InverseLerp
        // clamps, so overscroll holds the handle at an end.
        float normalPositon = Mathf.InverseLerp(normalRange.x, normalRange.y, m_content.anchoredPosition.x);

        // Limits for the handle's centre inside the background. A background 200 wide with a
        // handle 40 wide gives -80 to 80, so 0.5 puts the handle at 0.
        float min = -m_background.rect.size.x / 2 + m_handle.rect.size.x / 2;
        float max = m_background.rect.size.x / 2 - m_handle.rect.size.x / 2;

        m_handle.localPosition = new Vector3(Mathf.Lerp(min, max, normalPositon), m_handle.localPosition.y);
    }

    /// <summary>
    /// Subtracting moves the content left, which reveals more of its right side.
    /// </summary>
    public void SnapToRight()
    {
        m_content.anchoredPosition -= m_snapDiff;
        UpdatePosition();
    }

    public void SnapToLeft()
    {
        m_content.anchoredPosition += m_snapDiff;
        UpdatePosition();
    }

    private void UpdatePosition()
    {
        float range = m_viewport.rect.width - m_content.rect.width;
        Vector2 normalRange = new Vector2(-m_content.pivot.x * range, (1 - m_content.pivot.x) * range);
        float normalContentX = Mathf.InverseLerp(normalRange.x, normalRange.y, m_content.anchoredPosition.x);
        // Clamping stops a snap from passing either end. With range -200, pivot 0, position -180
        // and a snap of 50, the moved x of -230 maps to 1.15, which is clamped to 1 and set back
        // to -200.
        normalContentX = Mathf.Clamp01(normalContentX);
        float newPositionX = normalRange.x + range * normalContentX;
        m_content.anchoredPosition = new Vector2(newPositionX, m_content.anchoredPosition.y);
    }

    public void SetNewPosition(Vector2 position)
    {
        // Converts the pointer's screen position into the background's local space and keeps the
        // handle's current y.
        Vector2 mousePosition = new Vector3(m_background.InverseTransformPoint(position).x, m_handle.localPosition.y);
        float min = -m_background.rect.size.x / 2 + m_handle.rect.size.x / 2;
        if (mousePosition.x < min)
        {
            mousePosition.x = min;
        }

        float max = m_background.rect.size.x / 2 - m_handle.rect.size.x / 2;
        if (mousePosition.x > max)
        {
            mousePosition.x = max;
        }

        m_handle.localPosition = mousePosition;

        // The UpdateSlider mapping run backwards: a handle at min gives 0 (content at its left
        // end) and a handle at max gives 1.
        float normalPositionX = (mousePosition.x - min) / (max - min);

        float range = m_viewport.rect.width - m_content.rect.width;

        Vector2 normalRange = new Vector2(-m_content.pivot.x * range, (1 - m_content.pivot.x) * range);
        float newPositionX = normalRange.x + range * normalPositionX;
        m_content.anchoredPosition = new Vector2(newPositionX, m_content.anchoredPosition.y);
    }

    /// <summary>
    /// All four pointer handlers move the handle and content straight to the pointer, so a press on
    /// the track jumps there and a drag follows the pointer.
    /// </summary>
    public void OnBeginDrag(PointerEventData eventData)
    {
        if (m_interactable)
        {
            SetNewPosition(eventData.position);
        }
    }

    public void OnDrag(PointerEventData eventData)
    {
        if (m_interactable)
        {
            SetNewPosition(eventData.position);
        }
    }

    public void OnEndDrag(PointerEventData eventData)
    {
        if (m_interactable)
        {
            SetNewPosition(eventData.position);
        }
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        if (m_interactable)
        {
            SetNewPosition(eventData.position);
        }
    }

}
