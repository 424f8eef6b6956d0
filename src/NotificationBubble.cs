/*
 * Creates one bubble from a prefab under this object at a fixed offset, starts it hidden, and
 * shows or hides it on request.
 */
using UnityEngine;

public class NotificationBubble: MonoBehaviour
{
    [SerializeField] GameObject m_bubblePrefab;
    [SerializeField] Vector2 m_positionOffset;
    private GameObject m_bubbleSpriteObject;

    public void Awake() 
	{
        m_bubbleSpriteObject = GameObject.Instantiate(m_bubblePrefab);
        // Passing false keeps the prefab's local values, so the anchored offset is measured from
        // this object.
        m_bubbleSpriteObject.transform.SetParent(transform, false);
        (m_bubbleSpriteObject.transform as RectTransform).anchoredPosition = m_positionOffset;
        m_bubbleSpriteObject.SetActive(false);
    }

    public void ShowBubble()
    {
        m_bubbleSpriteObject?.SetActive(true);
    }

    public void HideBubble()
    {
        m_bubbleSpriteObject?.SetActive(false);
    }
}
