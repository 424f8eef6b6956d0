/*
 * Shows a target object while the pointer is over this UI element and hides it on exit, but only
 * once Setup has switched the behaviour on.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class OnHoverShow : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    private GameObject m_target;
    private bool m_isWorking;

    /// <summary>
    /// When work is true, target must be non-null, because both pointer handlers call SetActive on
    /// it.
    /// </summary>
    public void Setup(bool work, GameObject target)
    {
        m_isWorking = work;
        m_target = target;
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        if (m_isWorking)
        {
            m_target.SetActive(true);
        }
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        if (m_isWorking)
        {
            m_target.SetActive(false);
        }
    }
}
