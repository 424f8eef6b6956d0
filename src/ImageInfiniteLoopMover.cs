/*
 * Scrolls the left edge of the attached Image's RectTransform at m_speed per second and wraps the
 * offset by m_width, so a repeating pattern seems to slide without end.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent (typeof(Image))]
public class ImageInfiniteLoopMover : MonoBehaviour
{
    [SerializeField]
    private float m_width = 15f;
    [SerializeField]
    private float m_speed = 2f;
    
    private RectTransform m_target;

    private float m_currentOffset;
    
    void Awake()
    {
        m_target = transform as RectTransform;
    }

    void Update()
    {
        m_currentOffset += m_speed * Time.deltaTime;
        
        // Keeps the offset in (-m_width, 0]. For example, with a width of 15, an offset of 0.1
        // becomes -14.9.
        if (m_currentOffset > 0f)
            m_currentOffset -= m_width;

        var offsetMin = m_target.offsetMin;
        offsetMin.x = m_currentOffset;
        
        m_target.offsetMin = offsetMin;
        
    }

}
