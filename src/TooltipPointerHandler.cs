/*
 * Holds a tooltip description found on the same object in Awake, a fixed size, and the local scale
 * of a serialized image.
 */
using UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class TooltipPointerHandler : MonoBehaviour
{
    private void Awake()
    {
        toolTipDescription = GetComponent<ToolTipDescription>();
    }
    
    [SerializeField]
    private Image m_image;
    public ToolTipDescription toolTipDescription;
    public Vector2 size = new Vector2(60, 60);
    public Vector3 scale => m_image.transform.localScale;
}
