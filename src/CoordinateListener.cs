/*
 * Makes this RectTransform follow changes in a target's anchoredPosition on the chosen axes. It
 * applies frame-to-frame deltas instead of copying the position, so its own starting offset is
 * kept.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class CoordinateListener : UIBehaviour
{
    [SerializeField] private RectTransform m_target;
    [SerializeField] private bool          m_horizontal = false;
    [SerializeField] private bool          m_vertical   = false;
    
    private RectTransform rectTransform;
    private Vector2       m_previousPosition;
    
    protected override void Awake() {
        base.Awake();
        rectTransform  = transform as RectTransform;
    }

    protected override void Start() {
        // The baseline is taken in Start, so target moves before then are not mirrored.
        m_previousPosition = m_target.anchoredPosition;
    }

    void Update()
    {
        if (m_previousPosition != m_target.anchoredPosition)
        {
            // For example, the target moves from (10,0) to (15,4) with only horizontal enabled:
            // the shift is (5,0).
            var shift = m_target.anchoredPosition - m_previousPosition;
            if(!m_vertical) {
                shift.y = 0;
            }
            if(!m_horizontal) {
                shift.x = 0;
            }
            rectTransform.anchoredPosition += shift;
            m_previousPosition = m_target.anchoredPosition;
        }
        
        
    }
}
